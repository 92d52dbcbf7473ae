using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

public sealed class PeerService : IDisposable
{
    /// <summary>
    /// Updates that start on network tasks reach this collection through _main.
    /// </summary>
    public ObservableCollection<PeerInfo> Peers { get; } = [];

    private string _status = "not started";
    public string Status
    {
        get => _status;
        private set
        {
            // Changed fires only on a real change of status.
            if (_status == value) return;
            _status = value;
            Changed?.Invoke();
        }
    }

    public bool Listening { get; private set; }

    /// <summary>
    /// _provingNow holds peers with a proof under way; _proving holds when each was last tried.
    /// Both are guarded by the lock on _proving.
    /// </summary>
    private readonly HashSet<string> _provingNow = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _proving = new(StringComparer.Ordinal);

    private static readonly TimeSpan BeaconEvery = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan PeerTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HandshakeDeadline = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RequestDeadline = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ProveEvery = TimeSpan.FromSeconds(3);
    private const int MaxConnections = 64;
    private const int MaxConnectionsPerAddress = 8;
    /// <summary>
    /// Guarded by the lock on _serving. _servingTotal is the sum of all the counts in it.
    /// </summary>
    private readonly Dictionary<string, int> _serving = new(StringComparer.Ordinal);
    private int _servingTotal;
    private readonly JoinThrottle _throttle = new();
    private readonly ReplayGuard _replays = new();
    /// <summary>
    /// Decides between Stop and OpenTheDoorAsync which one owns a freshly opened mapping.
    /// </summary>
    private readonly object _mappingGate = new();

    private readonly SettingsStore _settings;
    private readonly GroupRegistry _groups;
    private readonly Identity _identity;
    private readonly IMainThread _main;

    private CancellationTokenSource? _stopping;
    private TcpListener? _listener;
    private UdpClient? _beacon;
    private PortMapping? _mapping;
    private RendezvousClient? _rendezvous;
    /// <summary>
    /// Groups where this identity is approved, as last seen. GreetOnceLetIn compares against it.
    /// </summary>
    private readonly HashSet<string> _approvedIn;

    public PeerService(SettingsStore settings, GroupRegistry groups, Identity identity, IMainThread main)
    {
        _settings = settings;
        _groups = groups;
        _identity = identity;
        _main = main;
        _approvedIn = new HashSet<string>(ApprovedGroupIds(), StringComparer.Ordinal);
        _groups.Changed += GreetOnceLetIn;
    }

    private IEnumerable<string> ApprovedGroupIds() =>
        _groups.Groups.Where(g => g.IsApproved(_identity.PeerId)).Select(g => g.GroupId);

    /// <summary>
    /// Whoever lets you in has to find out you are in. A group file that
    /// changes hands is not enough for the others - they would go on refusing
    /// to hear you, because they have no way of knowing.
    /// </summary>
    private void GreetOnceLetIn()
    {
        foreach (var groupId in ApprovedGroupIds().ToList())
        {
            // HashSet.Add returns false when the id was already there, which is how one approval
            // is greeted only once.
            if (!_approvedIn.Add(groupId)) continue;   // already knew
            var group = _groups.FindById(groupId);
            if (group is not null) AnnounceToGroup(group);
        }
        _approvedIn.IntersectWith(ApprovedGroupIds());
    }

    // ------------------------------------------------------------------ events
    public event Action<CallSignal>? SignalReceived;

    /// <summary>
    /// A message for my mailbox, with the peer id and the name of whoever
    /// brought it. The bool says whether it was kept.
    /// </summary>
    public Func<Message, string, string, bool>? MessageArrived;
    public event Action? Changed;

    // ------------------------------------------------------------------ lifecycle

    private bool _discover = true;

    public void Start(bool discover = true)
    {
        // Stop first, so a second Start releases the sockets, the relay and the router forward of
        // the first.
        Stop();
        _discover = discover;
        _stopping = new CancellationTokenSource();
        var token = _stopping.Token;

        try
        {
            _listener = new TcpListener(IPAddress.Any, _settings.Current.CallPort);
            _listener.Start();
            Listening = true;
            _ = AcceptLoopAsync(_listener, token);
        }
        catch (SocketException ex)
        {
            Listening = false;
            // 10013 here is Windows refusing a port that its own services have
            // reserved. That is not bad news: this computer can still phone out,
            // which is all an ordinary person on a home network needs.
            Log.Warn($"Nothing can reach this machine: port {_settings.Current.CallPort} would not open ({ex.Message}).");
        }

        if (discover)
        {
            try
            {
                var beacon = _beacon = new UdpClient();
                // ReuseAddress lets other programs on this machine bind the discovery port as
                // well.
                beacon.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                beacon.Client.Bind(new IPEndPoint(IPAddress.Any, AppSettings.DiscoveryPort));
                beacon.EnableBroadcast = true;
                _ = BeaconLoopAsync(beacon, token);
                _ = ListenForBeaconsAsync(beacon, token);
            }
            catch (SocketException ex)
            {
                Log.Warn($"Nobody on this network will be found automatically: {ex.Message}");
            }
        }

        var relayAddress = _settings.Current.RendezvousUrl;
        if (!string.IsNullOrWhiteSpace(relayAddress))
        {
            var rendezvous = new RendezvousClient(relayAddress, _identity, () =>
                _groups.Groups.Select(g => g.GroupId).ToList());
            rendezvous.SignalReceived += signal =>
                _main.Post(() => AcceptRelayedSignal(signal));
            rendezvous.Start(token);
            _rendezvous = rendezvous;
        }

        // A router keeps the forward you opened even after the program is
        // gone, and the next one opens another. Remove anything a previous
        // run left behind so a year of restarts is not a year of open ports.
        var forwarded = _settings.Current.ForwardedPort;
        // A recorded forward is cleared when it will not be reopened, or when it is for a
        // different port. When it matches the port about to be opened again, it is left for
        // OpenTheDoorAsync to take over.
        if (forwarded != 0 && (!_settings.Current.ReachableFromInternet ||
                               forwarded != _settings.Current.CallPort))
            _ = RemoveLeftoverAsync(forwarded);

        if (_settings.Current.ReachableFromInternet)
            _ = OpenTheDoorAsync(_settings.Current.CallPort, token);

        // People the network search cannot find: somebody in another town, or
        // a device standing in for a group of people on a network that is not
        // this one. They are addressed directly, because there is nobody on
        // this network to answer a broadcast for them.
        foreach (var entry in _settings.Current.ManualPeers.ToList())
            _ = AddManualPeerAsync(entry);

        // Reflects only whether the listener opened. Discovery and the relay do not change it.
        Status = Listening ? "online" : "cannot be reached";
        Log.Info($"Video Phone Peer is {Status} on port {_settings.Current.CallPort}.");
    }

    public void Stop()
    {
        _stopping?.Cancel();
        _stopping?.Dispose();
        _stopping = null;

        try { _listener?.Stop(); } catch (SocketException) { }
        _listener = null;
        _beacon?.Dispose();
        _beacon = null;
        _rendezvous?.Dispose();
        _rendezvous = null;

        // A router keeps public ports open after the program behind them is
        // gone. Close ours now so the next run opens another rather than
        // inheriting a forward that has been leaking all this time.
        PortMapping? mapping;
        // Taken and cleared under the same lock OpenTheDoorAsync uses. Whichever side gets the
        // lock first decides who closes the mapping, so it is closed exactly once.
        lock (_mappingGate) { mapping = _mapping; _mapping = null; }
        if (mapping is not null)
        {
            var port = _settings.Current.ForwardedPort;
            // Blocks until the router answers. The port is forgotten only if the close worked;
            // otherwise it stays in the settings for RemoveLeftoverAsync to try again on the next
            // start.
            if (mapping.CloseAsync().GetAwaiter().GetResult()) ForgetForward(port);
        }
        Listening = false;
        Status = "offline";
    }

    /// <summary>Starts again as it was started, searching the network only if it was searching.</summary>
    public void Restart() => Start(_discover);
    public void Dispose() => Stop();

    private PeerDescriptor Describe() => new()
    {
        PeerId = _identity.PeerId,
        Name = _settings.Current.DisplayName,
        Port = _settings.Current.CallPort,
        Protocol = Protocol.Version,
        // What this device holds and whom besides me it reaches - so someone
        // finding it by search learns what it is, not just that it answers.
        GroupIds = _groups.Groups.Select(g => g.GroupId).ToList(),
    };

    // ------------------------------------------------------------------ discovering

    private async Task BeaconLoopAsync(UdpClient beacon, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(Describe(), AppPaths.Json);
                await beacon.SendAsync(bytes, bytes.Length,
                    new IPEndPoint(IPAddress.Broadcast, AppSettings.DiscoveryPort)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                break;
            }

            // ContinueWith turns the cancelled delay into a finished task, so Stop ends this loop
            // at the while test instead of by an exception. Prune still runs once after that last
            // delay.
            await Task.Delay(BeaconEvery, token).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
            Prune();
        }
    }

    private async Task ListenForBeaconsAsync(UdpClient beacon, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult heard;
            try { heard = await beacon.ReceiveAsync(token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException) { break; }

            PeerDescriptor? them;
            try { them = JsonSerializer.Deserialize<PeerDescriptor>(heard.Buffer, AppPaths.Json); }
            catch (JsonException) { continue; }

            // Our own broadcasts come back here too, since this socket is bound to the same port
            // it broadcasts to. They are skipped by matching our own peer id.
            if (them is null || them.PeerId.Length == 0 || them.PeerId == _identity.PeerId) continue;

            // Posted, because Peers is changed on the main thread.
            _main.Post(() => Heard(them, heard.RemoteEndPoint.Address.ToString()));
        }
    }

    /// <summary>
    /// Somebody said they are on this network. The address that arrived in a
    /// packet is not somebody. It could have been forged, and even if it was
    /// real it could have followed a DHCP lease to a different machine. So a
    /// new address for someone already known is never believed: we phone it,
    /// check it answers to the identity it is carrying, and greet it.
    ///
    /// Even then we make no group of ours trust it. A name, a key and a proof
    /// say who you are talking to; they say nothing about whether it is allowed
    /// to call it and see our files. That asking happens later, with a name the
    /// sender signed.
    /// </summary>
    internal void Heard(PeerDescriptor them, string host)
    {
        var known = Peers.FirstOrDefault(p => p.PeerId == them.PeerId);
        // A peer nobody has listed yet is taken at its word. Only a known peer appearing at a new
        // address has to be proven.
        if (known is null) { Upsert(them, host, manual: false); return; }
        if (known.Host == host && known.Port == them.Port)
        {
            known.LastSeenUtc = DateTimeOffset.UtcNow;
            return;
        }
        // Any group we share will do, or "" when there is none. Only the channel's peer id is
        // checked here; the answer's Ok is not.
        var group = _groups.GroupsWith(them.PeerId).FirstOrDefault()?.GroupId ?? "";
        _ = ProveAsync(them, host, group);
    }

    private async Task ProveAsync(PeerDescriptor them, string host, string groupId)
    {
        // At most one proof per peer runs at a time, and a new one starts no sooner than
        // ProveEvery (3 s) after the last attempt. With beacons every 4 s, that is at most one
        // attempt per beacon from a peer that has moved.
        lock (_proving)
        {
            if (_provingNow.Contains(them.PeerId)) return;
            if (_proving.TryGetValue(them.PeerId, out var tried) && DateTime.UtcNow - tried < ProveEvery) return;
            _proving[them.PeerId] = DateTime.UtcNow;
            _provingNow.Add(them.PeerId);
        }
        try
        {
            using var channel = await PeerChannel.DialAsync(host, them.Port, _identity,
                                                            timeout: TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            // RemotePeerId comes from the channel handshake. A different id means whatever answers
            // at that address is not the peer the beacon named.
            if (!string.Equals(channel.RemotePeerId, them.PeerId, StringComparison.Ordinal))
            {
                Log.Warn($"Something at {host} claimed to be {them.Name} and could not prove it.");
                return;
            }
            var hello = SignedEnvelope.Wrap(new PeerRequest { Op = Protocol.OpHello, GroupId = groupId, From = Describe() },
                _identity, AppPaths.Json);
            // One clock covers both the write and the read.
            using var deadline = new CancellationTokenSource(HandshakeDeadline);   // one that never answers is not proven
            await channel.WriteAsync(hello, deadline.Token).ConfigureAwait(false);
            await channel.ReadAsync<PeerResponse>(deadline.Token).ConfigureAwait(false);   // so they learn my address too
            await _main.InvokeAsync(() => Upsert(them, host, manual: false));
        }
        catch (Exception) { }   // No answer there, so it was not somebody.
        finally
        {
            // Released even when the proof failed. The time of the attempt stays, so a failing
            // address is retried at most once every 3 s.
            lock (_proving) _provingNow.Remove(them.PeerId);
        }
    }

    private void Upsert(PeerDescriptor them, string host, bool manual)
    {
        var peer = Peers.FirstOrDefault(p => p.PeerId == them.PeerId);
        if (peer is null)
        {
            // Whole before it is listed: whoever hears of the addition may call it at once.
            peer = new PeerInfo { PeerId = them.PeerId, Name = them.Name, Host = host, Port = them.Port };
            Peers.Add(peer);
            Log.Info($"Found {them.Name} at {host}:{them.Port}");
        }
        peer.Name = them.Name;
        peer.Host = host;
        peer.Port = them.Port;
        peer.GroupIds = them.GroupIds;
        peer.LastSeenUtc = DateTimeOffset.UtcNow;
        // A person asked to be found who is not on this network would vanish
        // from the list the moment they stopped broadcasting. One added by
        // hand stays until somebody takes them off.
        if (manual) peer.IsManual = true;
    }

    /// <summary>
    /// Lets a peer that started after us find us without waiting for our next beacon.
    /// Only somebody already named in one of my groups is put on the list.
    /// </summary>
    private void Remember(PeerDescriptor them, string host)
    {
        if (them.PeerId.Length == 0 || them.PeerId == _identity.PeerId) return;
        if (!_groups.Groups.Any(g => g.Find(them.PeerId) is not null)) return;

        Upsert(them, host, manual: false);
    }

    private void Prune()
    {
        _main.Post(() =>
        {
            // Copied first, because the collection cannot be changed while it is enumerated. Peers
            // added by hand are never pruned. Pruning runs after each beacon, so a peer silent for
            // 30 s may linger up to 4 s more.
            foreach (var stale in Peers.Where(p => !p.IsManual && DateTimeOffset.UtcNow - p.LastSeenUtc > PeerTimeout).ToList())
                Peers.Remove(stale);
        });
    }

    /// <summary>
    /// Takes somebody off the list and out of the saved people for good.
    /// Otherwise they come back at the next start-up, because a person added
    /// by hand is remembered on purpose.
    /// </summary>
    public void Forget(PeerInfo peer)
    {
        Peers.Remove(peer);
        var stored = $"{peer.Host}:{peer.Port}";
        // Saved only when an entry with this exact host and port was actually removed.
        if (_settings.Current.ManualPeers.RemoveAll(p =>
                string.Equals(p, stored, StringComparison.OrdinalIgnoreCase)) > 0)
            _settings.Save();
    }

    /// <summary>
    /// Asks for a host and port, asks who is there, and puts them on the list
    /// if somebody is. Returns a sentence either way, because somebody who has
    /// typed an address wants to know what happened and is not going to guess.
    /// </summary>
    public async Task<string> AddManualPeerAsync(string entry)
    {
        if (!TryParseAddress(entry, out var host, out var port))
            return "That is not a host and port.";

        try
        {
            var answer = await SendAsync(host, port, new PeerRequest { Op = Protocol.OpHello }).ConfigureAwait(false);
            // An empty refusal reads as "No answer."
            if (!answer.Ok) return answer.Message.Length > 0 ? answer.Message : "No answer.";

            // Waits for the main thread, so the list and the settings are updated before the
            // sentence is returned.
            _main.Invoke(() => RememberAddress(answer.From, host, port));
            return $"Found {answer.From.Name}.";
        }
        catch (Exception ex)
        {
            return Describe(ex);
        }
    }

    private void RememberAddress(PeerDescriptor who, string host, int port)
    {
        // The old entry exists only when this person was already listed by hand under the same
        // non-empty id.
        var inList = Peers.FirstOrDefault(p => p.IsManual && p.PeerId.Length > 0 && p.PeerId == who.PeerId);
        var oldEntry = inList is null ? null : $"{inList.Host}:{inList.Port}";

        // The name the peer says about themselves, not the address they type:
        // that is how somebody connects under a name of their own choosing.
        Upsert(who, host, manual: true);
        var peer = Peers.FirstOrDefault(p => p.PeerId == who.PeerId);
        // Upsert stored the port the peer announces; the port that actually answered the dial is
        // kept instead.
        if (peer is not null) peer.Port = port;

        var entryText = $"{host}:{port}";
        var settings = _settings.Current.ManualPeers;
        // Somebody who keeps the same machine can move it and keep it by
        // changing nothing but the address - so the entry moves with it, or
        // every start afterwards would dial a place that no longer answers
        // and the name on the screen would lie about how she is reached.
        var changed = oldEntry is not null
                   && !string.Equals(oldEntry, entryText, StringComparison.OrdinalIgnoreCase)
                   && settings.RemoveAll(p => string.Equals(p, oldEntry, StringComparison.OrdinalIgnoreCase)) > 0;
        // Compared ignoring case, so the same address typed differently is not saved twice.
        if (!settings.Contains(entryText, StringComparer.OrdinalIgnoreCase))
        {
            settings.Add(entryText);
            changed = true;
        }
        if (changed) _settings.Save();
    }

    public static bool TryParseAddress(string entry, out string host, out int port)
    {
        host = "";
        port = 0;
        // The last colon splits off the port, so a host containing colons keeps them. Examples:
        // "box:5000" gives host "box" and port 5000. ":5000" and "box:" are rejected, and so is
        // any port outside 1 to 65535.
        var colon = entry.LastIndexOf(':');
        if (colon <= 0 || colon == entry.Length - 1) return false;
        host = entry[..colon].Trim();
        return host.Length > 0
            && int.TryParse(entry[(colon + 1)..].Trim(), out port)
            && port is > 0 and < 65536;
    }

    // ------------------------------------------------------------------ reachable from outside

    /// <summary>
    /// Opens a forward on the router and keeps it open.
    /// </summary>
    private async Task OpenTheDoorAsync(int port, CancellationToken token)
    {
        var mapping = new PortMapping();
        try
        {
            if (!await mapping.OpenAsync(port, token).ConfigureAwait(false)) return;
            // Written down before it is kept, so if the program dies now the next start still
            // knows this port is open and can close it.
            await _main.InvokeAsync(() => RememberForward(port));

            // Stop() may have run while this was asking the router, and it
            // could only close a mapping it already knew about - which would
            // leave this one behind. Decided under the same lock Stop() takes
            // as owning the mapping, so it is never both stopping and keeping.
            bool stopped;
            lock (_mappingGate)
            {
                stopped = token.IsCancellationRequested;
                if (!stopped) _mapping = mapping;
            }
            if (stopped)
            {
                if (await mapping.CloseAsync().ConfigureAwait(false))
                    await _main.InvokeAsync(() => ForgetForward(port));
                return;
            }

            // Renews for as long as the mapping says it needs renewing. A null interval means one
            // opening lasts, and the task ends there.
            while (mapping.RenewEvery is { } every)
            {
                await Task.Delay(every, token).ConfigureAwait(false);
                await mapping.OpenAsync(port, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { Log.Warn($"The router would not forward a port: {Describe(ex)}"); }
    }

    /// <summary>
    /// Closes a forward somebody else opened last time this ran, one we have
    /// no way to name.
    /// </summary>
    private async Task RemoveLeftoverAsync(int port)
    {
        try
        {
            if (await PortMapping.RemoveLeftoverAsync(port).ConfigureAwait(false))
                await _main.InvokeAsync(() => ForgetForward(port));
        }
        catch (Exception ex) { Log.Warn($"Could not check for a forward left open last time: {Describe(ex)}"); }
    }

    private void RememberForward(int port)
    {
        // Saved only when the value actually changes.
        if (_settings.Current.ForwardedPort == port) return;
        _settings.Current.ForwardedPort = port;
        _settings.Save();
    }

    private void ForgetForward(int port)
    {
        // Clears only the port it was asked about. A late close of an old port does not wipe out
        // the record of a newer one.
        if (_settings.Current.ForwardedPort != port) return;
        _settings.Current.ForwardedPort = 0;
        _settings.Save();
    }

    // ------------------------------------------------------------------ accepting

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException) { break; }

            // Connections with no IP endpoint all share the key "somewhere", and so share one
            // per-address budget.
            var source = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "somewhere";
            if (!Admit(source))
            {
                // Refused connections are closed without a word.
                client.Dispose();
                continue;
            }
            _ = ServeAsync(client, source, token);
        }
    }

    /// <summary>
    /// Connections being answered right now, and how many of those came from each
    /// source. The limits are what stop one machine on the network from holding
    /// every slot this program has.
    /// </summary>
    private bool Admit(string host)
    {
        lock (_serving)
        {
            _serving.TryGetValue(host, out var theirs);
            // For example, with 8 connections already open from one address, the ninth is refused,
            // and so is any connection once 64 are open in all.
            if (_servingTotal >= MaxConnections || theirs >= MaxConnectionsPerAddress) return false;

            _serving[host] = theirs + 1;
            _servingTotal++;
            return true;
        }
    }

    private void Release(string host)
    {
        lock (_serving)
        {
            _servingTotal--;
            if (_serving.TryGetValue(host, out var theirs))
            {
                if (theirs > 1) _serving[host] = theirs - 1;
                else _serving.Remove(host);
            }
        }
    }

    private async Task ServeAsync(TcpClient client, string host, CancellationToken token)
    {
        // Linked, so Stop cancels a connection too, not only the clocks.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            PeerRequest? request;
            PeerResponse response;
            // The handshake and the request each run on their own clock.
            // Without a clock, somebody who reaches this port can open a
            // thousand connections and say nothing on any of them, and each
            // one sits here holding a buffer until the machine runs out.
            deadline.CancelAfter(HandshakeDeadline);
            using (var channel = await PeerChannel.AcceptAsync(client, _identity, deadline.Token).ConfigureAwait(false))
            {
                // CancelAfter restarts the same source's timer. The two-minute request clock
                // starts only once the handshake has finished.
                deadline.CancelAfter(RequestDeadline);
                var envelope = await channel.ReadAsync<SignedEnvelope>(deadline.Token).ConfigureAwait(false);
                if (envelope is null) return;
                request = Open(envelope, channel);
                response = BuildResponse(request, host);
                // From.PeerId here is the key-derived id set in Open. Only senders already named
                // in one of my groups are listed.
                if (request is not null) _main.Post(() => Remember(request.From, host));
                await channel.WriteAsync(response, deadline.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the clock gives up without the app shutting down.
            Log.Warn($"A connection from {host} took too long and was closed.");
        }
        catch (Exception ex)
        {
            Log.Warn($"A connection from {host} went wrong: {Describe(ex)}");
        }
        finally
        {
            client.Dispose();
            // Paired with the Admit that let this connection in. It runs exactly once per admitted
            // connection.
            Release(host);
        }
    }

    /// <summary>
    /// Read before anyone is looked up: the name inside is a claim until the
    /// key beside it has signed for it, and the key is what identity is.
    /// </summary>
    private PeerRequest? Open(SignedEnvelope envelope, PeerChannel channel)
    {
        // The replay guard is consulted only for envelopes whose signature verifies.
        if (!envelope.Verify() || !_replays.IsNew(envelope.Nonce)) return null;
        var who = Identity.PeerIdFor(envelope.SenderKey);
        // Both my ends of this conversation must be the same person, or
        // somebody is replaying a genuine envelope through their own channel.
        if (!string.Equals(who, channel.RemotePeerId, StringComparison.Ordinal)) return null;

        var request = JsonSerializer.Deserialize<PeerRequest>(envelope.Payload, AppPaths.Json);
        if (request is null) return null;
        // Whatever id the sender wrote is replaced by the one its key produces. Every later check
        // uses this id.
        request.From.PeerId = who;   // the key under the name, nobody else
        return request;
    }

    private PeerResponse BuildResponse(PeerRequest? request, string host)
    {
        if (request is null)
            return new PeerResponse { Ok = false, Message = "Unreadable request" };

        var who = request.From.Name.Length > 0 ? request.From.Name : host;

        // Somebody already in the group is not guessing a code, so the check
        // below has nothing to limit. Everyone else pays for every wrong code.
        var isMember = request.GroupId.Length > 0
            && _main.Invoke(() => _groups.IsApprovedPeer(request.GroupId, request.From.PeerId));
        if (!isMember && _throttle.IsBlocked(host))
            return new PeerResponse
            {
                Ok = false, From = Describe(),
                Message = "Too many wrong invite codes from your address. Try again in a few minutes.",
            };

        // A hello is answered before Resolve, so it can never be counted as a wrong invite code.
        if (request.Op == Protocol.OpHello) return HandleHello(request, who);

        var group = _main.Invoke(() => _groups.Resolve(request.GroupId, request.InviteCode, request.From.PeerId));

        // Only a code that was given and matched nothing counts against the address. An empty code
        // costs nothing.
        if (group is null && request.InviteCode.Length > 0)
            _throttle.RecordFailure(host);

        // Joins are handled before the approval check, because whoever is joining is not approved
        // yet.
        if (request.Op == Protocol.OpJoin)
            return HandleJoin(request, group, who);

        if (group is null)
        {
            Log.Warn($"Refused {who}: no group of mine matches that code");
            return new PeerResponse { Ok = false, From = Describe(), Message = "That invite code does not match" };
        }

        // The right code is not enough; the sender must already be let in.
        if (!_main.Invoke(() => group.IsApproved(request.From.PeerId)))
        {
            Log.Warn($"Refused {who}: not in {group.Name}");
            return new PeerResponse { Ok = false, From = Describe(), Message = "You are not in this group yet - someone has to let you in" };
        }

        // Their grants travel with them: an approval recorded elsewhere
        // reaches this copy of the group too.
        if (request.Group is not null && request.Group.GroupId == group.GroupId)
            _main.Invoke(() => _groups.Merge(request.Group));

        // Travels the same way as the grants: an address corrected anywhere
        // reaches everywhere here. Signed by whoever set it, so having come
        // through me changes nothing about whether it is believed.
        if (request.Code is not null && request.Code.GroupId == group.GroupId)
            _main.Invoke(() => _groups.AbsorbCode(group.GroupId, request.Code));

        var reply = new PeerResponse { Ok = true, From = Describe() };

        if (request.Op == CallProtocol.OpSignal && request.Signal is { } signal)
        {
            // Sound against its own key before anything is shown, so that
            // "X is calling you" stays honest.
            if (GrantVerifier.SignalIsSound(signal, request.From.PeerId, _identity.PeerId))
            {
                _main.Post(() => SignalReceived?.Invoke(signal));
                reply.Message = "ringing";
            }
            else
            {
                reply.Ok = false;
                reply.Message = "That signal did not check out";
            }
        }

        if (request.Op == Protocol.OpMessage && request.Postbox is { } message)
        {
            var sender = request.From.PeerId;
            var senderName = request.From.Name;
            // With no handler the message counts as not kept.
            var kept = _main.Invoke(() => MessageArrived?.Invoke(message, sender, senderName) ?? false);
            reply.Ok = kept;
            reply.Message = kept ? "message kept" : "that message was not for me";
        }

        // Everyone who answers carries what the group says, so the asker's
        // copy can be brought up to date.
        reply.Group ??= _main.Invoke(() => group.ForWire(includeMembers: true));
        reply.Code ??= _main.Invoke(() => group.CodeSetBy);

        return reply;
    }

    /// <summary>
    /// A ring that came back through the relay. It was relayed only because
    /// this machine had no way in, which says nothing about who sent it, so the
    /// signature is checked all the same - a relay that invents one is ignored.
    /// A group's grant is not enough either: anyone can make one, so the person
    /// the ring names has to be somebody already in that group.
    /// </summary>
    internal void AcceptRelayedSignal(CallSignal signal)
    {
        if (!GrantVerifier.SignalIsSound(signal, "", _identity.PeerId)) return;
        var caller = Identity.PeerIdFor(signal.FromKey);
        var group = _groups.FindById(signal.GroupId);
        if (group?.IsApproved(caller) != true) return;
        SignalReceived?.Invoke(signal);
    }

    /// <summary>
    /// Answers a greeting for one of my groups. The sender's copy of the group
    /// is merged in full only if the sender is approved in mine; otherwise only
    /// its grants are kept.
    /// </summary>
    private PeerResponse HandleHello(PeerRequest request, string who)
    {
        var group = _main.Invoke(() => _groups.FindById(request.GroupId));
        if (group is null)
        {
            Log.Warn($"Refused a hello from {who}: no group of mine by that id");
            return new PeerResponse { Ok = false, From = Describe(), Message = "No group of mine by that id" };
        }

        var reply = new PeerResponse { Ok = true, From = Describe(), Message = "hello" };

        // A hello is never refused for who sent it. Only my copy of the group
        // decides who is in.
        var theirs = request.Group is { } g && g.GroupId == group.GroupId ? g : null;

        if (!_main.Invoke(() => group.IsApproved(request.From.PeerId)))
        {
            // Received, not adopted: the grants are kept, so somebody who
            // needed them once need not fetch them again.
            if (theirs is not null) _main.Invoke(() => _groups.MergeGrants(theirs));
            return reply;
        }

        if (theirs is not null) _main.Invoke(() => _groups.Merge(theirs));
        if (request.Code is { } code && code.GroupId == group.GroupId) _main.Invoke(() => _groups.AbsorbCode(group.GroupId, code));

        reply.Group = _main.Invoke(() => group.ForWire(includeMembers: true));
        reply.Code = _main.Invoke(() => group.CodeSetBy);
        return reply;
    }

    /// <summary>
    /// Joining, in two halves. The first half is readable only: it carries no
    /// identity, so answering it reveals nothing a member does not already know
    /// and leaves the door shut.
    ///
    /// The second is not an approval. It is a signed record that somebody
    /// asked and is waiting, for somebody already in the group to act on.
    /// </summary>
    private PeerResponse HandleJoin(PeerRequest request, GroupProfile? group, string who)
    {
        if (group is null)
        {
            Log.Warn($"{who} asked to join with a code that matches nothing here");
            return new PeerResponse { Ok = false, From = Describe(), Message = "No group of mine has that code" };
        }

        // The readable half.
        if (request.Join is null)
            return new PeerResponse
            {
                Ok = true, From = Describe(),
                Group = _main.Invoke(() => group.ForWire(includeMembers: false)),
                Message = "Ask again with a signed request",
            };

        if (!request.Join.SignatureValid())
            return new PeerResponse { Ok = false, From = Describe(), Message = "That request was signed by someone else" };

        if (!string.Equals(request.Join.GroupId, group.GroupId, StringComparison.Ordinal))
            return new PeerResponse { Ok = false, From = Describe(), Message = "That request names a different group" };

        var join = request.Join;
        _main.Invoke(() => _groups.ReceiveRequest(group, join));
        Log.Info($"{who} asked to join {group.Name}");
        return new PeerResponse
        {
            Ok = true, From = Describe(),
            Group = _main.Invoke(() => group.ForWire(includeMembers: false)),
            Message = "Your request is waiting for someone to let you in",
        };
    }

    public async Task<PeerResponse> SendAsync(string host, int port, PeerRequest request,
                                              string expectPeerId = "", CancellationToken token = default)
    {
        // A join carries no group id on its first step. Any other request with none is addressed
        // to the active group.
        if (request.Op != Protocol.OpJoin && request.GroupId.Length == 0)
            request.GroupId = _groups.ActiveGroupId;
        // Always replaced with this device's own description, whatever the caller put there.
        request.From = Describe();

        var addressed = _groups.FindById(request.GroupId);

        // The deadline is here so that somebody who answers the handshake and
        // then never answers a request does not hold this call open forever.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Ten seconds for writing the request and reading the answer together. Dialling has its
        // own ten seconds on top of that.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var channel = await PeerChannel.DialAsync(host, port, _identity,
                                                        timeout: TimeSpan.FromSeconds(10),
                                                        cancel: token).ConfigureAwait(false);
        var remote = channel.RemotePeerId;
        // An empty expectPeerId accepts whoever answers.
        if (expectPeerId.Length > 0 && !string.Equals(remote, expectPeerId, StringComparison.Ordinal))
            return new PeerResponse { Ok = false, Message = "That address answered as somebody else" };

        if (addressed is not null)
        {
            // What goes along depends on who answered: an approved member gets
            // the code and the whole group, anyone else named in it only the
            // part about them.
            var member = await _main.InvokeAsync(() => addressed.Find(remote));
            if (member is not null && member.IsApproved)
            {
                // The caller's own code is kept; the group's code is filled in only when none was
                // given.
                if (request.InviteCode.Length == 0) request.InviteCode = addressed.Code;
                request.Group ??= await _main.InvokeAsync(() => addressed.ForWire(includeMembers: true));
                request.Code = addressed.CodeSetBy;
            }
            else if (member is not null)
            {
                request.Group ??= await _main.InvokeAsync(() => addressed.ForSubject(remote));
            }
        }

        var envelope = SignedEnvelope.Wrap(request, _identity, AppPaths.Json);
        await channel.WriteAsync(envelope, timeout.Token).ConfigureAwait(false);

        var response = await channel.ReadAsync<PeerResponse>(timeout.Token).ConfigureAwait(false);
        if (response is null) return new PeerResponse { Ok = false, Message = "No response" };

        // The reply is believed because the channel is this peer's, not
        // because anyone says so.
        response.From.PeerId = remote;
        if (addressed is not null) await _main.InvokeAsync(() => TakeBack(addressed, remote, response));

        return response;
    }

    /// <summary>
    /// Two copies of one group reconcile against each other from either end, so
    /// a copy that asked gets the same update the copy that answered would have
    /// sent. The group is checked against what was being asked about, not taken
    /// on the wire's own word.
    /// </summary>
    private void TakeBack(GroupProfile addressed, string remote, PeerResponse response)
    {
        if (response.Group is { } theirs && string.Equals(theirs.GroupId, addressed.GroupId, StringComparison.Ordinal))
        {
            // Grants are taken from any answer for this group. The whole copy is merged only when
            // the answerer is approved in mine.
            _groups.MergeGrants(theirs);
            // Only if the answerer is approved under my copy.
            if (addressed.IsApproved(remote)) _groups.Merge(theirs);
        }

        if (response.Code is { } correction && string.Equals(response.Code.GroupId, addressed.GroupId, StringComparison.Ordinal))
            _groups.AbsorbCode(addressed.GroupId, correction);
    }

    public async Task<bool> AnnounceAsync(PeerInfo peer, string groupId)
    {
        try
        {
            var answer = await SendAsync(peer.Host, peer.Port, new PeerRequest { Op = Protocol.OpHello, GroupId = groupId },
                peer.PeerId).ConfigureAwait(false);
            if (!answer.Ok) Log.Warn($"Could not tell {peer.Name}: {answer.Message}");
            return answer.Ok;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not tell {peer.Name}: {Describe(ex)}");
            return false;
        }
    }

    public void AnnounceToGroup(GroupProfile group)
    {
        // Not awaited: a member that is slow to answer must not hold up the
        // caller. Only this group is told, not every group I belong to.
        _ = TellGroupAsync(group);
    }

    /// <summary>
    /// Says so to the group's members this machine is reaching, and returns
    /// how many of them took it.
    /// </summary>
    public async Task<int> TellGroupAsync(GroupProfile group)
    {
        var answers = await Task.WhenAll(OnlineMembers(group)
            .Select(peer => AnnounceAsync(peer, group.GroupId))).ConfigureAwait(false);
        return answers.Count(ok => ok);
    }

    public IReadOnlyList<PeerInfo> OnlineMembers(GroupProfile group) =>
        Peers.Where(p => p.PeerId != _identity.PeerId && group.IsApproved(p.PeerId)).ToList();

    /// <summary>
    /// Asks somebody for the chance to join, in two steps: the first tells me
    /// the group's id so I can sign a request for it, and only then is the
    /// signed request sent. Somebody already in the group is what lets it in.
    /// </summary>
    public async Task<PeerResponse> RequestJoinAsync(string host, int port, string inviteCode, string myName)
    {
        try
        {
            var first = await SendAsync(host, port, new PeerRequest { Op = Protocol.OpJoin, InviteCode = inviteCode }).ConfigureAwait(false);
            // Without a group id there is nothing to sign a request for, so the first answer goes
            // back as it is.
            if (!first.Ok || first.Group is null) return first;

            var join = _groups.MakeJoinRequestFor(first.Group.GroupId, myName);
            var joined = await SendAsync(host, port,
                new PeerRequest { Op = Protocol.OpJoin, InviteCode = inviteCode, Join = join }).ConfigureAwait(false);

            if (joined.Ok && joined.From.PeerId.Length > 0)
                await _main.InvokeAsync(() =>
                {
                    // Remembered by hand only if the network search has not already listed
                    // somebody at this host and port.
                    if (!Peers.Any(p => !p.IsManual && p.Host == host && p.Port == port))
                        RememberAddress(joined.From, host, port);
                });

            return joined;
        }
        catch (Exception ex)
        {
            return new PeerResponse { Ok = false, Message = Describe(ex) };
        }
    }

    public async Task<bool> SendMessageAsync(PeerInfo peer, Message message)
    {
        try
        {
            // Sent to the address, but completed against the person. Leaving
            // out the peer id let that address keep someone's message by
            // accepting it and writing down somebody else's name.
            var response = await SendAsync(peer.Host, peer.Port,
                new PeerRequest { Op = Protocol.OpMessage, GroupId = message.GroupId, Postbox = message },
                peer.PeerId).ConfigureAwait(false);
            if (!response.Ok) Log.Warn($"{peer.Name} did not keep the message: {response.Message}");
            return response.Ok;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not reach {peer.Name}: {Describe(ex)}");
            return false;
        }
    }

    public async Task<bool> SendSignalAsync(string peerId, CallSignal signal)
    {
        var peer = Peers.FirstOrDefault(p => p.PeerId == peerId);
        if (peer is not null)
        {
            try
            {
                var response = await SendAsync(peer.Host, peer.Port,
                    new PeerRequest { Op = CallProtocol.OpSignal, GroupId = signal.GroupId, Signal = signal },
                    peer.PeerId).ConfigureAwait(false);
                // A refusal or a failure here falls through to the relay.
                if (response.Ok) return true;
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not reach {peer.Name} directly: {Describe(ex)}");
            }
        }

        // A device with nowhere of its own to be reached can still be rung,
        // which is the point of having a relay.
        return _rendezvous is not null
            && await _rendezvous.SendSignalAsync(signal).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ helpers

    public static IEnumerable<string> LocalAddresses()
    {
        // IPv4 addresses only, from interfaces that are up, with loopback left out.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            .Select(a => a.ToString());
    }

    /// <summary>
    /// Turns an exception into a sentence for a person. Other exceptions show their own message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        SocketException => "Could not be reached",
        OperationCanceledException or TimeoutException => "Took too long",
        _ => ex.Message,
    };

}
