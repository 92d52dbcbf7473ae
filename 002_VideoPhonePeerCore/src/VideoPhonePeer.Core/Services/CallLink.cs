using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// Carries a live call's audio and video between two peers. The bytes are sealed and signed as on the other connections,
/// but over UDP rather than TCP: old media is worth nothing, so a lost datagram is skipped rather than waited for, and a
/// late one is thrown away rather than played. Each frame goes as datagrams sealed on their own and is rebuilt from the
/// pieces on arrival.
///
/// It runs on one UDP socket for the whole call, which is the same socket the way through was found on.
/// </summary>
internal sealed class CallLink : IDisposable
{
    /// <summary>
    /// Every datagram starts with these four bytes. Classify treats anything else as nothing.
    /// </summary>
    private static readonly byte[] Magic = "BPC1"u8.ToArray();

    /// <summary>Keepalives go out every 50 ms while a way through is being looked for, for at most 12 seconds.</summary>
    private static readonly TimeSpan PunchEvery = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan PunchFor = TimeSpan.FromSeconds(12);
    private const byte TypePing = 1;
    private const byte TypePong = 2;
    private const byte TypeHandshake = 3;
    private const byte TypeMedia = 4;
    private const int TagBytes = 16;

    /// <summary>The largest plaintext carried in one media datagram, header included, kept small enough that
    /// a datagram stays under the usual path MTU and does not fragment.</summary>
    public const int MaxPayloadBytes = 1100;
    /// <summary>
    /// 13 bytes: kind (1), timestamp (4), frame id (4), piece index (2), piece count (2).
    /// </summary>
    private const int MediaHeaderBytes = 1 + 4 + 4 + 2 + 2;
    /// <summary>
    /// 13 bytes: magic (4), type (1), sequence (8). Sent in the clear but authenticated as
    /// associated data.
    /// </summary>
    private const int OuterHeaderBytes = 4 + 1 + 8;
    /// <summary>
    /// 21: the echo follows the magic and type (5) and the call tag (16).
    /// </summary>
    private const int EchoAt = TagBytes + 5;
    /// <summary>
    /// 29 bytes: the call tag plus an 8-byte echo.
    /// </summary>
    private const int PunchBytes = EchoAt + 8;

    /// <summary>How long the punch keeps listening after the first answer, so that another address answering
    /// shortly after can still be weighed against it.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// A frame still missing pieces after 2 seconds is dropped.
    /// </summary>
    private static readonly TimeSpan ReassemblyWindow = TimeSpan.FromSeconds(2);

    public IReadOnlyList<CallCandidate> Candidates { get; private set; } = Array.Empty<CallCandidate>();
    public IPEndPoint? Remote { get; private set; }
    public CandidateKind Path { get; private set; }
    public string RemotePeerId { get; private set; } = "";
    public string RemoteKey { get; private set; } = "";

    private readonly Socket _socket;
    private readonly Identity _identity;
    private readonly byte[] _callTag;
    private AesGcm? _sealing, _opening;
    private long _sent;
    private long _lastReceivedTicks;
    /// <summary>
    /// Written by ConnectAsync and read by SendAsync, which may run on other threads.
    /// </summary>
    private volatile bool _connected;

    private readonly ConcurrentDictionary<uint, Reassembly> _partial = new();
    private readonly ReplayWindow _replays = new();
    private readonly CancellationTokenSource _closing = new();

    public event Action<MediaFrame>? Received;

    private CallLink(Socket socket, Identity identity, string callId)
    {
        _socket = socket;
        _identity = identity;
        // The first 16 bytes of SHA-256 over the call id. Both sides derive the same tag from the
        // same id.
        _callTag = SHA256.HashData(Encoding.UTF8.GetBytes(callId))[..TagBytes];
    }

    /// <summary>How long no media at all has arrived - what tells a call that its network has gone, rather than that somebody stopped talking.</summary>
    public TimeSpan Silence => TimeSpan.FromTicks(Math.Max(0L, DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastReceivedTicks)));

    /// <summary>
    /// Works out where a call could reach this machine, before any are handed over. A bind only
    /// decides the interface a packet leaves from; the port itself is whatever falls out, so it is
    /// read back rather than asked for.
    /// </summary>
    public static async Task<CallLink> GatherAsync(Identity identity, string callId, CancellationToken token)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // Port 0 lets the system pick the port.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            var link = new CallLink(socket, identity, callId);

            var port = ((IPEndPoint)socket.LocalEndPoint!).Port;
            var candidates = Stun.LocalAddresses()
                .Select(address => new CallCandidate { Kind = CandidateKind.Host, Address = address.ToString(), Port = port })
                .ToList();

            // Asked on the call's own socket, so the reflexive mapping found is the one the call
            // will use.
            var seen = await Stun.PublicEndPointAsync(socket, token).ConfigureAwait(false);
            // A reflexive address equal to a host one means no translation happened, so it is not
            // offered twice.
            if (seen is not null && !candidates.Any(c => c.Address == seen.Address.ToString() && c.Port == seen.Port))
            {
                candidates.Add(new CallCandidate
                {
                    Kind = CandidateKind.Reflexive, Address = seen.Address.ToString(), Port = seen.Port
                });
            }

            // Offered highest priority first.
            link.Candidates = candidates.OrderByDescending(c => c.Priority).ToList();
            return link;
        }
        catch
        {
            // No CallLink owns the socket yet, so it has to be disposed here.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A connection bound to one given address rather than to every interface, offering that address and the port
    /// it was given as its only candidate.
    /// </summary>
    internal static CallLink OpenAt(Identity identity, string callId, IPAddress address)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(new IPEndPoint(address, 0));
            var link = new CallLink(socket, identity, callId);
            var local = (IPEndPoint)socket.LocalEndPoint!;
            // Only a host candidate is offered; no STUN query is made.
            link.Candidates = [new CallCandidate { Kind = CandidateKind.Host, Address = local.Address.ToString(), Port = local.Port }];
            return link;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Pushes datagrams at every address the other peer offered, takes the best one that answers as the way
    /// through, and then has the handshake prove the one holding it is who should be. Both sides call this at once;
    /// which one goes on to handshake as the dialler does not matter, only that exactly one does.
    /// </summary>
    public async Task ConnectAsync(IReadOnlyList<CallCandidate> remote, bool controlling, string expectPeerId, CancellationToken token)
    {
        if (remote.Count == 0)
        {
            throw new IOException("That peer offered no addresses to call back on.");
        }

        var way = await PunchAsync(remote, token).ConfigureAwait(false);
        if (way is null)
        {
            // Said out loud rather than hidden behind a retry: a rendezvous relay can carry the call's setup across any two
            // networks, so the way through below is the one thing still left. One of the two forwarding a port is what the
            // call needs; otherwise only a media relay would help.
            throw new IOException(
                "Could not find a way through to that peer. Setting up the call is one thing and a rendezvous relay can carry that " +
                "even across two networks; the call itself still has to connect directly, and your networks would not let it. " +
                "One of you forwarding a port is what still fixes this, until a media relay exists too.");
        }

        (Remote, Path) = (way.Value.address, way.Value.kind);
        await ShakeAsync(controlling, expectPeerId, token).ConfigureAwait(false);

        // Set only once the keys exist. Until then SendAsync drops frames without a word.
        _connected = true;
        // Silence is measured from the moment of connecting, not from zero.
        Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);
        // Runs until Dispose cancels _closing.
        _ = Task.Run(() => ReceiveLoopAsync(_closing.Token));
    }

    /// <summary>
    /// Keeps pushing keepalives at every address the other peer offered, answers its keepalives, and returns the best
    /// address whose answer echoed back this side's own random bytes.
    ///
    /// The echo is what makes an answer count: a datagram merely coming from an address proves nothing. An answer
    /// from an address that was never offered still counts, which is how a NAT's reflexive mapping is confirmed.
    /// </summary>
    private async Task<(IPEndPoint address, CandidateKind kind)?> PunchAsync(
        IReadOnlyList<CallCandidate> remote, CancellationToken token)
    {
        var targets = new List<(IPEndPoint point, CandidateKind kind)>();
        foreach (var candidate in remote)
        {
            // Candidates that cannot be parsed, or carry a port outside 1–65535, are skipped
            // without a word.
            if (IPAddress.TryParse(candidate.Address, out var address) && candidate.Port is > 0 and < 65536)
            {
                targets.Add((new IPEndPoint(address, candidate.Port), candidate.Kind));
            }
        }

        if (targets.Count == 0)
        {
            return null;
        }

        // One budget for the whole punch, sending and listening alike.
        using var giveUp = CancellationTokenSource.CreateLinkedTokenSource(token);
        giveUp.CancelAfter(PunchFor);

        var confirmed = new ConcurrentDictionary<IPEndPoint, CandidateKind>();
        // Fresh random bytes each punch. Only a pong echoing them back confirms an address.
        var mine = RandomNumberGenerator.GetBytes(8);
        var ping = Punch(TypePing, mine);

        // The sender keeps pushing on its own while the loop below listens.
        var sender = Task.Run(async () =>
        {
            while (!giveUp.IsCancellationRequested)
            {
                foreach (var (point, _) in targets)
                {
                    try
                    {
                        await _socket.SendToAsync(ping, SocketFlags.None, point, giveUp.Token).ConfigureAwait(false);
                    }
                    catch (SocketException) { /* one route being unreachable is expected - it is how you find out which way to callback on */ }
                    catch (OperationCanceledException) { return; }
                    catch (ObjectDisposedException) { return; }
                }

                try
                {
                    await Task.Delay(PunchEvery, giveUp.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, CancellationToken.None);

        var buffer = new byte[2048];
        DateTime? first = null;

        try
        {
            try
            {
                while (!giveUp.IsCancellationRequested)
                {
                    // Any IPv4 endpoint tells the receive which address family to fill in.
                    var endpoint = new IPEndPoint(IPAddress.Any, 0);
                    var received = await _socket.ReceiveFromAsync(
                        buffer, SocketFlags.None, endpoint, giveUp.Token).ConfigureAwait(false);

                    var source = (IPEndPoint)received.RemoteEndPoint!;

                    // A ping is answered even to an address that was never pushed at: the side telling us there IS a way
                    // through came in from somewhere we would not have led with, which is the whole point of a reflexive one.
                    var kind = Classify(buffer, received.ReceivedBytes);
                    if (kind == TypePing)
                    {
                        // The pong echoes back the other side's bytes, letting it confirm this
                        // address.
                        await _socket.SendToAsync(Punch(TypePong, EchoOf(buffer)), SocketFlags.None, source, giveUp.Token).ConfigureAwait(false);
                        continue;
                    }

                    // Only a pong that carries this side's own random bytes confirms a way through.
                    if (kind != TypePong || !EchoMatches(buffer, mine))
                    {
                        continue;
                    }

                    // An address that was never offered still counts, with its kind left at the default.
                    confirmed[source] = targets.FirstOrDefault(t => t.Item1.Equals(source)).Item2;
                    // The settle period starts at the first confirming pong.
                    first ??= DateTime.UtcNow;

                    // Checked only when another confirming pong arrives. If none comes, listening
                    // runs on until the 12-second budget ends.
                    if (DateTime.UtcNow - first.Value >= Settle)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { /* the shared budget elapsed - a way through is whatever arrived before it */ }
            catch (SocketException) { /* the socket failed under us - a way through is whatever arrived before it */ }
        }
        finally
        {
            // Cancelled as soon as pairing has finished rather than left to run out its twelve seconds alongside the handshake.
            giveUp.Cancel();
            try
            {
                // Waiting for the sender ensures no keepalive is in flight on the socket once the
                // handshake starts.
                await sender.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        }

        if (confirmed.IsEmpty)
        {
            return null;
        }

        // Ranked by the same priority the candidates are offered in.
        var best = confirmed
            .OrderByDescending(pair => new CallCandidate { Kind = pair.Value }.Priority)
            .First();

        Log.Info($"Call connected over its {best.Value.ToString().ToLowerInvariant()} address, via {best.Key}.");
        return (best.Key, best.Value);
    }

    /// <summary>
    /// The handshake, over datagrams instead of a stream, so its messages can be lost and have to be able to be sent again.
    ///
    /// The controlling side sends its signed proof on every round until the other's arrives, which makes a lost proof
    /// recoverable without retransmission. The other side signs the whole transcript once it has that proof and sends
    /// its answer a few times: nothing arrives after it, so a single lost copy would leave the first side waiting.
    /// </summary>
    private async Task ShakeAsync(bool controlling, string expectPeerId, CancellationToken token)
    {
        // A fresh ephemeral key per call, disposed when the handshake ends.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        var mine = new Handshake
        {
            Key = _identity.PublicKeyText,
            Ephemeral = Convert.ToBase64String(ecdh.PublicKey.ExportSubjectPublicKeyInfo()),
            Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
        };
        if (controlling)
        {
            // Only the controlling side signs up front, and only its own part. The other signs the
            // whole transcript later.
            mine.Signature = Convert.ToBase64String(_identity.Sign(Handshake.ClientPart(mine, CallProtocol.HandshakePreamble)));
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Ten seconds for the whole handshake, across every resend.
        deadline.CancelAfter(TimeSpan.FromSeconds(10));

        var buffer = new byte[16384];
        // Stays true after the first rejected handshake so each warning is logged once, not on
        // every resend.
        var ignored = false;

        Handshake theirs;
        Handshake client;
        Handshake server;
        string peerId;
        while (true)
        {
            if (controlling)
            {
                await SendHandshakeAsync(mine, deadline.Token).ConfigureAwait(false);
            }

            SocketReceiveFromResult received;
            try
            {
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                // 400 ms per round. The controlling side resends its proof at that pace.
                attempt.CancelAfter(TimeSpan.FromMilliseconds(400));
                var endpoint = new IPEndPoint(IPAddress.Any, 0);
                received = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, attempt.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!deadline.IsCancellationRequested)
            {
                continue; // the question went unanswered - send it again
            }
            catch (OperationCanceledException)
            {
                throw new IOException("That peer stopped answering while the call was being set up.");
            }
            var kind = Classify(buffer, received.ReceivedBytes);

            // A keepalive that arrived before the other side was listening can come back now.
            if (kind == TypePing)
            {
                await _socket.SendToAsync(Punch(TypePong, EchoOf(buffer)), SocketFlags.None,
                    (IPEndPoint)received.RemoteEndPoint!, deadline.Token).ConfigureAwait(false);
                continue;
            }

            if (kind != TypeHandshake)
            {
                continue;
            }

            theirs = ParseHandshake(buffer, received.ReceivedBytes)!;
            if (theirs is null || !theirs.IsWellFormed)
            {
                continue;
            }

            client = controlling ? mine : theirs;
            server = controlling ? theirs : mine;
            // The controlling side checks the answer's signature over the whole transcript. The
            // other side checks the proof over the client part.
            var signed = controlling ? Handshake.Transcript(client, server, CallProtocol.HandshakePreamble) : Handshake.ClientPart(theirs, CallProtocol.HandshakePreamble);

            if (!Identity.Verify(theirs.Key, signed, theirs.Signature))
            {
                if (!ignored)
                {
                    Log.Warn("A call handshake did not verify and was ignored - someone may be in the middle.");
                }
                ignored = true;
                continue;
            }

            peerId = Identity.PeerIdFor(theirs.Key);
            // An empty expectPeerId accepts any handshake that verifies. The peer id compare
            // ignores case.
            if (expectPeerId.Length > 0 && !string.Equals(peerId, expectPeerId, StringComparison.OrdinalIgnoreCase))
            {
                if (!ignored)
                {
                    Log.Warn("A call handshake came from somebody other than who was called, and was ignored.");
                }
                ignored = true;
                continue;
            }

            break;
        }

        if (!controlling)
        {
            // Signed over the transcript with the other side as client, which is the order the
            // controlling side checks.
            mine.Signature = Convert.ToBase64String(_identity.Sign(Handshake.Transcript(theirs, mine, CallProtocol.HandshakePreamble)));
            // Five copies, 30 ms apart, because nothing follows that would show one was lost.
            for (var i = 0; i < 5; i++)
            {
                await SendHandshakeAsync(mine, deadline.Token).ConfigureAwait(false);
                await Task.Delay(30, deadline.Token).ConfigureAwait(false);
            }
        }

        RemotePeerId = peerId;
        RemoteKey = theirs.Key;

        var (send, receive) = Keys(ecdh, theirs.Ephemeral, client, server);
        // Both sides derive the same pair. The controlling side seals with the first half and the
        // other side with the second, so each opens with the other's.
        _sealing = new AesGcm(controlling ? send : receive, TagBytes);
        _opening = new AesGcm(controlling ? receive : send, TagBytes);
    }

    private async Task SendHandshakeAsync(Handshake handshake, CancellationToken token)
    {
        if (Remote is null)
        {
            return;
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(handshake, AppPaths.Json);
        // Magic, type, then the JSON body. Handshakes carry no call tag and are not sealed.
        var datagram = new byte[5 + body.Length];
        Magic.CopyTo(datagram, 0);
        datagram[4] = TypeHandshake;
        body.CopyTo(datagram, 5);

        try
        {
            await _socket.SendToAsync(datagram, SocketFlags.None, Remote, token).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            // One lost question is the whole shake's retry.
        }
    }

    private static Handshake? ParseHandshake(byte[] buffer, int length)
    {
        try
        {
            // Classify has already ensured at least five bytes, so the slice is never negative.
            return JsonSerializer.Deserialize<Handshake>(buffer.AsSpan(5, length - 5), AppPaths.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static (byte[] send, byte[] receive) Keys(ECDiffieHellman mine, string theirEphemeral, Handshake client, Handshake server, string preamble = CallProtocol.HandshakePreamble)
    {
        using var theirs = ECDiffieHellman.Create();
        try
        {
            theirs.ImportSubjectPublicKeyInfo(Convert.FromBase64String(theirEphemeral), out _);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new IOException("That peer's handshake key could not be read.");
        }

        var secret = mine.DeriveKeyFromHash(theirs.PublicKey, HashAlgorithmName.SHA256);
        // 64 bytes, with the client's nonce as salt and the transcript as info, split into two
        // 32-byte keys.
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 64, Convert.FromBase64String(client.Nonce), Handshake.Transcript(client, server, preamble));
        return (keys[..32], keys[32..]);
    }

    public async Task SendAsync(MediaKind kind, uint frameId, uint timestamp, byte[] payload, CancellationToken token)
    {
        if (!_connected || _sealing is null || Remote is null)
        {
            return;
        }

        // 1087 bytes of payload per datagram. A 3000-byte frame goes as 3 pieces of 1087, 1087 and
        // 826. An empty payload still goes as one piece.
        var room = MaxPayloadBytes - MediaHeaderBytes;
        var count = Math.Max(1, (payload.Length + room - 1) / room);
        // The count is written as two bytes, so at most 65535 pieces.
        if (count > ushort.MaxValue)
        {
            throw new IOException("That frame is too large to send.");
        }

        for (var index = 0; index < count; index++)
        {
            var at = index * room;
            var size = Math.Min(room, payload.Length - at);
            // Starts at 0 and is unique for every datagram of every kind. It is both the replay
            // number and the nonce.
            var seq = (ulong)(Interlocked.Increment(ref _sent) - 1);

            var datagram = SealFragment(kind, frameId, timestamp, payload, at, size, index, count, seq);
            try
            {
                await _socket.SendToAsync(datagram, SocketFlags.None, Remote, token).ConfigureAwait(false);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { break; }
        }
    }

    private byte[] SealFragment(MediaKind kind, uint frameId, uint timestamp, byte[] payload, int at, int size, int index, int count, ulong seq)
    {
        var plain = new byte[MediaHeaderBytes + size];
        plain[0] = (byte)kind;
        BinaryPrimitives.WriteUInt32BigEndian(plain.AsSpan(1), timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(plain.AsSpan(5), frameId);
        BinaryPrimitives.WriteUInt16BigEndian(plain.AsSpan(9), (ushort)index);
        BinaryPrimitives.WriteUInt16BigEndian(plain.AsSpan(11), (ushort)count);
        payload.AsSpan(at, size).CopyTo(plain.AsSpan(MediaHeaderBytes));

        var datagram = new byte[OuterHeaderBytes + plain.Length + TagBytes];
        Magic.CopyTo(datagram, 0);
        datagram[4] = TypeMedia;
        BinaryPrimitives.WriteUInt64BigEndian(datagram.AsSpan(5), seq);

        // The outer header is associated data, so a changed type or sequence fails to open.
        _sealing!.Encrypt(Nonce(seq), plain, datagram.AsSpan(OuterHeaderBytes, plain.Length), datagram.AsSpan(OuterHeaderBytes + plain.Length, TagBytes), datagram.AsSpan(0, OuterHeaderBytes));
        return datagram;
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        // The largest media datagram is 13 + 1100 + 16 = 1129 bytes, well inside this buffer.
        var buffer = new byte[2048];
        while (!token.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                var endpoint = new IPEndPoint(IPAddress.Any, 0);
                received = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            var source = (IPEndPoint)received.RemoteEndPoint!;
            var kind = Classify(buffer, received.ReceivedBytes);

            if (kind == TypePing)
            {
                try
                {
                    await _socket.SendToAsync(Punch(TypePong, EchoOf(buffer)), SocketFlags.None, source, token).ConfigureAwait(false);
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { break; }
                continue;
            }

            if (kind != TypeMedia)
            {
                continue;
            }

            // Opened before admission, so a datagram that fails to decrypt can never move the
            // replay window or Remote.
            var plain = Open(buffer, received.ReceivedBytes);
            if (plain is null)
            {
                continue; // not for this call, or tampered with - dropped silently either way
            }
            var seq = BinaryPrimitives.ReadUInt64BigEndian(buffer.AsSpan(5));

            // Admitted by what decrypted rather than by where it came from: a NAT can lawfully move a peer's outward port, and the peer is never
            // told its new one - without this the other end of a live call sends to an address the NAT no longer honours and nothing is heard again.
            if (!_replays.Admit(seq, out var moved))
            {
                continue; // one that has already been heard once is not heard twice
            }

            // Only a datagram newer than all before it can move Remote. A late or duplicated one
            // from an old address cannot.
            if (moved && !source.Equals(Remote))
            {
                Log.Info($"The far end of the call moved to {source}.");
                Remote = source;
            }

            Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);
            Absorb(plain);
        }
    }

    private byte[]? Open(byte[] buffer, int length)
    {
        if (_opening is null)
        {
            return null;
        }

        // At least 42 bytes: both headers and the tag, with no media body.
        if (length < OuterHeaderBytes + MediaHeaderBytes + TagBytes)
        {
            return null;
        }

        var seq = BinaryPrimitives.ReadUInt64BigEndian(buffer.AsSpan(5));
        var cipherLength = length - OuterHeaderBytes - TagBytes;
        var plain = new byte[cipherLength];

        try
        {
            _opening.Decrypt(Nonce(seq), buffer.AsSpan(OuterHeaderBytes, cipherLength), buffer.AsSpan(OuterHeaderBytes + cipherLength, TagBytes), plain, buffer.AsSpan(0, OuterHeaderBytes));
        }
        catch (CryptographicException)
        {
            return null;
        }

        return plain;
    }

    private void Absorb(byte[] plain)
    {
        var kind = (MediaKind)plain[0];
        var timestamp = BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(1));
        var frameId = BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(5));
        var index = BinaryPrimitives.ReadUInt16BigEndian(plain.AsSpan(9));
        var count = BinaryPrimitives.ReadUInt16BigEndian(plain.AsSpan(11));
        var piece = plain.AsSpan(MediaHeaderBytes).ToArray();

        // A piece claiming zero pieces, or an index past the count, is dropped.
        if (count == 0 || index >= count)
        {
            return;
        }

        if (count == 1)
        {
            Received?.Invoke(new MediaFrame { Kind = kind, FrameId = frameId, Timestamp = timestamp, Payload = piece });
            return;
        }

        // A piece whose count disagrees with the frame already being gathered discards the whole
        // frame.
        var assembly = _partial.GetOrAdd(frameId, _ => new Reassembly(count));
        if (assembly.Pieces.Length != count)
        {
            _partial.TryRemove(frameId, out _);
            return;
        }

        byte[]? whole = null;
        lock (assembly)
        {
            // The first copy of a piece is kept.
            assembly.Pieces[index] ??= piece;
            if (assembly.Pieces.All(p => p is not null))
            {
                // Pieces are joined in index order, whatever order they arrived in.
                whole = assembly.Pieces.SelectMany(p => p!).ToArray();
            }
        }

        if (whole is not null)
        {
            _partial.TryRemove(frameId, out _);
            Received?.Invoke(new MediaFrame { Kind = kind, FrameId = frameId, Timestamp = timestamp, Payload = whole });
        }

        // Stale frames are swept each time a piece arrives, so with nothing arriving none are
        // swept.
        var cutoff = DateTime.UtcNow - ReassemblyWindow;
        foreach (var pair in _partial)
        {
            if (pair.Value.Started < cutoff)
            {
                _partial.TryRemove(pair.Key, out _);
            }
        }
    }

    /// <summary>Names the datagram - a keepalive, the pong that echoes one back, a handshake or media. 0 is nothing.
    /// A keepalive or pong only counts when it carries this call's tag.</summary>
    private byte Classify(byte[] buffer, int length)
    {
        if (length < 5 || !buffer.AsSpan(0, 4).SequenceEqual(Magic))
        {
            return 0;
        }

        var kind = buffer[4];
        if (kind is TypePing or TypePong)
        {
            // Ping and pong must be full length and carry this call's tag. Another call's
            // keepalive reads as nothing.
            if (length < PunchBytes || !buffer.AsSpan(5, TagBytes).SequenceEqual(_callTag))
            {
                return 0;
            }

            return kind;
        }

        // Handshake and media carry no tag. Media from another call fails to open instead.
        return kind is TypeHandshake or TypeMedia ? kind : (byte)0;
    }

    /// <summary>
    /// A keepalive or its answer, carrying the call's tag so that a packet for another call is not answered at all.
    /// </summary>
    private byte[] Punch(byte type, byte[] echo)
    {
        var datagram = new byte[PunchBytes];
        Magic.CopyTo(datagram, 0);
        datagram[4] = type;
        _callTag.CopyTo(datagram, 5);
        echo.CopyTo(datagram, EchoAt);
        return datagram;
    }

    private static byte[] EchoOf(byte[] buffer) => buffer.AsSpan(EchoAt, 8).ToArray();

    private static bool EchoMatches(byte[] buffer, byte[] mine) => buffer.AsSpan(EchoAt, 8).SequenceEqual(mine);

    private static byte[] Nonce(ulong sequence)
    {
        // 12 bytes: four zeros, then the sequence big-endian.
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), sequence);
        return nonce;
    }

    /// <summary>
    /// Which sequence numbers have already been heard. The path can duplicate as well as reorder, so without this a
    /// datagram that arrives twice would be played back twice.
    /// One window shared by every kind rather than one per kind: the other end's streams draw on
    /// the same sequence, so the same packet cannot be heard under one kind and again under the other.
    /// </summary>
    internal sealed class ReplayWindow
    {
        /// <summary>
        /// 64 sequence numbers are tracked, counting back from the highest. With highest 100, 37 is
        /// still tracked and 36 is refused.
        /// </summary>
        private const int Width = 64;

        private ulong _highest;
        private ulong _seen;
        private bool _started;

        public bool Admit(ulong seq, out bool newest)
        {
            newest = false;

            // The newest sequence so far moves the window forward.
            if (!_started || seq > _highest)
            {
                // The first number seen counts as a jump of a full window, which clears the
                // bitmap.
                var shift = _started ? seq - _highest : Width;
                // Bit 0 is the highest. Example: highest 10 and 12 arrives, so the bits shift by 2
                // and bit 0 is set. A jump of 64 or more starts over.
                _seen = shift >= Width ? 1 : (_seen << (int)shift) | 1;
                _highest = seq;
                _started = true;
                newest = true;
                return true;
            }

            var behind = _highest - seq;
            if (behind >= Width)
            {
                return false; // older than anything still being watched for
            }

            var bit = 1UL << (int)behind;
            if ((_seen & bit) != 0)
            {
                return false; // a retransmission, or a path that delivered it twice
            }

            _seen |= bit;
            return true;
        }
    }

    private sealed class Reassembly(int count)
    {
        public DateTime Started { get; } = DateTime.UtcNow;
        public byte[]?[] Pieces { get; } = new byte[count][];
    }

    public void Dispose()
    {
        // Cancelled first, so the receive loop stops before the socket under it is disposed.
        _closing.Cancel();
        _sealing?.Dispose();
        _opening?.Dispose();
        _socket.Dispose();
        _closing.Dispose();
    }
}
