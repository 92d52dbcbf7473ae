// Stand-in for the product's rendezvous server (AppSettings.DefaultRendezvousUrl), written from
// its callers RendezvousClient and GroupFinder. It relays call signals to peers that announced
// themselves and keeps the sealed addresses groups are placed under; it can read neither a call
// nor where a group is.
using System.Globalization;
using System.Net;
using System.Text;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Stubs;

public sealed class RendezvousServer : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _keys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<(CallSignal Signal, DateTime Until)>> _held = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, string>> _placed = new(StringComparer.Ordinal);
    private WebApplication? _app;

    /// <summary>The base address to put in the RendezvousUrl setting.</summary>
    public string Url { get; private set; } = "";

    public static async Task<RendezvousServer> StartAsync(int port = 0, string basePath = "/rendezvous")
    {
        var server = new RendezvousServer();
        var (app, address) = await LocalWeb.StartAsync(port, web =>
        {
            var api = web.MapGroup(basePath);
            api.MapPost(RendezvousProtocol.AnnouncePath, (AnnounceRequest request, HttpContext http) => server.Announce(request, http));
            api.MapPost(RendezvousProtocol.SignalPath, (RelayRequest request) => server.Hold(request.Signal));
            api.MapGet(RendezvousProtocol.PollPath, (string peerId, string sent, string signature) => server.Poll(peerId, sent, signature));
            api.MapPost(GroupLookup.PlacePath, (GroupPlaceRequest request) => server.Place(request));
            api.MapPost(GroupLookup.FindPath, (GroupFindRequest request) => server.Find(request));
        });
        server._app = app;
        server.Url = address + basePath;
        return server;
    }

    private AnnounceReply Announce(AnnounceRequest request, HttpContext http)
    {
        if (!Identity.Verify(request.InstallKey, request.SignedBytes(), request.Signature)
            || Identity.PeerIdFor(request.InstallKey) != request.PeerId)
            return new AnnounceReply { Message = "That announcement was not signed by the peer it names." };

        lock (_gate) _keys[request.PeerId] = request.InstallKey;
        return new AnnounceReply
        {
            Ok = true,
            SeenAddress = http.Connection.RemoteIpAddress?.ToString() ?? "",
            SeenPort = http.Connection.RemotePort,
        };
    }

    private RelayReply Hold(CallSignal signal)
    {
        lock (_gate)
        {
            if (!_keys.ContainsKey(signal.ToPeerId))
                return new RelayReply { Message = "Nobody by that id has been here." };
            if (!_held.TryGetValue(signal.ToPeerId, out var waiting)) _held[signal.ToPeerId] = waiting = new();
            waiting.Add((signal, DateTime.UtcNow + RendezvousProtocol.HoldFor));
        }
        return new RelayReply { Ok = true };
    }

    private PollReply Poll(string peerId, string sent, string signature)
    {
        string? key;
        lock (_gate) _keys.TryGetValue(peerId, out key);
        var proof = Encoding.UTF8.GetBytes($"{RendezvousProtocol.PollPreamble}\npeer={peerId}\nsent={sent}\n");
        if (key is null || !Identity.Verify(key, proof, signature))
            return new PollReply { Message = "That poll was not signed by the peer it names." };
        if (!DateTimeOffset.TryParse(sent, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when)
            || (DateTimeOffset.UtcNow - when).Duration() > RendezvousProtocol.PollWindow)
            return new PollReply { Message = "That poll is out of date." };

        lock (_gate)
        {
            var waiting = _held.Remove(peerId, out var held) ? held : new();
            return new PollReply { Ok = true, Signals = waiting.Where(w => w.Until > DateTime.UtcNow).Select(w => w.Signal).ToList() };
        }
    }

    private GroupFinderReply Place(GroupPlaceRequest request)
    {
        if (!Identity.Verify(request.InstallKey, request.SignedBytes(), request.Signature))
            return new GroupFinderReply { Message = "That place was not signed by whoever sent it." };
        lock (_gate)
        {
            if (!_placed.TryGetValue(request.Lookup, out var groups)) _placed[request.Lookup] = groups = new(StringComparer.Ordinal);
            groups[request.GroupId] = request.Sealed;
        }
        return new GroupFinderReply { Ok = true };
    }

    private GroupFindReply Find(GroupFindRequest request)
    {
        lock (_gate)
            return new GroupFindReply
            {
                Ok = true,
                Sealed = _placed.TryGetValue(request.Lookup, out var groups) ? groups.Values.ToList() : new(),
            };
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
