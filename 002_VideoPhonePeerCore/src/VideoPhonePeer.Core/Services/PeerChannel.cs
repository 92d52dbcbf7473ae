using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// One conversation with another peer over TCP: who is at the other end is proved before a
/// word is said, and every word after that is sealed. The handshake is the one a call makes
/// over UDP (<see cref="CallLink"/>): each side sends its identity key, an ephemeral key and a
/// nonce; the dialler signs its own part, the answerer signs the whole transcript, and the
/// session keys come from the ephemeral keys, so nobody who merely saw the keys can read on.
///
/// Each frame is a four-byte length and then JSON; after the handshake the JSON is sealed with
/// AES-GCM under a counter, so a frame cannot be replayed, dropped or moved unnoticed.
/// </summary>
public sealed class PeerChannel : IDisposable
{
    // A one-minute voice message, as base64 inside a request inside a signed envelope, fits with room to spare.
    private const int MaxFrameBytes = 8 * 1024 * 1024;
    private const int TagBytes = 16;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private AesGcm? _sealing, _opening;
    private ulong _sent, _received;

    private PeerChannel(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    /// <summary>The id of the key that proved itself at the other end.</summary>
    public string RemotePeerId { get; private set; } = "";

    public static async Task<PeerChannel> DialAsync(string host, int port, Identity identity,
                                                    TimeSpan timeout, CancellationToken cancel = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(timeout);
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, deadline.Token).ConfigureAwait(false);
            var channel = new PeerChannel(client);
            await channel.ShakeAsync(identity, dialling: true, deadline.Token).ConfigureAwait(false);
            return channel;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public static async Task<PeerChannel> AcceptAsync(TcpClient client, Identity identity, CancellationToken token)
    {
        var channel = new PeerChannel(client);
        await channel.ShakeAsync(identity, dialling: false, token).ConfigureAwait(false);
        return channel;
    }

    private async Task ShakeAsync(Identity identity, bool dialling, CancellationToken token)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var mine = new Handshake
        {
            Key = identity.PublicKeyText,
            Ephemeral = Convert.ToBase64String(ecdh.PublicKey.ExportSubjectPublicKeyInfo()),
            Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
        };

        Handshake theirs;
        if (dialling)
        {
            mine.Signature = Convert.ToBase64String(identity.Sign(Handshake.ClientPart(mine)));
            await WriteFrameAsync(JsonSerializer.SerializeToUtf8Bytes(mine, AppPaths.Json), token).ConfigureAwait(false);
            theirs = await ReadHandshakeAsync(token).ConfigureAwait(false);
            Check(theirs, Handshake.Transcript(mine, theirs));
        }
        else
        {
            theirs = await ReadHandshakeAsync(token).ConfigureAwait(false);
            Check(theirs, Handshake.ClientPart(theirs));
            mine.Signature = Convert.ToBase64String(identity.Sign(Handshake.Transcript(theirs, mine)));
            await WriteFrameAsync(JsonSerializer.SerializeToUtf8Bytes(mine, AppPaths.Json), token).ConfigureAwait(false);
        }

        // Derived as a call's are (CallLink.Keys), under this protocol's preamble: one key each
        // way, the first carrying what the dialler says.
        var (client, server) = dialling ? (mine, theirs) : (theirs, mine);
        var (send, receive) = CallLink.Keys(ecdh, theirs.Ephemeral, client, server, Handshake.PeerPreamble);
        _sealing = new AesGcm(dialling ? send : receive, TagBytes);
        _opening = new AesGcm(dialling ? receive : send, TagBytes);
        RemotePeerId = Identity.PeerIdFor(theirs.Key);
    }

    private async Task<Handshake> ReadHandshakeAsync(CancellationToken token)
    {
        try
        {
            return JsonSerializer.Deserialize<Handshake>(await ReadFrameAsync(token).ConfigureAwait(false), AppPaths.Json)
                   ?? throw new IOException("That peer did not introduce itself.");
        }
        catch (JsonException)
        {
            throw new IOException("That peer did not introduce itself.");
        }
    }

    /// <summary>A handshake whose signature does not verify ends the conversation there.</summary>
    private static void Check(Handshake theirs, byte[] signed)
    {
        if (!theirs.IsWellFormed || !Identity.Verify(theirs.Key, signed, theirs.Signature))
            throw new IOException("That peer could not prove who it is.");
    }

    public async Task WriteAsync<T>(T value, CancellationToken token = default)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, AppPaths.Json);
        var frame = new byte[plain.Length + TagBytes];
        _sealing!.Encrypt(Nonce(_sent++), plain, frame.AsSpan(0, plain.Length), frame.AsSpan(plain.Length));
        await WriteFrameAsync(frame, token).ConfigureAwait(false);
    }

    public async Task<T?> ReadAsync<T>(CancellationToken token = default)
    {
        var frame = await ReadFrameAsync(token).ConfigureAwait(false);
        if (frame.Length < TagBytes) throw new IOException("That peer sent something unreadable.");
        var plain = new byte[frame.Length - TagBytes];
        try
        {
            _opening!.Decrypt(Nonce(_received++), frame.AsSpan(0, plain.Length), frame.AsSpan(plain.Length), plain);
            return JsonSerializer.Deserialize<T>(plain, AppPaths.Json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            throw new IOException("That peer sent something unreadable.");
        }
    }

    private async Task WriteFrameAsync(byte[] body, CancellationToken token)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
        await _stream.WriteAsync(length, token).ConfigureAwait(false);
        await _stream.WriteAsync(body, token).ConfigureAwait(false);
    }

    private async Task<byte[]> ReadFrameAsync(CancellationToken token)
    {
        var length = new byte[4];
        await _stream.ReadExactlyAsync(length, token).ConfigureAwait(false);
        var size = BinaryPrimitives.ReadInt32BigEndian(length);
        if (size is < 0 or > MaxFrameBytes) throw new IOException("That peer sent a frame too large to take.");
        var body = new byte[size];
        await _stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        return body;
    }

    private static byte[] Nonce(ulong counter)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    public void Dispose()
    {
        _sealing?.Dispose();
        _opening?.Dispose();
        _client.Dispose();
    }
}
