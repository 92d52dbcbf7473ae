/*
 * Runs a group video call of this device plus up to three others, where each remote person gets a
 * CallLink of their own. Signals (Offer, Answer, End, Roster, Invite) travel through PeerService
 * and are signed before they leave. An outgoing call starts in CallAsync, which rings each person
 * through OfferAsync. An incoming offer passes through OnSignal to Ring, and AnswerAsync then
 * AnswerToAsync. Each connection goes through Connected, which rebuilds the send list, starts the
 * devices and sends a roster that Knit uses to link the remaining pairs. End resets the shared
 * call state, and a two-second watchdog expires rings and knocks and drops silent links.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// A group call. It holds up to three others, and each of them is dialled directly: a
/// <see cref="CallLink"/> each, negotiated over the peer's own signalling stream. Picture
/// quality is a per-link matter and a call never waits on anyone. The price is that the
/// sender sends in proportion to the people on the call, for the same frame.
///
/// The caller's roster, copied into every invite, is kept in step as people come and go.
/// </summary>
public sealed class CallService : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Counts only the others, not this device, so a full call is four people.
    /// </summary>
    const int MaxParticipants = 3;

    readonly PeerService _peers;
    readonly GroupRegistry _groups;
    readonly Identity _identity;
    readonly SettingsStore _settings;
    readonly IMainThread _main;
    readonly IMediaDevices _devices;
    readonly ICamera _camera;
    readonly IMicrophone _microphone;
    readonly ISpeaker _speaker;
    /// <summary>
    /// Created in the constructor to run Watch every two seconds, for as long as the service lives
    /// and not just during a call.
    /// </summary>
    readonly IMainTimer _watchdog;
    /// <summary>
    /// Per-call source made by CallAsync or Ring. Each negotiation links its own token to it, so
    /// cancelling it in End aborts every gather, ring and connect at once.
    /// </summary>
    CancellationTokenSource? _cancel;
    /// <summary>
    /// The incoming offer held between Ring and AnswerAsync; its candidates are what the answering
    /// link connects to.
    /// </summary>
    CallSignal? _pending;
    /// <summary>
    /// An offer that arrived while our own call was running and passed the knock checks in
    /// OnSignal; only one is held at a time.
    /// </summary>
    CallSignal? _knock;
    DateTime _knockSince;
    /// <summary>
    /// Paired with _joinFrom: an offer from that peer arriving before this moment is answered
    /// without asking, in Ring.
    /// </summary>
    DateTime _joinUntil;
    bool _disposing;
    /// <summary>
    /// Frame ids for outgoing video and audio, incremented per frame sent and reset to zero by End.
    /// </summary>
    uint _videoFrames;
    uint _audioFrames;
    /// <summary>
    /// Set when the first link connects; Elapsed and every media timestamp are measured from it.
    /// </summary>
    DateTime _started;
    /// <summary>
    /// The watchdog gives up on an incoming call once RingTime plus ten seconds has passed since
    /// this.
    /// </summary>
    DateTime _incomingSince;

    /// <summary>Whether the microphone cancels its own echo.</summary>
    public bool EchoCancelled => _microphone.EchoCancelled;

    /// <summary>The group the call runs inside.</summary>
    public string CallGroupId => _callGroupId;
    /// <summary>
    /// Empty means no call; StillOn, Tell and IsFromThisCall all test for that.
    /// </summary>
    string _callId = "";
    string _callGroupId = "";
    /// <summary>
    /// Our own id when we placed the call, the offerer's id when we were rung.
    /// </summary>
    string _callerPeerId = "";
    /// <summary>
    /// Every id named on the call, ours included. It is copied into offers and answers, and
    /// IsFromThisCall accepts signals only from these ids.
    /// </summary>
    List<string> _participants = new();
    string _knockFrom = "";
    /// <summary>
    /// The peer that ended its call to join ours; see _joinUntil.
    /// </summary>
    string _joinFrom = "";

    /// <summary>
    /// The call as far as who we are still sending to, rebuilt whenever someone is
    /// connected or dropped rather than on every frame.
    /// </summary>
    volatile CallLink[] _sendTo = Array.Empty<CallLink>();

    /// <summary>How a link is formed; a seam for the headless harness.</summary>
    internal Func<Identity, string, CancellationToken, Task<CallLink>> Gather { get; set; } = CallLink.GatherAsync;

    /// <summary>Whether the camera, microphone and speaker are used at all - the headless harness uses none.</summary>
    internal bool UseDevices { get; set; } = true;

    /// <summary>
    /// One entry per remote person, from the moment they are rung until Drop removes them or End
    /// clears the list.
    /// </summary>
    public ObservableCollection<CallParticipant> Others { get; } = new();
    /// <summary>
    /// Emptied by End, so chat lasts only as long as the call.
    /// </summary>
    public ObservableCollection<CallChatMessage> Chat { get; } = new();

    /// <summary>How long a chat message is allowed to be.</summary>
    public const int MaxChatLength = 240;

    /// <summary>People asked for on a call that never connected.</summary>
    public IReadOnlyList<PeerInfo> Missed { get; private set; } = Array.Empty<PeerInfo>();
    /// <summary>
    /// Set alongside Missed in CallAsync. End does not clear either, so an unanswered outgoing call
    /// can still be reported afterwards; a connection, an add or a joining End clears them.
    /// </summary>
    public string MissedGroupId { get; private set; } = "";

    /// <summary>
    /// Builds the three devices once for the service's lifetime and subscribes to signals and
    /// camera frames. Device failures and echo changes are posted to the main thread before they
    /// touch bound properties.
    /// </summary>
    public CallService(PeerService peers, GroupRegistry groups, Identity identity, SettingsStore settings, IMainThread main, IMediaDevices devices)
    {
        _peers = peers;
        _groups = groups;
        _identity = identity;
        _settings = settings;
        _main = main;
        _devices = devices;
        _camera = devices.CreateCamera();
        _microphone = devices.CreateMicrophone();
        _speaker = devices.CreateSpeaker();
        _peers.SignalReceived += OnSignal;
        // The speaker starts at the saved volume; changes through Volume are not written back
        // here.
        _speaker.Volume = settings.Current.CallVolume;
        _camera.Frame += OnCameraFrame;
        _camera.Failed += why => _main.Post(() => Status = why);
        _microphone.Failed += why => _main.Post(() => Status = why);
        _microphone.Changed += () => _main.Post(() => Raise(nameof(EchoCancelled)));
        _watchdog = main.CreateTimer(TimeSpan.FromSeconds(2), Watch);
        _watchdog.Start();
    }

    /// <summary>
    /// Busy and CanAnswer are derived from State, so each change notifies them as well.
    /// </summary>
    public CallState State
    {
        get => _state;
        private set
        {
            if (Set(ref _state, value))
            {
                Raise(nameof(Busy));
                Raise(nameof(CanAnswer));
            }
        }
    }

    string _withName = "", _status = "";
    CallState _state;
    /// <summary>
    /// Set is a no-op for an unchanged value, so no change notification is raised then.
    /// </summary>
    public string WithName { get => _withName; private set => Set(ref _withName, value); }
    public string Status
    {
        get => _status;
        // Only non-empty status changes reach the log.
        private set { if (Set(ref _status, value) && value.Length > 0) Log.Info(value); }
    }
    /// <summary>
    /// The decoded preview of our own camera, assigned on the main thread by OnCameraFrame and
    /// cleared when the camera is turned off or the call ends.
    /// </summary>
    public object? MyPicture { get => _myPicture; private set => Set(ref _myPicture, value); }
    object? _myPicture;

    /// <summary>
    /// True while Incoming too, so an unanswered incoming call blocks a new CallAsync.
    /// </summary>
    public bool Busy => State is not (CallState.Idle or CallState.Ended);
    public bool CanAnswer => State == CallState.Incoming;

    /// <summary>How loud the microphone is, for the level meter; nothing while the devices are off.</summary>
    public double MicLevel => _devicesOn ? _microphone.Level : 0;

    /// <summary>Mute the microphone - not the call; the other end simply goes quiet.</summary>
    public bool Muted
    {
        get => _microphone.Muted;
        // Raises Muted on every assignment, even when the value did not change.
        set { _microphone.Muted = value; Raise(nameof(Muted)); }
    }

    public double Volume { get => _speaker.Volume; set { _speaker.Volume = value; Raise(nameof(Volume)); } }

    bool _cameraOff;
    /// <summary>
    /// True only between StartDevices and End; it gates MicLevel and whether CameraOff touches the
    /// device.
    /// </summary>
    bool _devicesOn;

    /// <summary>
    /// Turning the camera off stops the device camera too, not merely sending what it captures.
    /// </summary>
    public bool CameraOff
    {
        get => _cameraOff;
        set
        {
            // An unchanged value returns early, so setting the same value twice never restarts the
            // camera.
            if (!Set(ref _cameraOff, value)) return;
            if (value) MyPicture = null;
            // Outside a call only the flag is recorded; StartDevices reads it when the devices
            // come on.
            if (!_devicesOn) return;
            if (value) _camera.Stop();
            else _camera.Start(_settings.Current.CameraLink);
        }
    }

    /// <summary>Elapsed, computed from the clock at the moment it is asked, so the page just polls it.</summary>
    public TimeSpan Elapsed => State != CallState.Talking ? TimeSpan.Zero : DateTime.UtcNow - _started;

    /// <summary>How many kilobits per second the call is sending right now, for the bandwidth display.</summary>
    public int KilobitsPerSecond => _camera.KilobitsPerSecond * Math.Max(1, _sendTo.Length);

    /// <summary>The least direct link of any of them.</summary>
    public CandidateKind Path => _sendTo.Select(link => link.Path).DefaultIfEmpty(CandidateKind.Host).Max();

    /// <summary>Whether a call of our own is ringing, connecting or under way.</summary>
    public bool InCall => State is CallState.Ringing or CallState.Connecting or CallState.Talking;

    /// <summary>How many more people this device can take onto the call.</summary>
    public int Room => InCall ? Math.Max(0, MaxParticipants - Others.Count) : 0;

    /// <summary>Somebody calling while a call is already going, to be added or turned away.</summary>
    public bool Knocking => _knock != null;
    public string KnockName { get => _knockName; private set => Set(ref _knockName, value); }
    string _knockName = "";

    /// <summary>The approved members of the call's group who are not on it yet, with their names.</summary>
    public IReadOnlyList<(PeerInfo, string)> Addable()
    {
        // Empty unless there is a call and its group is still known; members already on the call
        // and this device are left out.
        var group = _groups.FindById(_callGroupId);
        if (group == null || !InCall) return Array.Empty<(PeerInfo, string)>();
        return group.Members
            .Where(m => m.IsApproved && m.PeerId != _identity.PeerId && Others.All(p => p.PeerId != m.PeerId))
            .Select(m => (PeerFor(m.PeerId, m.DisplayName), m.DisplayName))
            .ToList();
    }

    /// <summary>
    /// Prefers the PeerInfo PeerService already knows, otherwise builds a minimal one from the id
    /// and name alone.
    /// </summary>
    PeerInfo PeerFor(string peerId, string name) =>
        _peers.Peers.FirstOrDefault(p => p.PeerId == peerId) ?? new PeerInfo { PeerId = peerId, Name = name };

    /// <summary>
    /// A coarse notice that the call as a whole moved on (rung, answered, connected, ended), beside
    /// the per-property PropertyChanged.
    /// </summary>
    public event Action? Changed;

    /// <summary>Ring one person - the plain case.</summary>
    public Task CallAsync(PeerInfo peer) => CallAsync(new[] { peer });

    /// <summary>
    /// Ring everyone at once. Whoever answers gets a link of their own; whoever does not
    /// is dropped once the ring runs out.
    /// </summary>
    public async Task CallAsync(IReadOnlyList<PeerInfo> peers)
    {
        // Any state other than Idle or Ended refuses, including an incoming call not yet answered.
        if (Busy) { Status = "You are already on a call."; return; }
        var group = _groups.Active;
        if (group == null) { Status = "Calls happen inside a group, and you are not in one yet."; return; }

        // Drops this device and duplicate ids, keeping the first entry of each.
        var asked = peers.Where(p => p.PeerId != _identity.PeerId).GroupBy(p => p.PeerId).Select(g => g.First()).ToList();
        if (asked.Count == 0) return;

        var stranger = asked.FirstOrDefault(p => !group.IsApproved(p.PeerId));
        if (stranger != null) { Status = stranger.Name + " is not an approved member of " + group.Name + "."; return; }
        // Same as asking more than three: asking four gives 5 > 4 and is refused, while three
        // gives 4 > 4 and is allowed.
        if (asked.Count + 1 > MaxParticipants + 1) { Status = $"A call holds at most {MaxParticipants + 1} people, you included."; return; }

        // A fresh id per call in the "N" format of hexadecimal digits with no hyphens; replies
        // carrying any other id are ignored.
        _callId = Guid.NewGuid().ToString("N");
        _callGroupId = group.GroupId;
        _callerPeerId = _identity.PeerId;
        // Everyone asked is named on the call from the first message.
        _participants = new List<string> { _identity.PeerId }.Concat(asked.Select(p => p.PeerId)).ToList();
        // The parent token every OfferAsync for this call links to.
        _cancel = new CancellationTokenSource();
        // Everyone asked counts as missed until the first connection clears the list.
        Missed = asked.ToList();
        MissedGroupId = group.GroupId;

        // Each person is added as Ringing before any offer goes out, so StillOn accepts their
        // results.
        foreach (var p in asked) Others.Add(new CallParticipant(p.PeerId, NameOf(p.PeerId, p.Name), ParticipantState.Ringing));
        State = CallState.Ringing;
        WithName = Names(Others);
        Status = "Calling " + WithName + "...";
        Changed?.Invoke();

        // Offers run side by side. The snapshot matters because Drop can remove people from Others
        // while they are awaited.
        await Task.WhenAll(Others.ToList().Select(p => OfferAsync(p, ringing: true))).ConfigureAwait(true);
    }

    /// <summary>Answer the incoming call.</summary>
    public async Task AnswerAsync()
    {
        var offer = _pending;
        // Without a held offer or outside Incoming, for example after a second tap, nothing
        // happens.
        if (offer == null || State != CallState.Incoming) return;
        if (_groups.FindById(offer.GroupId) == null) { Decline("That group is not in view any more."); return; }
        // The caller's entry is gone if Drop or End has already removed it.
        var caller = Find(_callerPeerId);
        if (caller == null) { End("They hung up before you answered."); return; }

        // Cleared before awaiting, and Connecting makes CanAnswer false, so a repeated AnswerAsync
        // returns early.
        _pending = null;
        State = CallState.Connecting;
        Status = "Connecting to " + caller.Name + "...";
        Changed?.Invoke();
        await AnswerToAsync(caller, offer).ConfigureAwait(true);
    }

    /// <summary>Ring more people into a call that is already going; everyone already on it is told who to expect.</summary>
    public async Task AddAsync(IReadOnlyList<PeerInfo> peers)
    {
        if (!InCall) return;
        var group = _groups.FindById(_callGroupId);
        if (group == null) return;

        // Leaves out this device, people already on the call and duplicate ids.
        var asked = peers.Where(p => p.PeerId != _identity.PeerId && Others.All(o => o.PeerId != p.PeerId)).GroupBy(p => p.PeerId).Select(g => g.First()).ToList();
        if (asked.Count == 0) return;

        var stranger = asked.FirstOrDefault(p => !group.IsApproved(p.PeerId));
        if (stranger != null) { Status = stranger.Name + " is not an approved member of " + group.Name + "."; return; }
        // Room is three minus the people already on, so with two others only one more can be rung.
        if (asked.Count > Room) { Status = $"A call holds at most {MaxParticipants + 1} people, you included."; return; }

        // Taken before the newcomers are added, so only the people already on receive the Invite.
        var already = Others.ToList();
        // Rebuilt from who is actually here now plus the newcomers, so ids of people who left fall
        // out of the list.
        _participants = new List<string> { _identity.PeerId }.Concat(Others.Select(p => p.PeerId)).Concat(asked.Select(p => p.PeerId)).ToList();
        var added = asked.Select(p => new CallParticipant(p.PeerId, NameOf(p.PeerId, p.Name), ParticipantState.Ringing)).ToList();
        foreach (var p in added) Others.Add(p);
        WithName = Names(Others);
        Status = "Ringing " + Join(added.Select(p => p.Name).ToList()) + " into the call...";
        // An added-to call is no longer one to report as missed.
        Missed = Array.Empty<PeerInfo>();
        MissedGroupId = "";

        // The Invite carries the full list; each receiver's Welcome adds unknown ids as Ringing
        // placeholders so their later offers and rosters are accepted.
        foreach (var o in already) Tell(o, CallSignalKind.Invite, participants: _participants);

        // Only the newcomers are rung; the others link to them through rosters.
        await Task.WhenAll(added.Select(p => OfferAsync(p, ringing: true))).ConfigureAwait(true);
    }

    /// <summary>
    /// Agree to someone knocking: their own call is ended with word that they are being
    /// added, and they are rung into this one.
    /// </summary>
    public async Task AcceptKnockAsync()
    {
        var knock = _knock;
        var from = _knockFrom;
        var name = KnockName;
        if (knock == null) return;
        // Cleared before anything is awaited, so the watchdog or a second tap cannot act on the
        // same knock.
        ClearKnock();
        // When full, the knock is dropped with only a status message.
        if (Room == 0) { Status = "The call is full."; return; }

        // Ending the knocker's call with JoiningReason makes their OnSignal open a joining window,
        // so our offer that follows is answered there without asking.
        await _peers.SendSignalAsync(from, Sign(new CallSignal
        {
            CallId = knock.CallId,
            Kind = CallSignalKind.End,
            ToPeerId = from,
            GroupId = knock.GroupId,
            FromName = _settings.Current.DisplayName,
            Reason = CallProtocol.JoiningReason
        })).ConfigureAwait(true);
        // Rings the knocker into this call through the usual add path, with the same approval and
        // room checks.
        await AddAsync(new[] { PeerFor(from, name) }).ConfigureAwait(true);
    }

    /// <summary>Say no; the knocker is told we are already on a call.</summary>
    public void DeclineKnock()
    {
        var knock = _knock;
        var from = _knockFrom;
        if (knock == null) return;
        ClearKnock();
        // The knocker's own call is left untouched; they only hear that we are busy.
        TurnAway(knock, from);
    }

    /// <summary>
    /// Also raises Knocking, which is derived from _knock.
    /// </summary>
    void ClearKnock()
    {
        _knock = null;
        _knockFrom = "";
        KnockName = "";
        Raise(nameof(Knocking));
    }

    /// <summary>
    /// Fire-and-forget End whose reason the other side's Farewell turns into "&lt;name&gt; is
    /// already on a call."
    /// </summary>
    void TurnAway(CallSignal offer, string from)
    {
        _ = _peers.SendSignalAsync(from, Sign(new CallSignal
        {
            CallId = offer.CallId,
            Kind = CallSignalKind.End,
            ToPeerId = from,
            GroupId = offer.GroupId,
            FromName = _settings.Current.DisplayName,
            Reason = "is already on a call"
        }));
    }

    /// <summary>Ring someone and negotiate a direct link once they answer; their answer's candidates are what the link is built from.</summary>
    async Task OfferAsync(CallParticipant who, bool ringing)
    {
        // One negotiation per participant at a time; the flag is cleared in finally whatever
        // happens.
        if (who.InFlight) return;
        who.InFlight = true;
        // Captured so that, after End or a new call, StillOn rejects a result that belongs to the
        // old call.
        var callId = _callId;
        // Linked to the call's source so End aborts it. With no call source it can only time out
        // or be cancelled through who.Cancel.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_cancel?.Token ?? CancellationToken.None);
        // Lets Drop cancel this one person's negotiation without touching the rest of the call.
        who.Cancel = cancel;
        // A ring gets RingTime; a roster-driven dial into a running call gets thirty seconds.
        cancel.CancelAfter(ringing ? CallProtocol.RingTime : TimeSpan.FromSeconds(30));
        try
        {
            var link = await Gather(_identity, callId, cancel.Token).ConfigureAwait(true);
            // The person was dropped or the call changed while candidates were gathered, so the
            // fresh link is thrown away.
            if (!StillOn(who, callId)) { link.Dispose(); return; }
            who.Link = link;
            // RunContinuationsAsynchronously keeps OnSignal's TrySetResult from running the rest
            // of this method inline on the signalling path.
            who.Answered = new TaskCompletionSource<CallSignal>(TaskCreationOptions.RunContinuationsAsynchronously);
            // From here Drop and HangUp will send this person an End.
            who.Contacted = true;

            var offer = Sign(new CallSignal
            {
                CallId = callId,
                Kind = CallSignalKind.Offer,
                ToPeerId = who.PeerId,
                GroupId = _callGroupId,
                FromName = _settings.Current.DisplayName,
                Candidates = link.Candidates.ToList(),
                Participants = _participants.ToList()
            });
            // A false result means the offer was not delivered, and the person is dropped straight
            // away.
            if (!await _peers.SendSignalAsync(who.PeerId, offer).ConfigureAwait(true))
            {
                Drop(who, who.Name + " could not be reached.");
                return;
            }
            if (ringing && StillOn(who, callId)) Status = "Ringing " + WithName + "...";

            CallSignal answer;
            // The registration turns a timeout, Drop or End into a cancelled answer task, so the
            // await throws and the catch below reports it.
            using (cancel.Token.Register(() => who.Answered?.TrySetCanceled()))
                answer = await who.Answered!.Task.ConfigureAwait(true);
            if (!StillOn(who, callId)) return;

            // Restarts the timer, giving the connect a full thirty seconds instead of whatever the
            // ring had left.
            cancel.CancelAfter(TimeSpan.FromSeconds(30));
            who.State = ParticipantState.Connecting;
            // The offering side passes true here; AnswerToAsync passes false.
            await link.ConnectAsync(answer.Candidates, true, who.PeerId, cancel.Token).ConfigureAwait(true);
            if (StillOn(who, callId)) Connected(who);
        }
        catch (OperationCanceledException)
        {
            // A cancelled ring reads as no answer, while a cancelled roster-driven dial reads as a
            // failed connection.
            if (StillOn(who, callId)) Drop(who, ringing ? who.Name + " did not answer." : who.Name + " could not be connected.");
        }
        catch (Exception ex)
        {
            if (StillOn(who, callId)) Drop(who, Describe(ex));
        }
        finally
        {
            // Cleared even on failure, so Knit or an incoming offer can try this person again.
            who.InFlight = false;
            who.Cancel = null;
        }
    }

    /// <summary>Answer someone's offer with a link of our own and connect to theirs.</summary>
    async Task AnswerToAsync(CallParticipant who, CallSignal offer)
    {
        // Same guard as OfferAsync; an offer arriving during a negotiation is ignored.
        if (who.InFlight) return;
        who.InFlight = true;
        // Set before gathering, so the watchdog's never-connected check treats this person as in
        // progress while InFlight.
        who.State = ParticipantState.Connecting;
        var callId = _callId;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_cancel?.Token ?? CancellationToken.None);
        who.Cancel = cancel;
        // No ring phase on this side, just thirty seconds to gather, reply and connect.
        cancel.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            var link = await Gather(_identity, callId, cancel.Token).ConfigureAwait(true);
            // The person was dropped or the call changed while candidates were gathered, so the
            // fresh link is thrown away.
            if (!StillOn(who, callId)) { link.Dispose(); return; }
            who.Link = link;
            // From here Drop and HangUp will send this person an End.
            who.Contacted = true;

            var answer = Sign(new CallSignal
            {
                CallId = callId,
                Kind = CallSignalKind.Answer,
                ToPeerId = who.PeerId,
                GroupId = _callGroupId,
                FromName = _settings.Current.DisplayName,
                Candidates = link.Candidates.ToList(),
                Participants = _participants.ToList()
            });
            if (!await _peers.SendSignalAsync(who.PeerId, answer).ConfigureAwait(true))
            {
                Drop(who, "Could not tell " + who.Name + " you picked up.");
                return;
            }

            // Connects to the candidates carried in their offer, as the answering side.
            await link.ConnectAsync(offer.Candidates, false, who.PeerId, cancel.Token).ConfigureAwait(true);
            if (StillOn(who, callId)) Connected(who);
        }
        catch (OperationCanceledException)
        {
            // A cancelled answer reads as a connection that did not finish in time.
            if (StillOn(who, callId)) Drop(who, who.Name + " could not be connected in time.");
        }
        catch (Exception ex)
        {
            if (StillOn(who, callId)) Drop(who, Describe(ex));
        }
        finally
        {
            who.InFlight = false;
            who.Cancel = null;
        }
    }

    /// <summary>
    /// True only while a call exists, its id matches the one captured, and this person is still in
    /// Others.
    /// </summary>
    bool StillOn(CallParticipant who, string callId) => _callId.Length > 0 && _callId == callId && Others.Contains(who);

    void Connected(CallParticipant who)
    {
        var link = who.Link!;
        // Incoming frames are only handled once the link is up and attached to a person.
        link.Received += frame => OnMediaFrame(who, frame);
        who.State = ParticipantState.Connected;
        // The send list is rebuilt here and in Drop, never per frame, from everyone connected with
        // a live link.
        _sendTo = Others.Where(p => p.State == ParticipantState.Connected && p.Link != null).Select(p => p.Link!).ToArray();

        // Only the first connection starts the clock, clears Missed and turns the devices on;
        // later ones join a call already under way.
        if (State != CallState.Talking)
        {
            _started = DateTime.UtcNow;
            Missed = Array.Empty<PeerInfo>();
            MissedGroupId = "";
            State = CallState.Talking;
            StartDevices();
        }

        // With two or more connected it announces who joined. For a first connection it reports
        // the local network when the link path is Host.
        Status = Others.Count(p => p.State == ParticipantState.Connected) > 1
            ? who.Name + " joined."
            : link.Path == CandidateKind.Host ? "Connected over your local network." : "Connected.";
        Log.Info($"Call with {who.Name} connected ({link.Path.ToString().ToLowerInvariant()}).");
        Changed?.Invoke();
        // Every connection sends a roster, so the others learn who to link with.
        SendRoster();
    }

    void StartDevices()
    {
        // The headless harness leaves devices off, so MicLevel stays zero and nothing plays.
        if (!UseDevices) return;
        _devicesOn = true;
        _speaker.Start();
        // End unsubscribes, so voice packets stop reaching Send once the call is over.
        _microphone.Packet += OnVoicePacket;
        _microphone.Start();
        if (!CameraOff) _camera.Start(_settings.Current.CameraLink);
    }

    /// <summary>Tell everyone connected who else is connected and who has gone.</summary>
    void SendRoster()
    {
        // Example: participants me, A, B and C, with Others holding A connected and B ringing,
        // gives present [A] and gone [C]. Knit on each receiver then dials A and drops C if still
        // ringing.
        var connected = Others.Where(p => p.State == ParticipantState.Connected).ToList();
        var present = connected.Select(p => p.PeerId).ToList();
        var gone = _participants.Where(id => id != _identity.PeerId && Others.All(p => p.PeerId != id)).ToList();
        foreach (var o in connected)
        {
            _ = _peers.SendSignalAsync(o.PeerId, Sign(new CallSignal
            {
                CallId = _callId,
                Kind = CallSignalKind.Roster,
                ToPeerId = o.PeerId,
                GroupId = _callGroupId,
                FromName = _settings.Current.DisplayName,
                Participants = present,
                Gone = gone
            }));
        }
    }

    public void HangUp(string why = "")
    {
        // Outside a call nothing happens, so a repeated hang-up sends nothing.
        if (!Busy) return;
        foreach (var o in Others.ToList())
            if (o.Contacted || State == CallState.Incoming || o.PeerId == _callerPeerId)
                Tell(o, CallSignalKind.End, why);
        // An empty reason becomes "Call ended." locally but is sent as empty, which Farewell reads
        // as "left the call".
        End(why.Length > 0 ? why : "Call ended.");
    }

    public void Decline(string why = "")
    {
        if (State != CallState.Incoming) return;
        // The reason "Declined." goes to every peer, and the caller's Farewell shows it as "<name>
        // declined."
        HangUp(why.Length > 0 ? why : "Declined.");
    }

    void Tell(CallParticipant who, CallSignalKind kind, string reason = "", List<string>? participants = null)
    {
        // With no call id there is nothing to refer to, so nothing is sent.
        if (_callId.Length == 0) return;
        _ = _peers.SendSignalAsync(who.PeerId, Sign(new CallSignal
        {
            CallId = _callId,
            Kind = kind,
            ToPeerId = who.PeerId,
            GroupId = _callGroupId,
            FromName = _settings.Current.DisplayName,
            Reason = reason,
            Participants = participants?.ToList() ?? new List<string>()
        }));
    }

    /// <summary>Take someone off the call, their link down with them, telling them if asked to.</summary>
    void Drop(CallParticipant who, string why, bool tell = true)
    {
        // A person already removed is ignored, so a timeout and an End arriving together drop them
        // once.
        if (!Others.Contains(who)) return;
        if (tell && who.Contacted) Tell(who, CallSignalKind.End, "left");
        // Ends any wait for an answer and any negotiation before the link is disposed, so
        // OfferAsync unwinds instead of hanging.
        who.Answered?.TrySetCanceled();
        who.Cancel?.Cancel();
        who.Link?.Dispose();
        who.Link = null;
        // Removes this person from the speaker's playback.
        _speaker.Remove(who.PeerId);
        Others.Remove(who);
        // Rebuilt so no further frames go to the dropped link.
        _sendTo = Others.Where(p => p.State == ParticipantState.Connected && p.Link != null).Select(p => p.Link!).ToArray();
        if (why.Length > 0) Status = why;
        // A silent drop, from roster or watchdog, is only logged, not shown.
        if (why.Length == 0) Log.Info(who.Name + " is not on the call.");

        // When the last other person goes, the whole call ends with the drop's reason, or a
        // generic one.
        if (Others.Count == 0) { End(why.Length > 0 ? why : "Everybody else has left."); return; }
        WithName = Names(Others);
        SendRoster();
    }

    /// <summary>
    /// Tears down everything about the call and returns to Ended, while a knock seen moments before
    /// is kept and may ring again.
    /// </summary>
    void End(string why)
    {
        // Whatever was coming in at the same moment is worth offering again afterwards: a
        // call that ends a second after a knock should not be the reason nobody sees it.
        var knock = _knock;
        var knockFrom = _knockFrom;
        var knockSince = _knockSince;
        // Saved into locals first, because End clears it.
        if (knock != null) ClearKnock();

        // Aborts every in-flight gather, ring and connect, since each links its token to this
        // source.
        _cancel?.Cancel();
        _cancel?.Dispose();
        _cancel = null;

        // Cleared before the devices stop, so MicLevel reads zero and CameraOff no longer touches
        // the camera.
        _devicesOn = false;
        _microphone.Packet -= OnVoicePacket;
        _microphone.Stop();
        _speaker.Stop();
        _camera.Stop();
        // Cancels any pending answer wait before disposing each link.
        foreach (var o in Others)
        {
            o.Answered?.TrySetCanceled();
            o.Link?.Dispose();
            o.Link = null;
        }
        Others.Clear();
        Chat.Clear();
        // Emptied so a late camera or voice frame has no link to go to.
        _sendTo = Array.Empty<CallLink>();
        _pending = null;
        // With the id empty, StillOn, Tell and IsFromThisCall all reject anything left over from
        // this call.
        _callId = "";
        _callGroupId = "";
        _callerPeerId = "";
        _participants = new List<string>();
        MyPicture = null;
        _videoFrames = 0;
        _audioFrames = 0;
        // Ended rather than Idle; both leave Busy false.
        State = CallState.Ended;
        Status = why;
        Changed?.Invoke();

        // A knock is only worth showing again for as long as the caller could still be waiting.
        if (knock != null && !_disposing && DateTime.UtcNow - knockSince < CallProtocol.RingTime)
            Ring(knock, knockFrom);
    }

    /// <summary>
    /// Backs out of a knock nobody answered, a call nobody picked up, and anybody on the call
    /// who has gone silent or never connected. Runs on the watchdog.
    /// </summary>
    void Watch()
    {
        // An unanswered knock expires after RingTime and the knocker is told we are busy.
        if (_knock != null && DateTime.UtcNow - _knockSince > CallProtocol.RingTime) DeclineKnock();

        // An incoming call whose caller never said they gave up.
        if (State == CallState.Incoming && DateTime.UtcNow - _incomingSince > CallProtocol.RingTime + TimeSpan.FromSeconds(10))
        { End("Missed call from " + WithName + "."); return; }

        // Anyone connected who has gone silent, and anyone never connected after the ring ran out.
        if (State is CallState.Ringing or CallState.Connecting or CallState.Talking)
            foreach (var who in Others.ToList())
                if (who.State == ParticipantState.Connected && who.Link != null && who.Link.Silence > TimeSpan.FromSeconds(8))
                    Drop(who, who.Name + " dropped out of the call.");
                else if (who.State != ParticipantState.Connected && !who.InFlight && DateTime.UtcNow - who.Since > CallProtocol.RingTime + TimeSpan.FromSeconds(10))
                    Drop(who, "", tell: false);

        // A control frame keeps every link from falling silent.
        if (State == CallState.Talking) Send(MediaKind.Control, 0, Array.Empty<byte>());
        // Elapsed is computed on demand, so raising it each tick refreshes the page's clock.
        if (State == CallState.Talking) Raise(nameof(Elapsed));
        // Raised on every tick, in a call or not.
        Raise(nameof(KilobitsPerSecond));
    }

    void OnSignal(CallSignal signal)
    {
        // The sender id comes from the signal's key, not from any name it carries.
        var from = Identity.PeerIdFor(signal.FromKey);
        switch (signal.Kind)
        {
            case CallSignalKind.Offer:
            {
                // An offer on the current call comes from someone dialling in through Knit. It is
                // answered only while our call is ringing, connecting or under way; during
                // Incoming it is dropped.
                if (IsFromThisCall(signal))
                {
                    if (InCall)
                    {
                        var who = Others.FirstOrDefault(p => p.PeerId == from);
                        if (who == null)
                        {
                            // Someone not yet in Others, for example named by their own roster, is
                            // added as they dial in.
                            who = new CallParticipant(from, NameOf(from, signal.FromName), ParticipantState.Connecting);
                            Others.Add(who);
                            WithName = Names(Others);
                        }
                        // A person already connected or mid-negotiation is not answered a second
                        // time.
                        if (who.State != ParticipantState.Connected && !who.InFlight) _ = AnswerToAsync(who, signal);
                    }
                    return;
                }
                // A new call while busy becomes a knock only in a call of our own, with no knock
                // already held, a sender approved in this call's group, room to spare and our id
                // in the offer; otherwise it is turned away.
                if (Busy)
                {
                    // An unknown call group counts as not approved.
                    var approved = _groups.FindById(_callGroupId)?.IsApproved(from) ?? false;
                    if (InCall && _knock == null && approved && Room > 0 && signal.Participants.Contains(_identity.PeerId))
                    {
                        _knock = signal;
                        _knockFrom = from;
                        _knockSince = DateTime.UtcNow;
                        KnockName = NameOf(from, signal.FromName);
                        Raise(nameof(Knocking));
                        Status = KnockName + " is calling you.";
                        return;
                    }
                    TurnAway(signal, from);
                    return;
                }
                // When idle or ended, the offer rings this device if Ring's checks pass.
                Ring(signal, from);
                return;
            }
            // Completes the OfferAsync waiting on this person; TrySetResult ignores a second
            // answer.
            case CallSignalKind.Answer:
                if (!IsFromThisCall(signal)) return;
                Others.FirstOrDefault(p => p.PeerId == from)?.Answered?.TrySetResult(signal);
                return;
            case CallSignalKind.End:
            {
                // The knocker giving up clears the knock before any call check, since the knock
                // belongs to another call.
                if (_knock != null && signal.CallId == _knock.CallId && from == _knockFrom)
                {
                    Status = KnockName + " stopped calling.";
                    ClearKnock();
                    return;
                }
                // An End for some other call, or arriving while not busy, is ignored.
                if (!Busy || !IsFromThisCall(signal)) return;
                // The sender is leaving to join another call, so their coming offer is answered
                // without asking if it arrives within JoiningWindow.
                if (signal.Reason == CallProtocol.JoiningReason)
                {
                    _joinFrom = from;
                    _joinUntil = DateTime.UtcNow + CallProtocol.JoiningWindow;
                    Missed = Array.Empty<PeerInfo>();
                    MissedGroupId = "";
                }
                // While still ringing here, only the caller's End ends the whole call; anyone
                // else's only removes them.
                if (State == CallState.Incoming && from == _callerPeerId)
                {
                    End(signal.FromName.Length > 0 ? signal.FromName + " hung up." : "They hung up.");
                    return;
                }
                var leaver = Others.FirstOrDefault(p => p.PeerId == from);
                // Not echoed back, since the sender already knows they left.
                if (leaver != null) Drop(leaver, Farewell(leaver, signal.Reason), tell: false);
                return;
            }
            case CallSignalKind.Roster:
                // Only rosters for the current call from its participants are acted on.
                if (IsFromThisCall(signal)) Knit(signal);
                return;
            case CallSignalKind.Invite:
                // Only invites for the current call from its participants are acted on.
                if (IsFromThisCall(signal)) Welcome(signal);
                return;
            default:
                return;
        }
    }

    void Ring(CallSignal offer, string from)
    {
        var participants = offer.Participants.Distinct(StringComparer.Ordinal).ToList();
        // Invalid offers are dropped silently. Example: participants [A, me, A] fail because two
        // distinct ids differ from three entries, and more than four distinct ids fail too.
        if (participants.Count < 2 || participants.Count != offer.Participants.Count || participants.Count > MaxParticipants + 1 ||
            !participants.Contains(_identity.PeerId) || !participants.Contains(from) ||
            _groups.FindById(offer.GroupId)?.IsApproved(from) != true) return;

        _pending = offer;
        _callId = offer.CallId;
        _callGroupId = offer.GroupId;
        _callerPeerId = from;
        _participants = participants;
        // The parent token for this call's negotiations.
        _cancel = new CancellationTokenSource();
        _incomingSince = DateTime.UtcNow;

        // The caller goes in first, so Others[0] below is always the caller.
        Others.Add(new CallParticipant(from, NameOf(from, offer.FromName), ParticipantState.Ringing));
        // Other named people are placeholders for now; rosters later drive the links to them.
        foreach (var id in participants.Where(id => id != from && id != _identity.PeerId))
            Others.Add(new CallParticipant(id, NameOf(id, "somebody"), ParticipantState.Ringing));

        var caller = Others[0].Name;
        var with = Others.Skip(1).Select(p => p.Name).ToList();
        State = CallState.Incoming;
        WithName = caller;
        // Example: caller A with B and C reads "A is calling - with B and C."
        Status = with.Count == 0 ? caller + " is calling." : caller + " is calling - with " + Join(with) + ".";

        // A call from someone whose knock we accepted is picked up at once, and the joining window
        // is used up.
        if (from == _joinFrom && DateTime.UtcNow < _joinUntil)
        {
            _joinFrom = "";
            // Fire-and-forget; AnswerAsync raises Changed itself.
            _ = AnswerAsync();
            return;
        }
        Changed?.Invoke();
    }

    /// <summary>Link up with everyone the roster says is connected, and let go of anyone it says has gone.</summary>
    void Knit(CallSignal roster)
    {
        // A roster arriving while Incoming is ignored until we answer.
        if (!InCall) return;
        foreach (var id in roster.Participants)
        {
            // Ids not named on the call are ignored, so a roster cannot pull strangers in.
            if (id == _identity.PeerId || !_participants.Contains(id)) continue;
            var who = Others.FirstOrDefault(p => p.PeerId == id);
            if (who != null && who.State != ParticipantState.Connected && !who.InFlight)
            {
                // Set on both sides of each pair; on the side that does not dial, the peer's offer
                // arrives in OnSignal and is answered there. For ids "a1" and "b2", "a1" dials.
                who.State = ParticipantState.Connecting;
                // Only one side of each pair dials, so two offers never cross.
                if (string.CompareOrdinal(_identity.PeerId, id) < 0) _ = OfferAsync(who, ringing: false);
            }
        }
        // A gone person is dropped only if still a ringing placeholder with no negotiation and no
        // link.
        foreach (var id in roster.Gone)
        {
            var who = Others.FirstOrDefault(p => p.PeerId == id);
            if (who != null && who.State == ParticipantState.Ringing && !who.InFlight && who.Link == null)
                Drop(who, "", tell: false);
        }
    }

    /// <summary>Take on the people an invite names, as far as there is room for them.</summary>
    void Welcome(CallSignal invite)
    {
        // Accepted in every active state, including an unanswered incoming call.
        if (State is not (CallState.Incoming or CallState.Ringing or CallState.Connecting or CallState.Talking)) return;
        foreach (var id in invite.Participants.Distinct(StringComparer.Ordinal))
        {
            if (id == _identity.PeerId || Others.Any(p => p.PeerId == id)) continue;
            // Stops once Others holds three people.
            if (Others.Count + 1 >= MaxParticipants + 1) break;
            // Added to _participants so IsFromThisCall accepts the newcomer's own signals.
            if (!_participants.Contains(id)) _participants.Add(id);
            Others.Add(new CallParticipant(id, NameOf(id, "somebody"), ParticipantState.Ringing));
        }
        // While still ringing here, the title keeps the caller's name.
        WithName = State == CallState.Incoming ? WithName : Names(Others);
    }

    CallSignal Sign(CallSignal signal)
    {
        // Stamps our public key and the send time before signing SignedBytes, and stores the
        // signature as Base64; each signal this class sends goes through here.
        signal.FromKey = _identity.PublicKeyText;
        signal.SentUtc = DateTimeOffset.UtcNow;
        signal.Signature = Convert.ToBase64String(_identity.Sign(signal.SignedBytes()));
        return signal;
    }

    /// <summary>
    /// The call id is compared exactly, while the sender's id is matched against participants
    /// ignoring case.
    /// </summary>
    internal bool IsFromThisCall(CallSignal signal) =>
        _callId.Length > 0 &&
        string.Equals(signal.CallId, _callId, StringComparison.Ordinal) &&
        _participants.Contains(Identity.PeerIdFor(signal.FromKey), StringComparer.OrdinalIgnoreCase);

    CallParticipant? Find(string peerId) => Others.FirstOrDefault(p => p.PeerId == peerId);

    string NameOf(string peerId, string fallback)
    {
        // Looks first in the call's group and only asks the other groups when that group has no
        // entry for the peer.
        var name = _groups.FindById(_callGroupId)?.Find(peerId)?.DisplayName
            ?? _groups.Groups.Select(g => g.Find(peerId)?.DisplayName).FirstOrDefault(n => !string.IsNullOrEmpty(n));
        return !string.IsNullOrEmpty(name) ? name : fallback;
    }

    static string Names(IEnumerable<CallParticipant> people) => Join(people.Select(p => p.Name).ToList());

    /// <summary>
    /// Example: ["A", "B", "C"] gives "A, B and C"; one name stands alone and none gives "".
    /// </summary>
    static string Join(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1]
    };

    /// <summary>
    /// An empty or "left" reason reads as a refusal to pick up while the person was still Ringing,
    /// and as leaving otherwise; any other reason is appended to the name.
    /// </summary>
    static string Farewell(CallParticipant who, string reason) => reason switch
    {
        "" or "left" => who.State != ParticipantState.Ringing ? who.Name + " left the call." : who.Name + " did not pick up.",
        "Declined." => who.Name + " declined.",
        _ => who.Name + " " + reason + "."
    };

    void OnCameraFrame(byte[] jpeg)
    {
        // Frames are neither sent nor previewed outside Talking or while the camera is off.
        if (State != CallState.Talking || CameraOff) return;
        // Sent before the preview is decoded, so the local preview never delays the send.
        Send(MediaKind.Video, _videoFrames++, jpeg);
        var picture = _devices.DecodePicture(jpeg);
        // The preview is posted to the main thread.
        if (picture != null) _main.Post(() => MyPicture = picture);
    }

    void OnVoicePacket(byte[] packet)
    {
        // Voice packets are dropped outside Talking.
        if (State != CallState.Talking) return;
        Send(MediaKind.Audio, _audioFrames++, packet);
    }

    void Send(MediaKind kind, uint frameId, byte[] payload)
    {
        // Milliseconds since the call started, as an unsigned 32-bit value.
        var timestamp = (uint)(DateTime.UtcNow - _started).TotalMilliseconds;
        // Fire-and-forget per link; reading the volatile array once gives this loop one consistent
        // send list even if Connected or Drop replaces it.
        foreach (var link in _sendTo) _ = link.SendAsync(kind, frameId, timestamp, payload, CancellationToken.None);
    }

    internal void SendForTest(MediaKind kind, byte[] payload) =>
        Send(kind, kind == MediaKind.Audio ? _audioFrames++ : _videoFrames++, payload);

    public void SendChat(string text)
    {
        // Chat works only once someone is connected.
        if (State != CallState.Talking) return;
        text = text.Trim();
        if (text.Length == 0) return;
        // Trimmed, then cut to 240 characters; blank text is not sent.
        if (text.Length > MaxChatLength) text = text.Substring(0, MaxChatLength);
        // Echoed locally under "You" because the message is not received back from any link.
        Chat.Add(new CallChatMessage { Name = "You", Text = text, Mine = true });
        // Chat frames all use frame id 0.
        Send(MediaKind.Text, 0, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// The current call id, empty when there is no call.
    /// </summary>
    internal string CallId => _callId;

    /// <summary>How many frames one person has put through, for the tests.</summary>
    internal int FramesFrom(string peerId) => Find(peerId)?.FramesIn ?? 0;

    /// <summary>
    /// Audio and video count toward the sender's frame total, while text and control frames do not.
    /// </summary>
    void OnMediaFrame(CallParticipant who, MediaFrame frame)
    {
        switch (frame.Kind)
        {
            case MediaKind.Audio:
                who.CountFrame();
                if (UseDevices) _speaker.Play(who.PeerId, frame.Payload);
                return;
            case MediaKind.Video:
                who.CountFrame();
                // In the harness video is only counted, never decoded.
                if (!UseDevices) return;
                var picture = _devices.DecodePicture(frame.Payload);
                if (picture != null) _main.Post(() => who.Picture = picture);
                return;
            case MediaKind.Text:
                var text = Encoding.UTF8.GetString(frame.Payload);
                // Added on the main thread, since Chat is an observable collection.
                _main.Post(() => Chat.Add(new CallChatMessage { Name = who.Name, Text = text, Mine = false }));
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// An IOException shows its own message, a cancellation reads as a timeout, and anything else
    /// is prefixed with "The call failed:".
    /// </summary>
    static string Describe(Exception ex) => ex switch
    {
        IOException io => io.Message,
        OperationCanceledException => "The call timed out.",
        _ => "The call failed: " + ex.Message
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent properties; the property
    /// name comes from CallerMemberName.
    /// </summary>
    bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
    void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // Set before End so a pending knock is not rung again during disposal.
        _disposing = true;
        _watchdog.Stop();
        _peers.SignalReceived -= OnSignal;
        // Ends the call quietly before the devices it used are disposed.
        End("");
        _camera.Dispose();
        _microphone.Dispose();
        _speaker.Dispose();
    }
}
