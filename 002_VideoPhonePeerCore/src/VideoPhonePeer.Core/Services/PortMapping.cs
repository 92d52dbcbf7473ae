using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace VideoPhonePeer.Services;

/// <summary>
/// On a private network this machine cannot be reached from outside. So when the router will allow it the app asks
/// for <i>one</i> forward: onto this machine, onto this one port, and onto TCP alone. Not a range, not any port, not
/// UDP.
///
/// <para>
/// The router is found by an SSDP discovery, and the request goes to the port-mapping service it describes.
/// </para>
///
/// <para>
/// The forward is held for an hour at a time and renewed every twenty minutes for as long as the app is running. A
/// router that only keeps forwards indefinitely is asked for that instead, and this machine takes back what it asked
/// for when it closes; a forward an earlier run left behind can be removed with <see cref="RemoveLeftoverAsync"/>.
/// </para>
///
/// <para>
/// Everything here is best-effort. A router that says no, or will not be found, leaves the app exactly as it is on a
/// single machine.
/// </para>
/// </summary>
internal sealed class PortMapping
{
    // UPnP SSDP: the multicast group and port the spec has always said.
    internal static IPEndPoint SsdpEndpoint { get; set; } = new(IPAddress.Parse("239.255.255.250"), 1900);
    private static readonly TimeSpan SearchTimeout = TimeSpan.FromSeconds(3);

    private static readonly string[] ServiceTypes =
    [
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    ];

    // How long a forward lasts once asked for. A router that only keeps them indefinitely takes that instead.
    private const int LeaseSeconds = 3600;

    private const string Description = "VideoPhonePeer";

    // The UPnP error a router answers with when it only takes forwards that never lapse.
    private const string OnlyPermanentLeases = "725";
    private const string NoSuchEntry = "714";

    // Renewed every twenty minutes while running: a third of the lease.
    private static readonly TimeSpan RenewAfter = TimeSpan.FromMinutes(20);

    private Gateway? _gateway;
    private int _mapped;
    private bool _permanent;

    /// <summary>
    /// How long to wait before calling <see cref="OpenAsync"/> again while the forward is standing. Empty for a router
    /// that will only keep forwards indefinitely, which has nothing to renew.
    /// </summary>
    public TimeSpan? RenewEvery => _permanent ? null : RenewAfter;

    /// <summary>The address other machines connect to, or empty while the forward is not standing.</summary>
    public string ExternalAddress => _gateway is not null && _mapped != 0 ? $"{_gateway.ExternalIp}:{_mapped}" : "";

    internal sealed record Gateway(string ControlUrl, string ServiceType, string LocalIp, string ExternalIp);

    /// <summary>Sends a discovery, names the router's port-mapping service, and reads its external address.</summary>
    public static async Task<Gateway?> FindAsync(CancellationToken token = default)
    {
        var location = await SearchAsync(token).ConfigureAwait(false);
        if (location is null) return null;

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var xml = XDocument.Parse(await http.GetStringAsync(location, token).ConfigureAwait(false));

            // The first service of a type that does port mappings is the one used.
            var service = xml.Descendants()
                .Where(e => e.Name.LocalName == "service")
                .FirstOrDefault(e => ServiceTypes.Contains(Value(e, "serviceType")));

            if (service is null)
            {
                Log.Warn("A UPnP device answered but it does not do port mappings.");
                return null;
            }

            // "controlURL" is relative to wherever the description document was fetched.
            var controlUrl = new Uri(location, Value(service, "controlURL")).ToString();
            var serviceType = Value(service, "serviceType");
            var localIp = LocalAddressFacing(location);

            // Asked once here, so the external address needs no second round trip to the router later.
            var external = await CallAsync(controlUrl, serviceType, "GetExternalIPAddress", "", token).ConfigureAwait(false);
            var externalIp = external.Element is null ? "" : Value(external.Element, "NewExternalIPAddress");

            return new Gateway(controlUrl, serviceType, localIp, externalIp);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or UriFormatException)
        {
            Log.Warn($"Could not read the router's description: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Asks the router to keep one TCP forward open onto this machine and returns whether it did. Safe to call while
    /// the forward is already standing: the same forward is asked for again, which renews it. A refusal is logged
    /// each time it happens.
    /// </summary>
    public async Task<bool> OpenAsync(int port, CancellationToken token = default)
    {
        _gateway ??= await FindAsync(token).ConfigureAwait(false);
        if (_gateway is null) return false;

        var renewing = _mapped == port;
        var added = await AddAsync(port, _permanent ? 0 : LeaseSeconds, token).ConfigureAwait(false);

        // Remembered for the rest of this run, so later renewals ask for a permanent forward straight away. The next
        // launch tries the hourly lease again.
        if (added.Element is null && added.ErrorCode == OnlyPermanentLeases && !_permanent)
        {
            Log.Warn("This router only takes permanent forwards, so one will be left open if the app does not close cleanly.");
            _permanent = true;
            added = await AddAsync(port, 0, token).ConfigureAwait(false);
        }

        if (added.Element is null)
        {
            Log.Warn(renewing
                ? $"The router would not keep forwarding port {port}. It may stop reaching this machine."
                : $"The router would not forward port {port}. Others in the group elsewhere will not reach this machine.");
            return false;
        }

        _mapped = port;
        if (!renewing) Log.Info($"The router is forwarding {ExternalAddress} to this machine.");
        return true;
    }

    private Task<(XElement? Element, string ErrorCode)> AddAsync(int port, int leaseSeconds, CancellationToken token)
    {
        // No remote host: anyone may connect, which is the point. The external and internal ports are the same number.
        var arguments =
            "<NewRemoteHost></NewRemoteHost>" +
            $"<NewExternalPort>{port}</NewExternalPort>" +
            "<NewProtocol>TCP</NewProtocol>" +
            $"<NewInternalPort>{port}</NewInternalPort>" +
            $"<NewInternalClient>{_gateway!.LocalIp}</NewInternalClient>" +
            "<NewEnabled>1</NewEnabled>" +
            $"<NewPortMappingDescription>{Description}</NewPortMappingDescription>" +
            $"<NewLeaseDuration>{leaseSeconds}</NewLeaseDuration>";

        return CallAsync(_gateway.ControlUrl, _gateway.ServiceType, "AddPortMapping", arguments, token);
    }

    /// <summary>
    /// Takes back a forward an earlier run did not manage to close: it looks for a mapping on this one port, and
    /// removes it only when the mapping carries this app's own name. Returns whether no forward of this app's is left
    /// on the port.
    ///
    /// <para>
    /// This is what <see cref="CloseAsync"/> cannot do for a run that ended without closing: the hourly lease stays
    /// standing for up to an hour, and a permanent forward stays until it is removed.
    /// </para>
    /// </summary>
    public static async Task<bool> RemoveLeftoverAsync(int port, CancellationToken token = default)
    {
        var gateway = await FindAsync(token).ConfigureAwait(false);
        if (gateway is null) return false;

        var key =
            "<NewRemoteHost></NewRemoteHost>" +
            $"<NewExternalPort>{port}</NewExternalPort>" +
            "<NewProtocol>TCP</NewProtocol>";

        var found = await CallAsync(gateway.ControlUrl, gateway.ServiceType, "GetSpecificPortMappingEntry", key, token).ConfigureAwait(false);
        if (found.Element is null) return found.ErrorCode == NoSuchEntry;   // Nothing is forwarded: the goal. No answer says nothing.
        if (Value(found.Element, "NewPortMappingDescription") != Description) return true;

        var deleted = await CallAsync(gateway.ControlUrl, gateway.ServiceType, "DeletePortMapping", key, token).ConfigureAwait(false);
        if (deleted.Element is not null) Log.Info($"Took away the forward on port {port} that an earlier run left open.");
        return deleted.Element is not null;
    }

    /// <summary>
    /// Takes back the forward opened by <see cref="OpenAsync" />. Best-effort and bounded: the app is closing, and a
    /// hung router must not hold it up. A lease that lapses on its own is removed whether or not this succeeds.
    /// </summary>
    public async Task<bool> CloseAsync()
    {
        if (_gateway is null || _mapped == 0) return true;

        var port = _mapped;
        _mapped = 0;

        var key =
            "<NewRemoteHost></NewRemoteHost>" +
            $"<NewExternalPort>{port}</NewExternalPort>" +
            "<NewProtocol>TCP</NewProtocol>";

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var deleted = await CallAsync(_gateway.ControlUrl, _gateway.ServiceType, "DeletePortMapping", key, timeout.Token).ConfigureAwait(false);
        return deleted.Element is not null;
    }

    // ----- SSDP -----

    private static async Task<Uri?> SearchAsync(CancellationToken token)
    {
        const string SearchTarget = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";

        // SSDP wants the request line as it stands, CRLF and an empty line to end it.
        var request = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\n" +
            "HOST: 239.255.255.250:1900\r\n" +
            "MAN: \"ssdp:discover\"\r\n" +
            "MX: 2\r\n" +
            $"ST: {SearchTarget}\r\n" +
            "\r\n");

        try
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            await udp.SendAsync(request, request.Length, SsdpEndpoint).ConfigureAwait(false);

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(SearchTimeout);

            // Answers without a usable location are skipped until one has it or the deadline passes.
            while (!deadline.IsCancellationRequested)
            {
                var response = await udp.ReceiveAsync(deadline.Token).ConfigureAwait(false);
                var text = Encoding.ASCII.GetString(response.Buffer);

                var location = text.Split('\n')
                    .FirstOrDefault(line => line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase));

                if (location is not null && Uri.TryCreate(location[9..].Trim(), UriKind.Absolute, out var found))
                    return found;
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }

        return null;
    }

    // ----- SOAP -----

    private static async Task<(XElement? Element, string ErrorCode)> CallAsync(
        string controlUrl, string serviceType, string action, string arguments, CancellationToken token)
    {
        var envelope =
            "<?xml version=\"1.0\"?>" +
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
            "<s:Body>" +
            $"<u:{action} xmlns:u=\"{serviceType}\">{arguments}</u:{action}>" +
            "</s:Body></s:Envelope>";

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var content = new StringContent(envelope, Encoding.UTF8, "text/xml");
            content.Headers.Add("SOAPACTION", $"\"{serviceType}#{action}\"");

            using var response = await http.PostAsync(controlUrl, content, token).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // A refusal arrives as a SOAP fault carrying an error code.
                var code = XDocument.Parse(body).Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "errorCode")?.Value;
                if (action != "GetSpecificPortMappingEntry") Log.Warn($"The router refused {action}{(code is null ? "" : $" (error {code})")}.");
                return (null, code ?? "");
            }

            var answer = XDocument.Parse(body).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == $"{action}Response");
            return (answer, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException)
        {
            Log.Warn($"The router did not answer {action}: {ex.Message}");
            return (null, "");
        }
    }

    private static string Value(XElement parent, string name) =>
        parent.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

    /// <summary>
    /// The address this machine uses to reach the router: the one the forward will be sent to. Found by the socket the
    /// operating system would have used, not by guessing among the interfaces, because a machine with two networks has
    /// two reasonable answers and only one of them is routed to this router.
    /// </summary>
    private static string LocalAddressFacing(Uri router)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(router.Host, router.Port == -1 ? 80 : router.Port);
            return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? "";
        }
        catch (SocketException)
        {
            return "";
        }
    }
}
