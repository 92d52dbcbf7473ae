using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace VideoPhonePeer.Services;

/// <summary>
/// Finds the address other people can reach this machine at - the answer to
/// "how does someone knock on my door when the door is not on my network".
///
/// Behind a router (NAT) the address a machine knows for itself is a private LAN
/// address that nobody outside can reach. STUN (RFC 5389) asks a public server
/// "what address did my packet show up from" - which is the address the router
/// hands out for this socket.
///
/// This module knows nothing about calls. It asks, and hands back what someone else
/// said about us - no computer can report its own public address, since it does not
/// know the one its router invented.
/// </summary>
public static class Stun
{
    // Public STUN servers, tried in order.
    public static (string Host, int Port)[] Servers { get; internal set; } =
    {
        ("stun.cloudflare.com", 3478),
    };

    // Per server. Short, because a firewall that quietly blocks STUN must degrade
    // to "local addresses only" rather than a visible hang.
    public static readonly TimeSpan PerServer = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Values fixed by RFC 5389; a server ignores a request that does not carry the magic cookie.
    /// </summary>
    private const int BindingRequest = 0x0001;
    private const int BindingResponse = 0x0101;
    private const uint MagicCookie = 0x2112A442;
    private const int AttrMappedAddress = 0x0001;
    private const int AttrXorMappedAddress = 0x0020;

    /// <summary>
    /// The public address of <paramref name="socket"/> as the internet sees it:
    /// "we heard you from <c>X</c>" is what a STUN server is for. Only another
    /// machine can witness that address. Null when every server was silent (no
    /// internet, or a firewall drops STUN): the caller falls back to local addresses.
    /// </summary>
    public static async Task<IPEndPoint?> PublicEndPointAsync(Socket socket, CancellationToken token)
    {
        foreach (var (host, port) in Servers)
        {
            try
            {
                var found = await AskAsync(socket, host, port, token).ConfigureAwait(false);
                if (found != null) return found;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                // This server did not answer in time / at all; the next one may.
            }
        }
        Log.Warn("No STUN server answered, so this call can only use local addresses.");
        return null;
    }

    private static async Task<IPEndPoint?> AskAsync(Socket socket, string host, int port, CancellationToken token)
    {
        // Resolve here rather than letting the very first SendTo fail.
        var addresses = await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false);
        IPEndPoint? server = null;
        // A v4 socket cannot send to a v6 address, so pick one that matches.
        foreach (var candidate in addresses)
        {
            // The first address in the socket's family wins. If there is none, null sends the
            // search on to the next server.
            if (candidate.AddressFamily != socket.AddressFamily) continue;
            server = new IPEndPoint(candidate, port);
            break;
        }
        if (server == null) return null;

        var transaction = RandomNumberGenerator.GetBytes(12);
        // A 20-byte header with no body: type (2), length (2), cookie (4), transaction id (12).
        var request = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), 0);          // no attributes
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        transaction.CopyTo(request.AsSpan(8));

        await socket.SendToAsync(request, SocketFlags.None, server, token).ConfigureAwait(false);

        // The socket is shared for discovery traffic as well, so a response may not
        // be the next datagram - read until the deadline passes.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The deadline covers the whole wait, so unrelated datagrams never extend it. Its expiry
        // throws OperationCanceledException, which the caller treats as this server failing.
        deadline.CancelAfter(PerServer);
        var buffer = new byte[512];
        while (!deadline.IsCancellationRequested)
        {
            // ReceiveFromAsync needs an endpoint in the socket's own address family.
            var sender = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, sender, deadline.Token).ConfigureAwait(false);

            var found = Parse(buffer.AsSpan(0, received.ReceivedBytes), transaction);
            if (found != null) return found;
            // Not ours (discovery broadcasts share this socket) - keep looking.
        }
        return null;
    }

    /// <summary>
    /// Parse a STUN Binding response and return the reflexive address, or null if
    /// this is not the response to the transaction we sent.
    /// </summary>
    internal static IPEndPoint? Parse(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> transaction)
    {
        if (packet.Length < 20) return null;
        if (BinaryPrimitives.ReadUInt16BigEndian(packet) != BindingResponse) return null;
        if (BinaryPrimitives.ReadUInt32BigEndian(packet[4..]) != MagicCookie) return null;
        // A matching transaction id rejects stale responses and discovery traffic.
        if (!packet[8..20].SequenceEqual(transaction)) return null;

        var length = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        // A declared length past the packet end is refused; bytes after the declared length are
        // ignored.
        if (20 + length > packet.Length) return null;

        var offset = 20;
        var end = 20 + length;
        // Each attribute needs at least its 4-byte type and length header.
        while (offset + 4 <= end)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var valueLength = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            var valueOffset = offset + 4;
            if (valueOffset + valueLength > end) return null;

            // XOR-MAPPED-ADDRESS is the one a modern server sends; MAPPED-ADDRESS is
            // accepted for the rare one that does not.
            if (type is AttrMappedAddress or AttrXorMappedAddress)
            {
                // Bytes 4 to 19 are the cookie followed by the transaction id, the XOR key for an
                // IPv6 address.
                var address = Address(packet.Slice(valueOffset, valueLength), packet.Slice(4, 16), xored: type == AttrXorMappedAddress);
                if (address != null) return address;
            }

            // Attributes are padded to a 4-byte boundary.
            offset = valueOffset + ((valueLength + 3) & ~3);
        }
        return null;
    }

    // IPv4: family(0x01) port(2) address(4). IPv6: family(0x02) port(2) address(16).
    // With XOR-MAPPED-ADDRESS the port and address are XORed with the magic cookie
    // (and, for IPv6, the transaction id) so that a NAT inspecting the payload
    // cannot "helpfully" rewrite the address it finds there - the reason the
    // unobfuscated attribute is obsolete.
    private static IPEndPoint? Address(ReadOnlySpan<byte> attribute, ReadOnlySpan<byte> cookieAndTransaction, bool xored)
    {
        if (attribute.Length < 4) return null;
        // attribute[0] is a reserved byte.
        var family = attribute[1];
        var port = BinaryPrimitives.ReadUInt16BigEndian(attribute[2..]);

        var bytes = attribute[4..].ToArray();
        if (family == 0x01 && bytes.Length < 4) return null;
        if (family == 0x02 && bytes.Length < 16) return null;
        if (family is not (0x01 or 0x02)) return null;

        if (xored)
        {
            // The port is XORed with the cookie's top 16 bits, 0x2112.
            port ^= (ushort)(MagicCookie >> 16);
            // An IPv4 address is XORed with the 4 cookie bytes; an IPv6 address uses all 16 bytes
            // of cookie and transaction id.
            for (var i = 0; i < bytes.Length && i < cookieAndTransaction.Length; i++)
                bytes[i] ^= cookieAndTransaction[i];
        }

        var addressLength = family == 0x01 ? 4 : 16;
        // Any bytes beyond the address length are ignored.
        return new IPEndPoint(new IPAddress(bytes.AsSpan(0, addressLength)), port);
    }

    /// <summary>Every IPv4 address this machine could be reached at on a local network.</summary>
    public static IPAddress[] LocalAddresses()
    {
        var found = new List<IPAddress>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork) continue;   // IPv4 only for now
                    if (IPAddress.IsLoopback(address)) continue;
                    var bytes = address.GetAddressBytes();
                    if (bytes is [169, 254, ..]) continue;   // APIPA - not a real network
                    found.Add(address);
                }
            }
        }
        catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException or PlatformNotSupportedException)
        {
            Log.Warn($"Could not list this machine's addresses: {ex.Message}");
        }
        // Empty when nothing qualifies or when the interfaces could not be listed.
        return found.ToArray();
    }
}
