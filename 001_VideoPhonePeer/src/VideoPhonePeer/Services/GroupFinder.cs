using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// Finds a group somebody has put on the rendezvous server, just by typing its code - so
/// nobody is asked for anybody's address.
///
/// The owner places each of their groups that has a code every `GroupLookup.PlaceEvery`.
/// The code is never sent, only the lookup it derives, and the address travels sealed
/// under a key that only the code gives.
/// </summary>
public sealed class GroupFinder
{
    /// <summary>
    /// One ten-second limit serves the router query, the STUN exchange and each request to the
    /// rendezvous server.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private const string NothingFound =
        "No group with that code is online right now. Check the code, and that whoever started " +
        "the group has Video Phone Peer running with \"Ask my router to open the way in\" on.";

    private readonly IMainTimer _timer;

    /// <summary>
    /// Keeps a timer tick from starting a second placing pass while an earlier one is still waiting
    /// on the network.
    /// </summary>
    private bool _placing;

    public GroupFinder(SettingsStore settings, Identity identity,
                       GroupRegistry groups, PeerService peers, IMainThread main)
    {
        _settings = settings;
        _identity = identity;
        _registry = groups;
        _peers = peers;
        _timer = main.CreateTimer(GroupLookup.PlaceEvery, () => _ = RoundAsync());
    }

    private readonly SettingsStore _settings;
    private readonly Identity _identity;
    private readonly GroupRegistry _registry;
    private readonly PeerService _peers;

    /// <summary>
    /// The address to place groups under instead of the one worked out for this machine.
    /// `null` in the product.
    /// </summary>
    public string? HostOverride { get; set; }

    /// <summary>
    /// One round runs at once rather than waiting a whole PlaceEvery for the first tick.
    /// </summary>
    public void Start() { _timer.Start(); RoundAsync(); }
    public void Stop() => _timer.Stop();

    /// <summary>
    /// Places this machine's own groups, then looks for the owners of the others.
    /// </summary>
    private async Task RoundAsync()
    {
        await PlaceAsync();
        // A copy, so a group added or removed while a round awaits does not disturb the loop.
        foreach (var group in _registry.Groups.ToList())
            await ReconnectAsync(group);
    }

    public async Task PlaceAsync()
    {
        var settings = _settings.Current;
        // Placing is pointless unless others can reach this machine, so nothing is sent otherwise.
        if (_placing || !Configured || !settings.ReachableFromInternet) return;

        var owned = _registry.Groups
            .Where(g => string.Equals(g.OwnerKey, _identity.PublicKeyText, StringComparison.Ordinal)
                     && g.Code.Length > 0).ToList();
        if (owned.Count == 0) return;

        _placing = true;
        try
        {
            // Asked again with every pass, since a router may have changed it.
            var host = HostOverride ?? await PublicAddressAsync();
            if (host.Length == 0)
            {
                Log.Warn("Could not work out this machine's internet address, so nobody " +
                         "elsewhere can find the group by its code.");
                return;
            }

            foreach (var group in owned)
            {
                // The derivation runs off the thread this round was started on, so that thread is
                // not held up while it works.
                var (lookup, key) = await Task.Run(() => GroupLookup.Derive(group.Code));
                var request = new GroupPlaceRequest
                {
                    InstallKey = _identity.PublicKeyText, GroupId = group.GroupId,
                    Nonce = group.Nonce, Lookup = lookup,
                    Sealed = GroupLookup.Seal(key, lookup, host, settings.CallPort),
                    IssuedUtc = DateTimeOffset.UtcNow
                };
                // The signature is set last because SignedBytes covers the other fields. Changing
                // any of them afterwards would break it.
                request.Signature = Convert.ToBase64String(_identity.Sign(request.SignedBytes()));

                // An unreachable server comes back as null and is already logged in PostAsync.
                // Only an explicit refusal is logged here.
                if (await PostAsync<GroupPlaceRequest, GroupFinderReply>(GroupLookup.PlacePath, request)
                    is { Ok: false } refused)
                    Log.Warn($"Could not say where {group.Name} is: {refused.Message}");
            }
        }
        finally { _placing = false; }
    }

    /// <summary>
    /// A group somebody has put under a code. Worked out here rather than on the server,
    /// which is the whole of why that server cannot read what it is asked about.
    /// </summary>
    public async Task<GroupFindReply> FindAsync(string code)
    {
        if (!Configured)
            return new GroupFindReply
            {
                Message = "Finding a group by its code needs the rendezvous server, which is " +
                          "switched off in Settings. Type their address instead."
            };

        // Trimmed so stray spaces around a typed code do not change the lookup.
        var (lookup, sealKey) = await Task.Run(() => GroupLookup.Derive(code.Trim()));
        var reply = await PostAsync<GroupFindRequest, GroupFindReply>(
            GroupLookup.FindPath, new GroupFindRequest { Lookup = lookup });
        if (reply == null)
            return new GroupFindReply
            {
                Message = "The rendezvous server could not be reached to find the group. Check " +
                          "the internet connection, or type their address instead."
            };

        // A sealed entry this key does not open belongs to somebody else's attempt at the
        // same lookup, and is dropped rather than failed over.
        reply.Addresses = (reply.Sealed ?? new List<string>())
            .Select(s => GroupLookup.Open(sealKey, lookup, s))
            .OfType<GroupAddress>()
            .ToList();

        // A reply that succeeds but holds nothing this code opens is turned into a failure. A
        // failure with no message of its own gets the same wording.
        if (reply.Ok && reply.Addresses.Count == 0)
        {
            reply.Ok = false;
            reply.Message = NothingFound;
        }
        else if (!reply.Ok && reply.Message.Length == 0)
            reply.Message = NothingFound;
        return reply;
    }

    /// <summary>
    /// Only for a group this machine holds a code for, and not when its owner is here,
    /// since a connection to that address would be this machine talking to itself.
    /// </summary>
    public async Task ReconnectAsync(GroupProfile group)
    {
        if (!Configured || group.Code.Length == 0) return;
        if (string.Equals(group.OwnerKey, _identity.PublicKeyText, StringComparison.Ordinal)) return;

        // Nothing to look up while the owner is already connected.
        var owner = Identity.PeerIdFor(group.OwnerKey);
        if (_peers.Peers.Any(p => p.PeerId == owner)) return;

        // Only addresses not already connected are dialled.
        foreach (var address in (await FindAsync(group.Code)).Addresses)
        {
            // Already-connected addresses are skipped, so dialling the same place twice is
            // avoided.
            if (_peers.Peers.Any(p => p.Host == address.Host && p.Port == address.Port)) continue;

            var banner = await _peers.AddManualPeerAsync($"{address.Host}:{address.Port}");
            Log.Info($"Looked for {group.Name} by its code: {banner}");
        }
    }

    /// <summary>
    /// This machine's own address on the internet - from the router when it says one that
    /// is public, otherwise from a STUN reply - or empty when it cannot be worked out.
    /// </summary>
    private static async Task<string> PublicAddressAsync()
    {
        try
        {
            // Each attempt gets its own limit, so working out the address can take about twenty
            // seconds in all.
            using var cancel = new CancellationTokenSource(Timeout);
            var witness = await PortMapping.FindAsync(cancel.Token);
            var external = witness?.ExternalIp ?? "";
            // A router behind another layer of address translation may report a private or shared
            // address. That is ignored, and STUN is tried instead.
            if (IPAddress.TryParse(external, out var address) && IsPublic(address))
                return external;
        }
        catch (Exception e)
        {
            Log.Warn("Could not ask the router its address: " + e.Message);
        }

        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Bound to any port, so the reply has somewhere to land.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            using var cancel = new CancellationTokenSource(Timeout);
            var reported = await Stun.PublicEndPointAsync(socket, cancel.Token);
            // Only the address from STUN is used. The port placed is always the configured call
            // port, not the one STUN saw.
            return reported?.Address is { } address && IsPublic(address) ? address.ToString() : "";
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            // Only socket failures and timeouts become an empty result. Any other exception leaves
            // this method.
            return "";
        }
    }

    /// <summary>
    /// That this is an IPv4 address outside the private, loopback, link-local and shared
    /// blocks.
    /// </summary>
    private static bool IsPublic(IPAddress address)
    {
        // IPv6 addresses never count as public here.
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;

        var b = address.GetAddressBytes();
        return !(b[0] == 10
                 || b[0] == 127
                 || b[0] == 0                                       // this network itself
                 || (b[0] == 172 && b[1] is >= 16 and <= 31)        // 172.16/12
                 || (b[0] == 192 && b[1] == 168)                    // 192.168/16
                 || (b[0] == 169 && b[1] == 254)                    // link-local
                 || (b[0] == 100 && b[1] is >= 64 and <= 127));     // 100.64/10, shared
    }

    /// <summary>
    /// Posts to the rendezvous server. A failure to reach it is logged here and comes back
    /// as `null`, rather than each call deciding what to put.
    /// </summary>
    private async Task<TReply?> PostAsync<TBody, TReply>(string path, TBody body) where TReply : class
    {
        try
        {
            // A new client is made for each call, with the shared limit as its timeout.
            using var http = new HttpClient { Timeout = Timeout };
            var response = await http.PostAsJsonAsync(BaseUrl + path, body, AppPaths.Json);
            // The body is read whatever the status code, since refusals carry their own Ok and
            // Message. A body that is not JSON is caught and becomes null.
            return await response.Content.ReadFromJsonAsync<TReply>(AppPaths.Json);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                   or OperationCanceledException or NotSupportedException
                                   or JsonException or UriFormatException)
        {
            Log.Warn("The rendezvous server could not be reached to find groups: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Trailing slashes are dropped before a path is appended.
    /// </summary>
    private string BaseUrl => _settings.Current.RendezvousUrl.Trim().TrimEnd('/');
    /// <summary>
    /// A blank rendezvous URL switches off finding and placing altogether.
    /// </summary>
    private bool Configured => BaseUrl.Length > 0;
}
