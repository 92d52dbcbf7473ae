// Stand-in for a public STUN server (Stun.Servers): answers a binding request with the address
// the request came from, as XOR-MAPPED-ADDRESS (RFC 5389).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace VideoPhonePeer.Stubs;

public sealed class StunServer : IDisposable
{
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingResponse = 0x0101;
    private const uint MagicCookie = 0x2112A442;
    private const ushort XorMappedAddress = 0x0020;

    private readonly UdpClient _udp;

    public StunServer(int port = 0)
    {
        // Bound to loopback only, so only this machine can reach it, unlike a public server.
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = AnswerAsync();
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    private async Task AnswerAsync()
    {
        while (true)
        {
            UdpReceiveResult asked;
            try { asked = await _udp.ReceiveAsync(); }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { return; }

            var request = asked.Buffer;
            if (request.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(request) != BindingRequest
                || BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(4)) != MagicCookie) continue;
            var from = asked.RemoteEndPoint;
            // Requests from IPv6 get no answer here; a public server answers them with an IPv6
            // mapped address.
            if (from.AddressFamily != AddressFamily.InterNetwork) continue;

            var response = new byte[20 + 12];
            BinaryPrimitives.WriteUInt16BigEndian(response, BindingResponse);
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), 12);
            request.AsSpan(4, 16).CopyTo(response.AsSpan(4));   // the cookie and the asker's transaction
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(20), XorMappedAddress);
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(22), 8);
            response[25] = 0x01;                                 // IPv4
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(26), (ushort)(from.Port ^ (MagicCookie >> 16)));
            var address = from.Address.GetAddressBytes();
            for (var i = 0; i < 4; i++) response[28 + i] = (byte)(address[i] ^ response[4 + i]);

            try { await _udp.SendAsync(response, from); }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { return; }
        }
    }

    public void Dispose() => _udp.Dispose();
}
