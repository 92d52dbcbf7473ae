using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// Messages you record and send when the other person is not there.
///
/// <para>Nothing in this file involves the other side being online, and that is the whole point - a call
/// needs both people present, and a message should not.</para>
///
/// <para>There is no server. A recording is sealed to the recipient and signed by the writer. It is handed
/// to the recipient if they are nearby, and otherwise to other members nearby who may meet them. Those
/// carriers cannot read it, because it is sealed to someone else.</para>
///
/// <para>Only an approved member of the group is ever asked to carry a message for someone.</para>
///
/// <para>Everything is held on disk, so a message survives being closed, and what you have been carrying
/// for other people survives too - a phone that lost its cache would be useless as a courier.</para>
/// </summary>
public sealed class Postbox : IDisposable
{
    public const double MaxSeconds = 60;

    /// <summary>
    /// A message nobody has collected in this long is given up on, so a phone that never turns up does
    /// not carry another person's words for ever.
    /// </summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(14);

    /// <summary>
    /// Fourteen tried sends, after which the message is deleted whether it was yours or carried.
    /// </summary>
    private const int MaxAttempts = 14;

    private readonly SettingsStore _settings;
    private readonly PeerService _peers;
    private readonly Identity _identity;
    private readonly SealingKeyStore _sealing;
    private readonly GroupRegistry _groups;
    private readonly AppPaths _paths;
    private readonly IMainThread _main;
    private readonly IMediaDevices _devices;

    private IMicrophone? _microphone;
    private IVoicePlayer? _player;

    // Captured packets, capped at the longest message, so a forgotten recording cannot grow for ever.
    private readonly List<byte[]> _recording = [];
    private readonly object _gate = new();

    /// <summary>Messages addressed to you.</summary>
    public ObservableCollection<Message> Received { get; } = [];

    /// <summary>Messages you wrote and are still trying to deliver.</summary>
    public ObservableCollection<Message> Outgoing { get; } = [];

    /// <summary>
    /// Messages for other people that you are looking after until you see them. These are not yours to
    /// read and you cannot play them - they are sealed to someone else.
    /// </summary>
    public ObservableCollection<Message> Carrying { get; } = [];

    public Postbox(SettingsStore settings, PeerService peers, Identity identity, SealingKeyStore sealing,
                   GroupRegistry groups, AppPaths paths, IMainThread main, IMediaDevices devices)
    {
        _settings = settings;
        _peers = peers;
        _identity = identity;
        _sealing = sealing;
        _groups = groups;
        _paths = paths;
        _main = main;
        _devices = devices;

        // Hearing about someone is exactly when there may be something to hand them.
        _peers.Peers.CollectionChanged += (_, _) => _ = FlushAsync();
    }

    public event Action? Changed;

    public event Action<Message>? TextArrived;

    /// <summary>
    /// Only voice messages are counted, even though text messages are also stored as unheard.
    /// </summary>
    public int Unheard => Received.Count(m => m.Kind == MessageKind.Voice && !m.Heard);

    // ------------------------------------------------------------------
    // Recording
    // ------------------------------------------------------------------

    public bool IsRecording { get; private set; }

    public double RecordedSeconds
    {
        // Each packet counts as 20 ms, so 50 packets make one second.
        get { lock (_gate) { return _recording.Count * 0.02; } }
    }

    public bool IsPlaying => _player?.Playing ?? false;

    /// <summary>True if the microphone could be opened.</summary>
    public bool StartRecording()
    {
        // Already recording counts as success, and the current recording is not restarted.
        if (IsRecording) return true;

        // Cleared before the new microphone exists, so no packet from an earlier recording can end
        // up in this one.
        lock (_gate) _recording.Clear();
        _microphone = _devices.CreateMicrophone();
        _microphone.Packet += OnPacket;
        _microphone.Start();

        // A microphone that did not start is released, and IsRecording stays false.
        if (!_microphone.Running)
        {
            _microphone.Packet -= OnPacket;
            _microphone.Dispose();
            _microphone = null;
            return false;
        }

        IsRecording = true;
        Changed?.Invoke();
        return true;
    }

    private void OnPacket(byte[] packet)
    {
        // The limit works out as 960000 / 320 = 3000 packets. At 20 ms each that is 60 seconds,
        // the same as MaxSeconds.
        lock (_gate)
        {
            // Stop capturing at the limit rather than stopping the microphone from this side.
            if (_recording.Count * 320 >= 960000d)
                return;

            _recording.Add(packet);
        }
    }

    /// <returns>The message left for that person, or null if there was nothing usable or it could not
    /// be sealed to them.</returns>
    public Message? StopRecording(PeerInfo to, string groupId) =>
        StopRecording([to], groupId).FirstOrDefault();

    /// <summary>
    /// The same words sealed separately for each person, because each has their own key. Sealing once
    /// for everyone would mean whoever carried it read it.
    /// </summary>
    public IReadOnlyList<Message> StopRecording(IReadOnlyList<PeerInfo> to, string groupId)
    {
        if (!IsRecording) return [];

        // IsRecording is only true while _microphone is set, so it is not null here.
        _microphone!.Packet -= OnPacket;
        _microphone.Stop();
        _microphone.Dispose();
        _microphone = null;
        IsRecording = false;

        List<byte[]> packets;
        // Copied under the gate, because a packet already in flight on the microphone's side may
        // still be added.
        lock (_gate) packets = _recording.ToList();

        if (packets.Count < 50) // about a second - an accidental tap is not a message
        {
            Changed?.Invoke();
            return [];
        }

        byte[] audio = Pack(packets);
        double seconds = packets.Count * 0.02;
        var sent = new List<Message>();

        foreach (PeerInfo peer in to)
        {
            string key = _groups.SealingKeyFor(groupId, peer.PeerId);
            if (key.Length == 0)
            {
                Log.Warn($"{peer.Name} has not published a key to seal to, so nothing can be left for them.");
                continue;
            }

            // A recipient whose key will not seal is skipped. The others still get their copy.
            byte[]? sealed_ = SealedBox.Seal(key, audio);
            if (sealed_ is null) continue;

            var message = new Message
            {
                Kind = MessageKind.Voice,
                GroupId = groupId,
                FromPeerId = _identity.PeerId,
                FromName = _settings.Current.DisplayName,
                ToPeerId = peer.PeerId,
                ToName = peer.Name,
                Seconds = seconds,
                Direction = MessageDirection.Outgoing
            };
            Sign(message, sealed_);
            WritePayload(message, sealed_);
            Outgoing.Insert(0, message);
            sent.Add(message);
        }

        // Changed is raised even when nothing was sent, so listeners see that recording has
        // stopped.
        if (sent.Count > 0) Save();
        Changed?.Invoke();
        return sent;
    }

    public void CancelRecording()
    {
        if (!IsRecording) return;

        _microphone!.Packet -= OnPacket;
        _microphone.Stop();
        _microphone.Dispose();
        _microphone = null;
        IsRecording = false;
        lock (_gate) _recording.Clear();
        Changed?.Invoke();
    }

    /// <summary>Write a message to a group member. It arrives when they next turn up.</summary>
    /// <param name="toPeerId">Only that person, or everyone in the group if empty.</param>
    /// <returns>How many people it was left with. Zero means the caller should say so - not that it vanished.</returns>
    public int Say(string text, string groupId, string toPeerId = "")
    {
        text = text.Trim();
        if (text.Length == 0) return 0;
        // Trimmed first, then cut to the limit, so the limit counts only real text.
        if (text.Length > Message.MaxTextLength) text = text[..Message.MaxTextLength];

        GroupProfile? group = _groups.FindById(groupId);
        if (group is null) return 0;

        // A toPeerId that is not an approved member of the group leaves no recipients, and the
        // method returns 0.
        List<GroupMember> recipients = group.Members
            .Where(m => m.IsApproved && m.PeerId != _identity.PeerId)
            .Where(m => toPeerId.Length == 0 || m.PeerId == toPeerId)
            .ToList();
        if (recipients.Count == 0) return 0;

        // Encoded once and sealed separately for each recipient.
        byte[] words = System.Text.Encoding.UTF8.GetBytes(text);
        int delivered = 0;

        foreach (GroupMember recipient in recipients)
        {
            // No key, nothing to seal to. Better to say so than to send words nobody can read later.
            if (recipient.SealingKey.Length == 0)
            {
                Log.Warn($"{recipient.DisplayName} has not published a key yet, so nothing could be sent to them.");
                continue;
            }

            byte[]? sealed_ = SealedBox.Seal(recipient.SealingKey, words);
            if (sealed_ is null) continue;

            var message = new Message
            {
                Kind = MessageKind.Text,
                GroupId = groupId,
                FromPeerId = _identity.PeerId,
                FromName = _settings.Current.DisplayName,
                ToPeerId = recipient.PeerId,
                ToName = recipient.DisplayName,
                Text = text,
                Direction = MessageDirection.Outgoing
            };
            Sign(message, sealed_);
            WritePayload(message, sealed_);
            Outgoing.Insert(0, message);
            delivered++;
        }

        // Not one of them had a key, so the words exist nowhere now. Say so rather than claiming to have
        // sent something that went nowhere.
        if (delivered == 0) return 0;

        Save();
        Changed?.Invoke();
        // Not awaited. Anyone in range gets the message now, and the rest wait for a later flush.
        _ = FlushAsync();

        return delivered;
    }

    // ------------------------------------------------------------------
    // Delivery
    // ------------------------------------------------------------------

    /// <summary>Hand a message to whoever it is addressed to, if they are in range now.</summary>
    /// <returns>False if they are not, or if it could not be handed over.</returns>
    public async Task<bool> DeliverAsync(Message message)
    {
        PeerInfo? peer = _peers.Peers.FirstOrDefault(p => p.PeerId == message.ToPeerId);
        if (peer is null) return false;

        byte[] payload;
        try { payload = await File.ReadAllBytesAsync(_paths.PayloadFor(message.Id)).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not read the message for {message.ToName}: {ex.Message}");
            return false;
        }

        // The payload is sent exactly as stored, so outgoing and carried messages go out sealed.
        Message copy = WireCopy(message, payload);
        bool ok = await _peers.SendMessageAsync(peer, copy).ConfigureAwait(false);

        await _main.InvokeAsync(() =>
        {
            // Counted on every send that was actually tried, whether it succeeded or not. A
            // recipient out of range, or a payload that could not be read, returns earlier and
            // costs no attempt.
            message.Attempts++;

            if (ok)
            {
                bool wroteIt = message.Direction == MessageDirection.Outgoing;
                Outgoing.Remove(message);
                Carrying.Remove(message);
                // Once the recipient has it, your copy is deleted, whether you wrote it or were
                // only carrying it.
                Delete(message);
                Log.Info(wroteIt ? $"Your message reached {message.ToName}." : $"Handed on the message for {message.ToName}.");
            }
            else if (message.Attempts >= MaxAttempts)
            {
                Outgoing.Remove(message);
                Carrying.Remove(message);
                Delete(message);
                Log.Warn($"Gave up on the message for {message.ToName}.");
            }

            // Saved even after a plain failure, so the attempt count survives a restart.
            Save();
            Changed?.Invoke();
        });

        return ok;
    }

    /// <summary>
    /// Try everything we hold, and spread anything we wrote onwards while we are at it.
    ///
    /// <para>Run when the peers change, and after a message is written or taken in.</para>
    /// </summary>
    public async Task FlushAsync()
    {
        // Expired first, so nothing stale is handed to anyone.
        Expire();

        // Deliver first, so a message does not sit being carried for somebody already standing there.
        // Back on the main thread after each, where the lists are changed.
        foreach (Message message in Outgoing.Concat(Carrying).ToList())
            if (_peers.Peers.Any(p => p.PeerId == message.ToPeerId))
                await DeliverAsync(message).ConfigureAwait(true);

        // Then pass on anything else, to people who might meet someone we cannot.
        foreach (Message message in Outgoing.ToList())
            await SpreadAsync(message).ConfigureAwait(true);
    }

    /// <summary>
    /// Give a message to nearby approved members who do not have it yet, that they may meet its recipient
    /// when we do not. The sealing does the protecting; the carriers cannot read what they carry.
    /// </summary>
    private async Task SpreadAsync(Message message)
    {
        // The recipient is left out here because FlushAsync has already tried delivering to them
        // directly.
        List<PeerInfo> candidates = _peers.Peers
            .Where(p => p.PeerId != message.ToPeerId && p.PeerId != _identity.PeerId)
            .Where(p => !message.HandedTo.Contains(p.PeerId))
            .Where(p => _groups.IsApprovedPeer(message.GroupId, p.PeerId))
            .ToList();

        foreach (PeerInfo carrier in candidates)
        {
            // Read again for each carrier. If the file cannot be read, the remaining carriers are
            // skipped until the next flush.
            byte[]? payload = ReadPayload(message);
            if (payload is null) return;

            bool sent = await _peers.SendMessageAsync(carrier, WireCopy(message, payload)).ConfigureAwait(false);

            // Only a carrier that took the message is recorded. One that failed is offered it
            // again on a later flush.
            if (sent) await _main.InvokeAsync(() => { message.HandedTo.Add(carrier.PeerId); Save(); });

            if (sent) Log.Info($"{carrier.Name} is carrying your message for {message.ToName}.");
        }
    }

    private void Expire()
    {
        // Received messages never expire. Age runs from RecordedUtc, which WireCopy carries
        // across, so a carrier gives up 14 days after recording, not 14 days after taking the
        // message in.
        List<Message> stale = Outgoing.Concat(Carrying)
            .Where(m => DateTimeOffset.UtcNow - m.RecordedUtc > KeepFor)
            .ToList();
        if (stale.Count == 0) return;

        foreach (Message message in stale)
        {
            Outgoing.Remove(message);
            Carrying.Remove(message);
            Delete(message);
        }
        Save();
        Changed?.Invoke();
    }

    /// <summary>Stored payload, or null if it could not be read.</summary>
    private byte[]? ReadPayload(Message message)
    {
        try { return File.ReadAllBytes(_paths.PayloadFor(message.Id)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not read a message: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Text is not copied, so the words of a text message never travel in the clear. The recipient
    /// gets them back by opening the payload. Direction is not copied either; Accept sets it on
    /// arrival.
    /// </summary>
    private static Message WireCopy(Message message, byte[] audio) => new()
    {
        Id = message.Id,
        Kind = message.Kind,
        GroupId = message.GroupId,
        FromPeerId = message.FromPeerId,
        FromName = message.FromName,
        Signature = message.Signature,
        ToPeerId = message.ToPeerId,
        ToName = message.ToName,
        RecordedUtc = message.RecordedUtc,
        Seconds = message.Seconds,
        Payload = audio
        // HandedTo and Attempts stay at home - the phone you hand it to keeps its own.
    };

    /// <summary>Sign the sealed form, so a message cannot be taken sealed for one person and re-sealed for another.</summary>
    private void Sign(Message message, byte[] sealedPayload)
    {
        // The signed part includes the sealed bytes. Accept checks it against the payload as it
        // arrived, so a carrier's copy verifies exactly as the writer's did.
        message.Signature = Convert.ToBase64String(_identity.Sign(message.SignedPart(sealedPayload)));
    }

    /// <summary>
    /// Who really wrote this - identity and signature both checked. Null means do not accept it.
    /// </summary>
    /// <remarks>
    /// The key comes from the group as we know it, not from the message.
    ///
    /// <para>Anyone may write who they are, and may hand a message over. Neither grants authorship.</para>
    /// </remarks>
    private GroupMember? Author(Message message, byte[] sealedPayload)
    {
        GroupProfile? group = _groups.FindById(message.GroupId);
        GroupMember? member = group?.Find(message.FromPeerId);

        if (member is null || !member.IsApproved || member.PublicKey.Length == 0) return null;

        // The identity must derive from who it claims to be.
        if (!string.Equals(Identity.PeerIdFor(member.PublicKey), message.FromPeerId, StringComparison.Ordinal))
            return null;

        return Identity.Verify(member.PublicKey, message.SignedPart(sealedPayload), message.Signature) ? member : null;
    }

    /// <summary>
    /// Take a message that arrived by any route. Addressed to you it is kept, opened and marked for you.
    /// Addressed to someone else it is kept to carry, but only if that someone is an approved member of
    /// the group.
    /// </summary>
    public bool Accept(Message message, string fromPeerId, string fromName)
    {
        if (message.Payload is not { Length: > 0 }) return false;

        // The id names a file on this phone, so it has to be well formed.
        if (!Message.IsWellFormedId(message.Id) || message.ToPeerId.Length == 0) return false;

        // The writer has to be an approved member of the group whose own key signed the sealed copy.
        GroupMember? author = Author(message, message.Payload);
        if (author is null)
        {
            Log.Warn($"A message handed over by {fromName} was not signed by who it says wrote it, and was refused.");
            return false;
        }

        // Checked after the signature, so an unsigned message is always logged as refused rather
        // than silently dropped as old.
        if (DateTimeOffset.UtcNow - message.RecordedUtc > KeepFor) return false;

        bool forMe = string.Equals(message.ToPeerId, _identity.PeerId, StringComparison.Ordinal);

        // Already having it counts as success, so the phone handing it over stops offering it.
        // This runs before the approval check, so a message already held is never refused.
        if (Received.Any(m => m.Id == message.Id) || Carrying.Any(m => m.Id == message.Id)) return true;

        // A message for someone else is kept only if its recipient is an approved member, so this
        // phone does not carry for strangers.
        if (!forMe && !_groups.IsApprovedPeer(message.GroupId, message.ToPeerId)) return false;

        message.Direction = forMe ? MessageDirection.Received : MessageDirection.Carried;

        if (forMe)
        {
            // Opened here and nowhere else - once opened, the text is in the clear on this phone.
            byte[]? plain = SealedBox.Open(_sealing.Key, message.Payload);
            if (plain is null)
            {
                Log.Warn($"A message from {author.DisplayName} would not open - it was sealed to another key.");
                return false;
            }

            // The name comes from the group as we know it, in preference to whatever name the
            // message gives for its writer.
            message.FromName = author.DisplayName.Length > 0 ? author.DisplayName : message.FromName;
            message.Heard = false;
            if (message.Kind == MessageKind.Text) message.Text = System.Text.Encoding.UTF8.GetString(plain);

            // Your own copy is stored opened, so Play can read the packed audio directly and Load
            // can read the text back. A copy you carry stays sealed, so it can be handed on and
            // its signature checked again at the other end.
            WritePayload(message, plain);
        }
        else
        {
            WritePayload(message, message.Payload);
        }
        // Cleared once the bytes are on disk, so Save does not write them into the index as well
        // and the list does not hold every payload in memory.
        message.Payload = null;

        if (forMe)
        {
            Received.Insert(0, message);
            Log.Info(message.Kind == MessageKind.Voice
                ? $"{message.FromName} left you a {message.Length} message."
                : $"{message.FromName}: {message.Text}");
        }
        else
        {
            Carrying.Insert(0, message);
            Log.Info($"Carrying a message for {message.ToName} until they turn up.");
        }

        Save();
        Changed?.Invoke();

        // Raised only after the message is listed and saved.
        if (forMe && message.Kind == MessageKind.Text) TextArrived?.Invoke(message);

        // A newly carried message may be deliverable at once if its recipient is already in range.
        _ = FlushAsync();
        return true;
    }

    public void MarkHeard(Message message)
    {
        if (message.Heard) return;
        message.Heard = true;
        Save();
        Changed?.Invoke();
    }

    public void Remove(Message message)
    {
        Received.Remove(message);
        Outgoing.Remove(message);
        Carrying.Remove(message);
        Delete(message);
        Save();
        Changed?.Invoke();
    }

    public bool Play(Message message)
    {
        // Only received messages are stored opened. Outgoing and carried files are sealed and
        // would not decode.
        if (message.Direction != MessageDirection.Received) return false;

        StopPlaying();

        byte[] audio;
        try { audio = File.ReadAllBytes(_paths.PayloadFor(message.Id)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not open that message: {ex.Message}");
            return false;
        }

        var pcm = new List<short>();
        foreach (byte[] packet in Unpack(audio)) pcm.AddRange(VoiceCodec.Decode(packet));

        _player = _devices.CreatePlayer([.. pcm], _settings.Current.CallVolume);
        // Changed is posted to the main thread, where listeners expect it.
        _player.Finished += () => _main.Post(() => Changed?.Invoke());
        if (!_player.Start())
        {
            _player.Dispose();
            _player = null;
            return false;
        }

        // Marked heard only once playback has actually started.
        MarkHeard(message);
        Changed?.Invoke();
        return true;
    }

    public void StopPlaying()
    {
        _player?.Dispose();
        _player = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// A recording is kept as its own packets, each behind its two-byte length, rather than rejoined into
    /// one stream.
    /// </summary>
    internal static byte[] Pack(List<byte[]> packets)
    {
        var blob = new byte[packets.Sum(p => p.Length + 2)];
        int at = 0;
        foreach (byte[] packet in packets)
        {
            // The length is stored low byte first, so a 160-byte packet begins A0 00. A packet
            // over 65535 bytes would lose its high bits.
            blob[at++] = (byte)(packet.Length & 0xFF);
            blob[at++] = (byte)((packet.Length >> 8) & 0xFF);
            Buffer.BlockCopy(packet, 0, blob, at, packet.Length);
            at += packet.Length;
        }
        return blob;
    }

    internal static IEnumerable<byte[]> Unpack(byte[] blob)
    {
        int at = 0;
        while (at + 2 <= blob.Length)
        {
            int length = blob[at] | (blob[at + 1] << 8);
            at += 2;
            // A zero length or a cut-off packet ends the read quietly. Everything up to that point
            // is still played.
            if (length <= 0 || at + length > blob.Length) yield break;

            var packet = new byte[length];
            Buffer.BlockCopy(blob, at, packet, 0, length);
            at += length;
            yield return packet;
        }
    }

    // ------------------------------------------------------------------
    // Persistence
    // ------------------------------------------------------------------

    private void WritePayload(Message message, byte[] audio)
    {
        try
        {
            _paths.EnsureMessagesFolder();
            File.WriteAllBytes(_paths.PayloadFor(message.Id), audio);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not save that message: {ex.Message}");
        }
    }

    private void Delete(Message message)
    {
        // A failure leaves the file in place and is not reported.
        try { if (File.Exists(_paths.PayloadFor(message.Id))) File.Delete(_paths.PayloadFor(message.Id)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// True when the message has a stored payload behind it.
    ///
    /// <para>The Id is checked as well, because the payload's filename is built from it.</para>
    /// </summary>
    private bool Stored(Message message)
    {
        return Message.IsWellFormedId(message.Id) && File.Exists(_paths.PayloadFor(message.Id));
    }

    public void Load()
    {
        try
        {
            if (!File.Exists(_paths.MessagesFile)) return;

            PostboxIndex? index = JsonSerializer.Deserialize<PostboxIndex>(
                File.ReadAllText(_paths.MessagesFile), AppPaths.Json);
            if (index is null) return;

            // Entries whose payload file is gone are dropped, and the Id is checked before it is
            // used to build a path.
            foreach (Message message in index.Received.Where(Stored))
            {
                // Direction is taken from the list the entry was saved in, not from the file.
                message.Direction = MessageDirection.Received;
                if (message.Kind == MessageKind.Text)
                {
                    // Text is restored from the opened payload file stored for it.
                    byte[]? words = ReadPayload(message);
                    if (words is not null) message.Text = System.Text.Encoding.UTF8.GetString(words);
                }
                Received.Add(message);
            }
            foreach (Message message in index.Outgoing.Where(Stored))
            {
                message.Direction = MessageDirection.Outgoing;
                Outgoing.Add(message);
            }
            foreach (Message message in index.Carried.Where(Stored))
            {
                message.Direction = MessageDirection.Carried;
                Carrying.Add(message);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Log.Warn($"Could not read the messages: {ex.Message}");
        }
    }

    private void Save()
    {
        try
        {
            // Payload bytes live in their own files, one per message, so they are not rewritten with
            // the index every time it changes.
            _paths.WriteAtomic(_paths.MessagesFile, JsonSerializer.Serialize(new PostboxIndex
            {
                Received = Received.ToList(),
                Outgoing = Outgoing.ToList(),
                Carried = Carrying.ToList()
            }, AppPaths.Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not save the messages: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // Cancelling discards an unfinished recording rather than sending it.
        CancelRecording();
        StopPlaying();
    }
}
