using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// One call at a time. Everything a call does goes through here; the window only shows it.
///
/// A call is within one group. Both ends are already approved members of it, so the ringing and the
/// picture and the voice are gated by <see cref="GroupProfile.IsApproved"/> on top of everything else
/// the transfer already does. A call holds at most six people.
/// </summary>
public sealed class CallService : INotifyPropertyChanged, IDisposable
{
    /// <summary>Most characters one typed line may carry.</summary>
    public const int MaxChatLength = 240;

    private readonly PeerService _peers;
    private readonly GroupRegistry _groups;
    private readonly Identity _identity;
    private readonly SettingsStore _settings;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _watchdog;

    private readonly CameraCapture _camera = new();
    private readonly Microphone _microphone = new();
    private readonly Speaker _speaker = new();
    private readonly VideoEncoder _encoder = new();

    // The call itself.
    private string _callId = "";
    private string _callGroupId = "";
    private string _callerPeerId = "";
    private List<string> _participants = new();
    private CancellationTokenSource? _cancel;
    private CallSignal? _pending;            // the offer this machine is ringing for
    private CallSignal? _knock;              // someone wants in, while this one already has the floor
    private string _knockFrom = "";
    private string _knockName = "";
    private DateTime _knockSince;
    private DateTime _joinUntil;
    /// <summary>
    /// The array is replaced whole, never changed in place, so Send loops over a stable snapshot
    /// while Connected or Drop swaps in a new one.
    /// </summary>
    private volatile CallLink[] _sendTo = Array.Empty<CallLink>();
    private bool _disposing;

    // Counted up as things arrive, so the window can show the call is alive.
    private uint _videoFrames, _audioFrames;
    private DateTime _started;
    private DateTime _incomingSince;
    private CallState _state;
    private string _withName = "";
    private BitmapSource? _myPicture;
    private string _status = "";
    private bool _cameraOff;
    private bool _devicesOn;   // true while the camera, mic and speaker are running for a call

    /// <summary>
    /// How the two ends reach each other. <see cref="CallLink.GatherAsync"/> in real use; a test
    /// substitutes a loopback pair so both ends run on one machine.
    /// </summary>
    internal Func<Identity, string, CancellationToken, Task<CallLink>> Gather { get; set; }
        = CallLink.GatherAsync;

    /// <summary>Off in tests, where there is no camera, no microphone, and no speaker.</summary>
    internal bool UseDevices { get; set; } = true;

    public CallService(
        PeerService peers, GroupRegistry groups, Identity identity, SettingsStore settings, Dispatcher dispatcher)
    {
        _peers = peers;
        _groups = groups;
        _identity = identity;
        _settings = settings;
        _dispatcher = dispatcher;

        _peers.SignalReceived += OnSignal;
        _speaker.Volume = _settings.Current.CallVolume;

        _camera.Frame += OnCameraFrame;
        // Status is set through the dispatcher, so the window sees the change on its own thread
        // whatever thread raises Failed.
        _camera.Failed += why => _dispatcher.BeginInvoke(() => Status = why);
        _microphone.Failed += why => _dispatcher.BeginInvoke(() => Status = why);
        // The engine switches echo suppression on after it has heard the speaker, which can be a beat
        // after the first packets, so the window is told when it takes hold.
        _microphone.Changed += () => _dispatcher.BeginInvoke(() => Raise(nameof(EchoCancelled)));

        // Watch runs every 2 seconds. That interval also paces the keep-alive control frame and
        // the Elapsed refresh.
        _watchdog = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(2) };
        _watchdog.Tick += (_, _) => Watch();
        _watchdog.Start();
    }

    // ------------------------------------------------------------------
    // State and the handful of things the window binds to
    // ------------------------------------------------------------------

    public CallState State
    {
        get => _state;
        private set
        {
            // Busy and CanAnswer are derived from State, so they are announced only when State
            // actually changed.
            if (Set(ref _state, value))
            {
                Raise(nameof(Busy));
                Raise(nameof(CanAnswer));
            }
        }
    }

    public string WithName { get => _withName; private set => Set(ref _withName, value); }

    /// <summary>The status line under the title.</summary>
    public string Status { get => _status; private set => Set(ref _status, value); }
    public BitmapSource? MyPicture { get => _myPicture; private set => Set(ref _myPicture, value); }
    public bool Busy => State is not (CallState.Idle or CallState.Ended);
    public bool CanAnswer => State == CallState.Incoming;
    public bool Muted { get => _microphone.Muted; set { _microphone.Muted = value; Raise(nameof(Muted)); } }
    public double Volume { get => _speaker.Volume; set { _speaker.Volume = value; Raise(nameof(Volume)); } }
    public bool CameraOff
    {
        get => _cameraOff;
        set
        {
            // Setting the same value again returns here, so the camera is not restarted.
            if (!Set(ref _cameraOff, value))
            {
                return;
            }

            if (value)
            {
                MyPicture = null;
            }

            // Only touch the camera while the devices are running for a call.
            if (!_devicesOn)
            {
                return;
            }

            if (value)
            {
                _camera.Stop();
            }
            else
            {
                // Same size as StartDevices uses, so turning the camera back on mid-call gives the
                // same picture.
                _camera.Start(_settings.Current.CameraLink, 640, 480);
            }
        }
    }

    public TimeSpan Elapsed => State == CallState.Talking ? DateTime.UtcNow - _started : TimeSpan.Zero;

    /// <summary>Set on an outgoing call to one person, and cleared once the call connects.</summary>
    public PeerInfo? Missed { get; private set; }

    /// <summary>The group the missed call was placed in, so the retry stays inside it.</summary>
    public string MissedGroupId { get; private set; } = "";

    /// <summary>Kilobits per second leaving this machine, counted once per link.</summary>
    public int KilobitsPerSecond => _encoder.KilobitsPerSecond * Math.Max(1, _sendTo.Length);

    /// <summary>The worst path to any of the links, which is the one the window reports.</summary>
    public CandidateKind Path => _sendTo.Length == 0
        ? CandidateKind.Host
        : _sendTo.Select(link => link.Path).DefaultIfEmpty(CandidateKind.Host).Max();

    /// <summary>True once the microphone has stopped hearing the speaker in this room.</summary>
    public bool EchoCancelled => _microphone.EchoCancelled;

    /// <summary>True for the whole ring-to-end span, for any number of people.</summary>
    public bool InCall => State is CallState.Ringing or CallState.Connecting or CallState.Talking;

    /// <summary>True while someone wants to join and is holding until this one decides.</summary>
    public bool Knocking => _knock is not null;

    /// <summary>The name of whoever is knocking. Empty when nobody is.</summary>
    public string KnockName { get => _knockName; private set => Set(ref _knockName, value); }

    /// <summary>
    /// Six places, minus this machine, minus the others, e.g. 3 others leave room for 2. Clamped at
    /// zero so it never goes negative, and zero outside a call.
    /// </summary>
    public int Room => InCall ? Math.Max(0, 6 - 1 - Others.Count) : 0;

    /// <summary>The other people, in the order anything is shown or sent.</summary>
    public ObservableCollection<CallParticipant> Others { get; } = new();

    /// <summary>The rolling chat for this call. Cleared when it ends, so nothing outlives it.</summary>
    public ObservableCollection<CallChatMessage> Chat { get; } = new();

    /// <summary>Approved members of the call's group who are not on it yet.</summary>
    public IReadOnlyList<(PeerInfo, string)> Addable()
    {
        var group = _groups.FindById(_callGroupId);
        if (group is null || !InCall)
        {
            return Array.Empty<(PeerInfo, string)>();
        }

        // Leaves out this machine and anyone already in Others, whatever state they are in.
        return group.Members
            .Where(m => m.IsApproved && m.PeerId != _identity.PeerId && Others.All(p => p.PeerId != m.PeerId))
            .Select(m => (PeerFor(m.PeerId, m.DisplayName), m.DisplayName))
            .ToList();
    }

    /// <summary>Called whenever the state changes. The window subscribes.</summary>
    public event Action? Changed;

    // ------------------------------------------------------------------
    // Starting a call
    // ------------------------------------------------------------------

    /// <summary>Rings one member of the active group.</summary>
    public Task CallAsync(PeerInfo peer) => CallAsync(new[] { peer });

    public async Task CallAsync(IReadOnlyList<PeerInfo> peers)
    {
        if (Busy)
        {
            Status = "You are already on a call.";
            return;
        }

        var group = _groups.Active;
        if (group is null)
        {
            Status = "Calls happen inside a group, and you are not in one yet.";
            return;
        }

        // This machine is removed and repeats collapse to one per PeerId before the six-person
        // limit is checked.
        var chosen = peers.Where(p => p.PeerId != _identity.PeerId)
            .GroupBy(p => p.PeerId).Select(g => g.First()).ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        var stranger = chosen.FirstOrDefault(p => !group.IsApproved(p.PeerId));
        if (stranger is not null)
        {
            Status = stranger.Name + " is not an approved member of " + group.Name + ".";
            return;
        }

        // The chosen people plus this machine must fit in six.
        if (chosen.Count + 1 > 6)
        {
            Status = $"A call holds at most {6} people, you included.";
            return;
        }

        _callId = Guid.NewGuid().ToString("N");
        _callGroupId = group.GroupId;
        _callerPeerId = _identity.PeerId;
        // This machine is listed first. The Offer carries this list, and receivers check that they
        // and the sender are on it.
        _participants = new[] { _identity.PeerId }.Concat(chosen.Select(p => p.PeerId)).ToList();
        _cancel = new CancellationTokenSource();
        // A missed call is only tracked for one-person calls, so the retry rings that same person
        // in the same group.
        Missed = chosen.Count == 1 ? chosen[0] : null; MissedGroupId = chosen.Count == 1 ? group.GroupId : "";

        foreach (var peer in chosen)
        {
            Others.Add(new CallParticipant(peer.PeerId, NameOf(peer.PeerId, peer.Name), ParticipantState.Ringing));
        }

        State = CallState.Ringing;
        WithName = Names(Others);
        Status = "Calling " + WithName + "...";
        Changed?.Invoke();

        // All at once, so a missed person does not hold the others back.
        await Task.WhenAll(Others.ToList().Select(p => OfferAsync(p, ringing: true))).ConfigureAwait(true);
    }

    /// <summary>This machine picks up the offer it was ringing for.</summary>
    public async Task AnswerAsync()
    {
        var offer = _pending;
        if (offer is null || State != CallState.Incoming)
        {
            return;
        }

        // The group may have gone since the ring arrived. Declining tells the caller.
        if (_groups.FindById(offer.GroupId) is null)
        {
            Decline("That group is not in view any more.");
            return;
        }

        var waiting = Find(_callerPeerId);
        if (waiting is null)
        {
            End("They hung up before you answered.");
            return;
        }

        // _pending is cleared and State moves off Incoming before the await, so a second
        // AnswerAsync returns at the check above.
        _pending = null;
        State = CallState.Connecting;
        Status = "Connecting to " + waiting.Name + "...";
        Changed?.Invoke();

        await AnswerToAsync(waiting, offer).ConfigureAwait(true);
    }

    /// <summary>
    /// Puts more people into a call that is already up. They ring the same way a starting call does.
    /// </summary>
    public async Task AddAsync(IReadOnlyList<PeerInfo> peers)
    {
        if (!InCall)
        {
            return;
        }

        // The same check the accept path makes: somebody the user approved can be removed from the
        // group while the call is already up, and still asked for through the stale participant list.
        var group = _groups.FindById(_callGroupId);
        if (group is null)
        {
            return;
        }

        var chosen = peers.Where(p => p.PeerId != _identity.PeerId
            && Others.All(o => o.PeerId != p.PeerId))
            .GroupBy(p => p.PeerId).Select(g => g.First()).ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        var stranger = chosen.FirstOrDefault(p => !group.IsApproved(p.PeerId));
        if (stranger is not null)
        {
            Status = stranger.Name + " is not an approved member of " + group.Name + ".";
            return;
        }

        if (chosen.Count > Room)
        {
            Status = $"A call holds at most {6} people, you included.";
            return;
        }

        var existing = Others.ToList();
        // Rebuilt from this machine, everyone still in Others, and the newcomers, in that order.
        _participants = new[] { _identity.PeerId }
            .Concat(Others.Select(p => p.PeerId))
            .Concat(chosen.Select(p => p.PeerId)).ToList();

        var added = chosen.Select(p => new CallParticipant(p.PeerId, NameOf(p.PeerId, p.Name), ParticipantState.Ringing)).ToList();
        foreach (var person in added)
        {
            Others.Add(person);
        }

        WithName = Names(Others);
        Status = "Ringing " + Join(added.Select(p => p.Name).ToList()) + " into the call...";
        // The call no longer has a single person to retry.
        Missed = null; MissedGroupId = "";

        // The people already on the call learn about the new ones, so everyone's list agrees.
        foreach (var person in existing)
        {
            // The people already on the call were captured before the newcomers were added. They
            // get Invite, while the newcomers get an Offer below.
            Tell(person, CallSignalKind.Invite, "", _participants);
        }

        await Task.WhenAll(added.Select(p => OfferAsync(p, ringing: true))).ConfigureAwait(true);
    }

    /// <summary>Let the person at the door into the call that is already up.</summary>
    public async Task AcceptKnockAsync()
    {
        var knock = _knock;
        var from = _knockFrom;
        var name = KnockName;
        if (knock is null)
        {
            return;
        }

        // The knock is cleared before the room check, so even a full call stops showing it.
        ClearKnock();
        if (Room == 0)
        {
            Status = "The call is full.";
            return;
        }

        // This exact reason makes the knocker's OnSignal mark this machine as joining, so its
        // answer to the Offer from AddAsync is automatic. It is awaited so it goes out before that
        // Offer.
        await _peers.SendSignalAsync(from, Sign(new CallSignal
        {
            CallId = knock.CallId, Kind = CallSignalKind.End, ToPeerId = from,
            GroupId = knock.GroupId, FromName = _settings.Current.DisplayName, Reason = "is adding you to their call",
        })).ConfigureAwait(true);

        await AddAsync(new[] { PeerFor(from, name) }).ConfigureAwait(true);
    }

    public void DeclineKnock()
    {
        var knock = _knock;
        var from = _knockFrom;
        if (knock is null)
        {
            return;
        }

        ClearKnock();
        TurnAway(knock, from);
    }

    private void ClearKnock()
    {
        _knock = null;
        _knockFrom = "";
        KnockName = "";
        Raise(nameof(Knocking));
    }

    // One "is already on a call" reply, carrying the callId of the offer it answers.
    private void TurnAway(CallSignal offer, string from)
    {
        // Not awaited: a failed send just leaves the other end to time out.
        _peers.SendSignalAsync(from, Sign(new CallSignal
        {
            CallId = offer.CallId, Kind = CallSignalKind.End, ToPeerId = from,
            GroupId = offer.GroupId, FromName = _settings.Current.DisplayName, Reason = "is already on a call",
        }));
    }

    /// <summary>
    /// Someone not in the peer list gets a bare PeerInfo holding only the ID and name.
    /// </summary>
    private PeerInfo PeerFor(string peerId, string name)
        => _peers.Peers.FirstOrDefault(p => p.PeerId == peerId) ?? new PeerInfo { PeerId = peerId, Name = name };

    // ------------------------------------------------------------------
    // One of the people on the call
    // ------------------------------------------------------------------

    /// <summary>Rings one person and joins them when they answer. Safe to call again while one is under way.</summary>
    private async Task OfferAsync(CallParticipant who, bool ringing)
    {
        // Knit, Offer handling and retries can all reach one participant. InFlight keeps only one
        // attempt running per person.
        if (who.InFlight)
        {
            return;
        }

        who.InFlight = true;
        // The call ID is captured so that StillOn can tell when this attempt belongs to a call
        // that has ended or been replaced.
        var callId = _callId;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_cancel?.Token ?? CancellationToken.None);
        try
        {
            who.Cancel = cancel;
            // A ringing offer waits for the ring time. A mesh connection between people already on
            // the call gets 30 seconds.
            cancel.CancelAfter(ringing ? CallProtocol.RingTime : TimeSpan.FromSeconds(30));

            var link = await Gather(_identity, callId, cancel.Token).ConfigureAwait(true);

            // The call may have ended or this person dropped while gathering. The unused link is
            // released.
            if (!StillOn(who, callId))
            {
                link.Dispose();
                return;
            }

            who.Link = link;
            // Asynchronous continuations stop TrySetResult in OnSignal from running the rest of
            // this method inline inside the signal handler.
            who.Answered = new TaskCompletionSource<CallSignal>(TaskCreationOptions.RunContinuationsAsynchronously);
            who.Contacted = true;

            var offer = Sign(new CallSignal
            {
                CallId = callId, Kind = CallSignalKind.Offer,
                ToPeerId = who.PeerId, GroupId = _callGroupId,
                FromName = _settings.Current.DisplayName,
                Candidates = link.Candidates.ToList(),
                Participants = _participants.ToList(),
            });
            if (!await _peers.SendSignalAsync(who.PeerId, offer).ConfigureAwait(true))
            {
                Drop(who, who.Name + " could not be reached.");
                return;
            }

            if (ringing && StillOn(who, callId))
            {
                Status = "Ringing " + WithName + "...";
            }

            CallSignal answer;
            // When the timer fires, the answer wait is cancelled. That surfaces as
            // OperationCanceledException and reads as "did not answer".
            using (cancel.Token.Register(() => who.Answered?.TrySetCanceled()))
            {
                answer = await who.Answered.Task.ConfigureAwait(true);
            }

            if (!StillOn(who, callId))
            {
                return;
            }

            // The answer arrived, so the deadline restarts: 30 more seconds to connect.
            cancel.CancelAfter(TimeSpan.FromSeconds(30));
            who.State = ParticipantState.Connecting;
            // The offering end passes true here. AnswerToAsync passes false.
            await link.ConnectAsync(answer.Candidates, true, who.PeerId, cancel.Token).ConfigureAwait(true);
            if (StillOn(who, callId))
            {
                Connected(who);
            }
        }
        catch (OperationCanceledException)
        {
            // An attempt cancelled by End or Drop finds StillOn false and leaves the participant
            // list alone.
            if (StillOn(who, callId))
            {
                Drop(who, ringing ? who.Name + " did not answer." : who.Name + " could not be connected.");
            }
        }
        catch (Exception ex)
        {
            if (StillOn(who, callId))
            {
                Drop(who, Describe(ex));
            }
        }
        finally
        {
            // InFlight is cleared on every path so Watch can later age out a person who never
            // connected.
            who.InFlight = false;
            who.Cancel = null;
        }
    }

    /// <summary>This machine's own pickup of one person's offer.</summary>
    private async Task AnswerToAsync(CallParticipant who, CallSignal offer)
    {
        if (who.InFlight)
        {
            return;
        }

        who.InFlight = true;
        who.State = ParticipantState.Connecting;

        var callId = _callId;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_cancel?.Token ?? CancellationToken.None);
        try
        {
            who.Cancel = cancel;
            cancel.CancelAfter(TimeSpan.FromSeconds(30));

            var link = await Gather(_identity, callId, cancel.Token).ConfigureAwait(true);

            if (!StillOn(who, callId))
            {
                link.Dispose();
                return;
            }

            who.Link = link;
            who.Contacted = true;

            var answer = Sign(new CallSignal
            {
                CallId = callId, Kind = CallSignalKind.Answer,
                ToPeerId = who.PeerId, GroupId = _callGroupId,
                FromName = _settings.Current.DisplayName,
                Candidates = link.Candidates.ToList(),
                Participants = _participants.ToList(),
            });
            if (!await _peers.SendSignalAsync(who.PeerId, answer).ConfigureAwait(true))
            {
                Drop(who, "Could not tell " + who.Name + " you picked up.");
                return;
            }

            await link.ConnectAsync(offer.Candidates, false, who.PeerId, cancel.Token).ConfigureAwait(true);
            if (StillOn(who, callId))
            {
                Connected(who);
            }
        }
        catch (OperationCanceledException)
        {
            if (StillOn(who, callId))
            {
                Drop(who, who.Name + " could not be connected in time.");
            }
        }
        catch (Exception ex)
        {
            if (StillOn(who, callId))
            {
                Drop(who, Describe(ex));
            }
        }
        finally
        {
            who.InFlight = false;
            who.Cancel = null;
        }
    }

    /// <summary>
    /// An empty _callId means no call at all. Each of the three checks stops work from a finished
    /// attempt touching the current call.
    /// </summary>
    private bool StillOn(CallParticipant who, string callId)
        => _callId.Length > 0 && _callId == callId && Others.Contains(who);

    /// <summary>One more link is up. The first one brings the call itself to talking.</summary>
    private void Connected(CallParticipant who)
    {
        var link = who.Link!;
        link.Received += frame => OnMediaFrame(who, frame);
        who.State = ParticipantState.Connected;
        // Only connected people with a link receive media.
        _sendTo = Others.Where(p => p.State == ParticipantState.Connected && p.Link is not null)
            .Select(p => p.Link!).ToArray();

        // Only the first connection starts the clock and the devices. Later joins leave both
        // running.
        if (State != CallState.Talking)
        {
            _started = DateTime.UtcNow;
            Missed = null;
            MissedGroupId = "";
            State = CallState.Talking;
            StartDevices();
        }

        // Names who joined once more than one person is connected.
        Status = Others.Count(p => p.State == ParticipantState.Connected) > 1
            ? who.Name + " joined."
            : link.Path == CandidateKind.Host ? "Connected over your local network." : "Connected.";
        Log.Info($"Call with {who.Name} connected ({link.Path.ToString().ToLowerInvariant()}).");
        Changed?.Invoke();
        // The roster lets the others find anyone they are not yet linked to.
        SendRoster();
    }

    // The camera, microphone and speaker open once a call is talking, and never in tests.
    private void StartDevices()
    {
        if (!UseDevices)
        {
            return;
        }

        // Set before the camera starts, so toggling CameraOff during the call reaches the camera.
        _devicesOn = true;
        _speaker.Start();
        _microphone.Packet += OnVoicePacket;
        _microphone.Start();
        if (!CameraOff)
        {
            _camera.Start(_settings.Current.CameraLink, 640, 480);
        }
    }

    private void SendRoster()
    {
        var on = Others.Where(p => p.State == ParticipantState.Connected).ToList();
        var ids = on.Select(p => p.PeerId).ToList();
        // Anyone this call listed who is no longer in Others, so the other ends can drop people
        // who never picked up.
        var gone = _participants.Where(id => id != _identity.PeerId && Others.All(p => p.PeerId != id)).ToList();
        foreach (var p in on)
        {
            _peers.SendSignalAsync(p.PeerId, Sign(new CallSignal
            {
                CallId = _callId, Kind = CallSignalKind.Roster, ToPeerId = p.PeerId,
                GroupId = _callGroupId, FromName = _settings.Current.DisplayName,
                Participants = ids, Gone = gone,
            }));
        }
    }

    // ------------------------------------------------------------------
    // Ending
    // ------------------------------------------------------------------

    /// <summary>Hang up on everyone, or send the callee away from a call that never reached them.</summary>
    public void HangUp(string why = "")
    {
        if (!Busy)
        {
            return;
        }

        foreach (var p in Others.ToList())
        {
            // Contacted people are told, everyone is told when an incoming ring is declined, and
            // the caller is always told.
            if (p.Contacted || State == CallState.Incoming || p.PeerId == _callerPeerId)
            {
                Tell(p, CallSignalKind.End, why);
            }
        }

        End(why.Length > 0 ? why : "Call ended.");
    }

    public void Decline(string why = "")
    {
        if (State != CallState.Incoming)
        {
            return;
        }

        HangUp(why.Length > 0 ? why : "Declined.");
    }

    private void Tell(CallParticipant who, CallSignalKind kind, string reason = "",
        List<string>? participants = null)
    {
        // After End clears the call ID there is no call to name, so nothing is sent.
        if (_callId.Length == 0)
        {
            return;
        }

        _peers.SendSignalAsync(who.PeerId, Sign(new CallSignal
        {
            CallId = _callId, Kind = kind, ToPeerId = who.PeerId,
            GroupId = _callGroupId, FromName = _settings.Current.DisplayName,
            Reason = reason, Participants = participants?.ToList() ?? new(),
        }));
    }

    /// <summary>Someone who is not coming back. The call keeps going while anyone is left.</summary>
    private void Drop(CallParticipant who, string why, bool tell = true)
    {
        if (!Others.Contains(who))
        {
            return;
        }

        // Someone never contacted has no offer from this end to take back.
        if (tell && who.Contacted)
        {
            Tell(who, CallSignalKind.End, "left");
        }

        who.Answered?.TrySetCanceled();
        who.Cancel?.Cancel();
        who.Link?.Dispose();
        who.Link = null;
        _speaker.Remove(who.PeerId);
        Others.Remove(who);
        _sendTo = Others.Where(p => p.State == ParticipantState.Connected && p.Link is not null)
            .Select(p => p.Link!).ToArray();

        if (why.Length > 0)
        {
            Status = why;
        }
        Log.Info(why.Length > 0 ? why : who.Name + " is not on the call.");

        // The call ends when the last other person leaves, and the reason becomes the final
        // status.
        if (Others.Count == 0)
        {
            End(why.Length > 0 ? why : "Everybody else has left.");
            return;
        }

        WithName = Names(Others);
        SendRoster();
    }

    private void End(string why)
    {
        // A knock is saved before End clears it, so it can be rung as a new call once this one is
        // gone.
        var pending = _knock;
        var pendingFrom = _knockFrom;
        var pendingSince = _knockSince;
        if (pending is not null)
        {
            ClearKnock();
        }

        // Cancelling stops every offer still in flight. Their StillOn checks fail once _callId is
        // cleared below.
        _cancel?.Cancel();
        _cancel?.Dispose();
        _cancel = null;
        _devicesOn = false;
        // Unsubscribing here keeps the handler from being attached twice when StartDevices runs
        // for the next call.
        _microphone.Packet -= OnVoicePacket;
        _microphone.Stop();
        _speaker.Stop();
        _camera.Stop();
        foreach (var p in Others)
        {
            p.Answered?.TrySetCanceled();
            p.Link?.Dispose();
            p.Link = null;
        }

        Others.Clear();
        Chat.Clear();
        _sendTo = Array.Empty<CallLink>();
        _pending = null;
        _callId = "";
        _callGroupId = "";
        _callerPeerId = "";
        _participants = new();
        MyPicture = null;
        _videoFrames = _audioFrames = 0;
        State = CallState.Ended;
        Status = why;
        Changed?.Invoke();

        // A knock can still be under way if there was no one left to give it to. Take it now, rather
        // than leaving it ringing until the watchdog times it out.
        if (pending is not null && !_disposing && DateTime.UtcNow - pendingSince < CallProtocol.RingTime)
        {
            Ring(pending, pendingFrom);
        }
    }

    // One place that ages everything out: a knock nobody answered, an incoming call nobody picked up
    // before its own signals do, and a call that has gone quiet.
    private void Watch()
    {
        // A knock nobody answers is turned away after the ring time.
        if (_knock is not null && DateTime.UtcNow - _knockSince > CallProtocol.RingTime)
        {
            DeclineKnock();
        }

        // Ten seconds beyond the ring time, so the caller's own End normally arrives first.
        if (State == CallState.Incoming
            && DateTime.UtcNow - _incomingSince > CallProtocol.RingTime + TimeSpan.FromSeconds(10))
        {
            End("Missed call from " + WithName + ".");
            return;
        }

        if (State is CallState.Ringing or CallState.Connecting or CallState.Talking)
        {
            foreach (var p in Others.ToList())
            {
                // Eight seconds of silence on a connected link counts as a drop. The 2-second
                // control frames keep live links from going silent.
                if (p.State == ParticipantState.Connected && p.Link is not null
                    && p.Link.Silence > TimeSpan.FromSeconds(8))
                {
                    Drop(p, p.Name + " dropped out of the call.");
                }
                else if (p.State != ParticipantState.Connected && !p.InFlight
                    && DateTime.UtcNow - p.Since > CallProtocol.RingTime + TimeSpan.FromSeconds(10))
                {
                    // Could not be made to connect in time, which is a miss, not a drop.
                    Drop(p, "", tell: false);
                }
            }
        }

        if (State == CallState.Talking)
        {
            // Sent every tick while talking, with an empty payload and frame ID 0.
            Send(MediaKind.Control, 0, Array.Empty<byte>());   // keeps the path open where it counts
        }

        if (State == CallState.Talking)
        {
            Raise(nameof(Elapsed));
        }
        Raise(nameof(KilobitsPerSecond));
    }

    // ------------------------------------------------------------------
    // Signals that arrive
    // ------------------------------------------------------------------

    private void OnSignal(CallSignal signal)
    {
        // The sender is worked out from the signing key, never from a name or ID the signal
        // states.
        var from = Identity.PeerIdFor(signal.FromKey);
        switch (signal.Kind)
        {
            case CallSignalKind.Offer:
                // An Offer on this call from someone already in it is the mesh forming between
                // participants, not a new call.
                if (IsFromThisCall(signal))
                {
                    if (State is CallState.Ringing or CallState.Connecting or CallState.Talking)
                    {
                        var participant = Others.FirstOrDefault(p => p.PeerId == from);
                        if (participant is null)
                        {
                            participant = new CallParticipant(from, NameOf(from, signal.FromName), ParticipantState.Connecting);
                            Others.Add(participant);
                            WithName = Names(Others);
                        }
                        if (participant.State != ParticipantState.Connected && !participant.InFlight)
                        {
                            _ = AnswerToAsync(participant, signal);
                        }
                    }
                    break;
                }
                if (Busy)
                {
                    // Someone in the same group, asking to be let in.
                    var approved = _groups.FindById(_callGroupId)?.IsApproved(from) == true;
                    // A knock needs a call in progress, no other knock pending, approval in this
                    // call's group, room to spare, and this machine named in the offer. Anything
                    // else is turned away.
                    if (InCall && _knock is null && approved && Room > 0
                        && signal.Participants.Contains(_identity.PeerId))
                    {
                        _knock = signal;
                        _knockFrom = from;
                        _knockSince = DateTime.UtcNow;
                        KnockName = NameOf(from, signal.FromName);
                        Raise(nameof(Knocking));
                        Status = KnockName + " is calling you.";
                        Log.Info(Status);
                        break;
                    }

                    TurnAway(signal, from);
                    break;
                }
                Ring(signal, from);
                break;

            case CallSignalKind.Answer:
                if (!IsFromThisCall(signal))
                {
                    break;
                }
                Others.FirstOrDefault(p => p.PeerId == from)?.Answered?.TrySetResult(signal);
                break;

            case CallSignalKind.End:
                if (_knock is not null && signal.CallId == _knock.CallId && from == _knockFrom)
                {
                    Status = KnockName + " stopped calling.";
                    ClearKnock();
                    break;
                }
                if (!Busy || !IsFromThisCall(signal))
                {
                    break;
                }

                // The other end is adding this machine to their call; its next ring is answered on its own.
                if (signal.Reason == "is adding you to their call")
                {
                    _joinFrom = from;
                    _joinUntil = DateTime.UtcNow + CallProtocol.JoiningWindow;
                    Missed = null; MissedGroupId = "";
                }

                // The caller ending before the ring is answered ends the whole incoming call.
                if (State == CallState.Incoming && from == _callerPeerId)
                {
                    End(signal.FromName.Length > 0 ? signal.FromName + " hung up." : "They hung up.");
                    break;
                }

                var gone = Others.FirstOrDefault(p => p.PeerId == from);
                if (gone is not null)
                {
                    Drop(gone, Farewell(gone, signal.Reason), tell: false);
                }
                break;

            case CallSignalKind.Roster:
                // Make sure everyone there is here, and bring in anyone the others already have.
                if (IsFromThisCall(signal))
                {
                    Knit(signal);
                }
                break;

            case CallSignalKind.Invite:
                if (IsFromThisCall(signal))
                {
                    Welcome(signal);
                }
                break;

            case CallSignalKind.Candidate:
                // Candidates ride inside the offer and the answer.
                break;
        }
    }

    private void Ring(CallSignal offer, string from)
    {
        // A repeated ID makes the distinct count smaller than the list, so such an offer is
        // rejected. The list must hold 2 to 6 people and name both this machine and the sender.
        var ids = offer.Participants.Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count < 2 || ids.Count != offer.Participants.Count || ids.Count > 6
            || !ids.Contains(_identity.PeerId) || !ids.Contains(from)
            || _groups.FindById(offer.GroupId)?.IsApproved(from) != true)
        {
            // A call that does not say who it is between does not get to say who that is, much less
            // pull anyone else into it. Nor does one from somebody the group it names has not let in.
            return;
        }

        _pending = offer;
        _callId = offer.CallId;
        _callGroupId = offer.GroupId;
        _callerPeerId = from;
        _participants = ids;
        _cancel = new CancellationTokenSource();
        _incomingSince = DateTime.UtcNow;
        Others.Add(new CallParticipant(from, NameOf(from, offer.FromName), ParticipantState.Ringing));

        foreach (var id in ids.Where(id => id != from && id != _identity.PeerId))
        {
            // Named so far as this end knows them.
            Others.Add(new CallParticipant(id, NameOf(id, "somebody"), ParticipantState.Ringing));
        }

        // Who is calling, first, and everyone else alongside.
        var caller = Others[0].Name;
        var others = Others.Skip(1).Select(p => p.Name).ToList();
        var lines = others.Count == 0 ? caller + " is calling." : caller + " is calling - with " + Join(others) + ".";
        State = CallState.Incoming;
        WithName = caller;
        Status = lines;
        Log.Info(Status);

        // The caller said they are adding this machine to their call, so their ring is picked up on its own.
        if (from == _joinFrom && DateTime.UtcNow < _joinUntil)
        {
            _joinFrom = "";
            _ = AnswerAsync();
            return;
        }

        // On the automatic path AnswerAsync raises Changed itself.
        Changed?.Invoke();
    }

    /// <summary>The peer that said it is adding this machine to its call.</summary>
    private string _joinFrom = "";

    private void Knit(CallSignal roster)
    {
        if (!InCall)
        {
            return;
        }

        foreach (var id in roster.Participants)
        {
            // A roster cannot bring in anyone this end's own participant list does not already
            // hold.
            if (id == _identity.PeerId || !_participants.Contains(id))
            {
                continue;
            }

            var who = Others.FirstOrDefault(p => p.PeerId == id);
            if (who is not null && who.State != ParticipantState.Connected && !who.InFlight)
            {
                // Someone the others already have and this end does not. The lower id offers and the
                // higher one waits for that offer, so the two ends do not both offer.
                who.State = ParticipantState.Connecting;
                // Ordinal comparison of the two IDs gives both ends the same answer, so exactly
                // one of them offers.
                if (string.CompareOrdinal(_identity.PeerId, id) < 0)
                {
                    // Not awaited: the roster handler returns while the connection is made.
                    OfferAsync(who, ringing: false);
                }
            }
        }

        foreach (var id in roster.Gone)
        {
            var who = Others.FirstOrDefault(p => p.PeerId == id);
            // Only people still ringing, with no attempt and no link, are removed. Anyone this end
            // is linked to stays.
            if (who is not null && who.State == ParticipantState.Ringing && !who.InFlight && who.Link is null)
            {
                Drop(who, "", tell: false);
            }
        }
    }

    private void Welcome(CallSignal invite)
    {
        if (State is not (CallState.Ringing or CallState.Incoming or CallState.Connecting or CallState.Talking))
        {
            return;
        }

        foreach (var id in invite.Participants.Distinct(StringComparer.Ordinal))
        {
            if (id == _identity.PeerId || Others.Any(p => p.PeerId == id))
            {
                continue;
            }
            // Stops once Others reaches five, so with this machine the call stays at six.
            if (Others.Count + 1 >= 6)
            {
                break;
            }
            if (!_participants.Contains(id))
            {
                _participants.Add(id);
            }
            Others.Add(new CallParticipant(id, NameOf(id, "somebody"), ParticipantState.Ringing));
        }
        // While the call is still ringing here, the title keeps naming the caller.
        WithName = State == CallState.Incoming ? WithName : Names(Others);
    }

    private CallSignal Sign(CallSignal signal)
    {
        signal.FromKey = _identity.PublicKeyText;
        signal.SentUtc = DateTimeOffset.UtcNow;
        // The signature is computed last, after FromKey and SentUtc are set on the signal.
        signal.Signature = Convert.ToBase64String(_identity.Sign(signal.SignedBytes()));
        return signal;
    }

    /// <summary>True when the signal belongs to this call and comes from one of the people it is between.</summary>
    internal bool IsFromThisCall(CallSignal signal)
        => _callId.Length > 0
           && string.Equals(signal.CallId, _callId, StringComparison.Ordinal)
           && _participants.Contains(Identity.PeerIdFor(signal.FromKey),
                                     StringComparer.OrdinalIgnoreCase);

    private CallParticipant? Find(string peerId) => Others.FirstOrDefault(p => p.PeerId == peerId);

    private string NameOf(string peerId, string fallback)
    {
        var name = _groups.FindById(_callGroupId)?.Find(peerId)?.DisplayName
           ?? _groups.Groups.Select(g => g.Find(peerId)?.DisplayName).FirstOrDefault(n => !string.IsNullOrEmpty(n));
        return string.IsNullOrEmpty(name) ? fallback : name;
    }

    private static string Names(IEnumerable<CallParticipant> people) => Join(people.Select(p => p.Name).ToList());

    /// <summary>
    /// e.g. ["Ann", "Bo", "Cy"] gives "Ann, Bo and Cy". An empty list gives "".
    /// </summary>
    private static string Join(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    /// <summary>
    /// An empty or "left" reason from someone still ringing reads as not picking up. Any other
    /// reason is shown after the name.
    /// </summary>
    private static string Farewell(CallParticipant who, string reason) => reason switch
    {
        "" or "left" when who.State == ParticipantState.Ringing => who.Name + " did not pick up.",
        "" or "left" => who.Name + " left the call.",
        "Declined." => who.Name + " declined.",
        _ => who.Name + " " + reason + ".",
    };

    // ------------------------------------------------------------------
    // Picture and voice
    // ------------------------------------------------------------------

    private void OnCameraFrame(CameraFrame frame)
    {
        if (State != CallState.Talking || CameraOff)
        {
            return;
        }

        var payload = _encoder.Encode(frame);
        if (payload is null)
        {
            return;
        }

        // Audio and video keep separate frame counters, each incremented per frame sent.
        Send(MediaKind.Video, _videoFrames++, payload);

        // Your own picture, decoded off the same copy the others got, so what is here is what they
        // see rather than what the camera handed over.
        var mine = VideoEncoder.Decode(payload);
        if (mine is not null)
        {
            _dispatcher.BeginInvoke(() => MyPicture = mine);
        }
    }

    private void OnVoicePacket(byte[] packet)
    {
        if (State != CallState.Talking)
        {
            return;
        }

        Send(MediaKind.Audio, _audioFrames++, packet);
    }

    // One payload over every connected link.
    private void Send(MediaKind kind, uint frameId, byte[] payload)
    {
        // Milliseconds since the call started, cast to uint.
        var clock = (uint)(DateTime.UtcNow - _started).TotalMilliseconds;
        foreach (var link in _sendTo)
        {
            link.SendAsync(kind, frameId, clock, payload, CancellationToken.None);
        }
    }

    /// <summary>One payload to every link, for the tests. Not something the window calls.</summary>
    internal void SendForTest(MediaKind kind, byte[] payload)
        => Send(kind, kind == MediaKind.Audio ? _audioFrames++ : _videoFrames++, payload);

    // ------------------------------------------------------------------
    // Text, alongside it, through the call itself
    // ------------------------------------------------------------------

    /// <summary>Sends one line of chat to whoever is on the call.</summary>
    public void SendChat(string text)
    {
        if (State != CallState.Talking)
        {
            return;
        }

        // Trimmed before the length check, so surrounding spaces do not use up the 240 characters.
        text = text.Trim();
        if (text.Length == 0)
        {
            return;
        }
        if (text.Length > MaxChatLength)
        {
            text = text[..MaxChatLength];
        }

        Chat.Add(new CallChatMessage { Name = "You", Text = text, Mine = true });
        // Chat frames all carry frame ID 0 and go out as UTF-8.
        Send(MediaKind.Text, 0, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Which call these frames belong to. Not shown, but it keeps two of them apart.</summary>
    internal string CallId => _callId;

    /// <summary>How many media frames have come in from one person. Tests use this.</summary>
    internal int FramesFrom(string peerId) => Find(peerId)?.FramesIn ?? 0;

    private void OnMediaFrame(CallParticipant who, MediaFrame frame)
    {
        switch (frame.Kind)
        {
            case MediaKind.Audio:
                who.CountFrame();
                if (UseDevices)
                {
                    // Each person's audio is passed to the speaker under their own peer ID.
                    _speaker.Play(who.PeerId, frame.Payload);     // one stream per person
                }
                break;

            case MediaKind.Video:
                who.CountFrame();
                // A frame that does not decode is not shown, but it is still counted. Only with the
                // devices on: a test counting frames is asking about the link, not the picture.
                if (UseDevices && VideoEncoder.Decode(frame.Payload) is { } yours)
                {
                    _dispatcher.BeginInvoke(() => who.Picture = yours);
                }
                break;

            case MediaKind.Text:
                var line = Encoding.UTF8.GetString(frame.Payload);
                // Added through the dispatcher because the window is bound to Chat.
                _dispatcher.BeginInvoke(() => Chat.Add(new CallChatMessage { Name = who.Name, Text = line, Mine = false }));
                break;

            default:
                break;
        }
    }

    private static string Describe(Exception ex) => ex switch
    {
        OperationCanceledException => "The call timed out.",
        IOException io => io.Message,
        _ => "The call failed: " + ex.Message,
    };

    // ------------------------------------------------------------------

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(name!);
        return true;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // Set before End, so a pending knock is not rung while the service is shutting down.
        _disposing = true;
        _watchdog.Stop();
        _peers.SignalReceived -= OnSignal;
        // The empty reason leaves a blank status line.
        End("");
        _camera.Dispose();
        _microphone.Dispose();
        _speaker.Dispose();
    }
}
