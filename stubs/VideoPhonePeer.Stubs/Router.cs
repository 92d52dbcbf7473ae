// Stand-in for a home router (a UPnP Internet Gateway Device): a plain one, enough for
// PortMapping. It answers the SSDP search with where its description is, serves that
// description, and takes the port-mapping calls, remembering the forwards it was asked for.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace VideoPhonePeer.Stubs;

public sealed class Router : IAsyncDisposable
{
    private const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";
    private const string ControlPath = "/ctl/IPConn";

    private readonly UdpClient _search;
    private WebApplication? _app;
    private string _description = "";

    /// <summary>
    /// This stub listens by unicast on loopback only, where a real gateway listens on the SSDP
    /// multicast group at port 1900.
    /// </summary>
    private Router(int searchPort) => _search = new UdpClient(new IPEndPoint(IPAddress.Loopback, searchPort));

    /// <summary>Where PortMapping's search goes (PortMapping.SsdpEndpoint).</summary>
    public IPEndPoint SearchEndpoint => (IPEndPoint)_search.Client.LocalEndPoint!;

    /// <summary>The address the router says it has on the internet.</summary>
    public string ExternalAddress { get; set; } = "203.0.113.1";

    /// <summary>The TCP forwards standing now: external port and the description they were asked under.</summary>
    public ConcurrentDictionary<int, string> Forwards { get; } = new();

    public static async Task<Router> StartAsync(int searchPort = 0, int webPort = 0)
    {
        var router = new Router(searchPort);
        var (app, address) = await LocalWeb.StartAsync(webPort, web =>
        {
            web.MapGet("/rootDesc.xml", () => Results.Text(Description(), "text/xml"));
            web.MapPost(ControlPath, async (HttpContext http) =>
            {
                var body = await new StreamReader(http.Request.Body).ReadToEndAsync();
                return router.Control(XDocument.Parse(body));
            });
        });
        router._app = app;
        router._description = address + "/rootDesc.xml";
        _ = router.AnswerSearchesAsync();
        return router;
    }

    private async Task AnswerSearchesAsync()
    {
        while (true)
        {
            UdpReceiveResult asked;
            try { asked = await _search.ReceiveAsync(); }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { return; }
            if (!Encoding.ASCII.GetString(asked.Buffer).StartsWith("M-SEARCH", StringComparison.Ordinal)) continue;

            // Only ST and LOCATION are sent, and for any M-SEARCH; a real gateway adds headers
            // such as USN and answers only search targets it matches.
            var answer = Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\n" +
                "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n" +
                $"LOCATION: {_description}\r\n\r\n");
            try { await _search.SendAsync(answer, asked.RemoteEndPoint); }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { return; }
        }
    }

    /// <summary>
    /// The service sits straight under the root device, where a real gateway nests it inside
    /// WANDevice and WANConnectionDevice.
    /// </summary>
    private static string Description() =>
        "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
        "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><serviceList><service>" +
        $"<serviceType>{ServiceType}</serviceType><controlURL>{ControlPath}</controlURL>" +
        "</service></serviceList></device></root>";

    private IResult Control(XDocument envelope)
    {
        var call = envelope.Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        string Argument(string name) => call.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
        int.TryParse(Argument("NewExternalPort"), out var port);
        var tcp = Argument("NewProtocol") == "TCP";

        switch (call.Name.LocalName)
        {
            case "GetExternalIPAddress":
                return Answer(call.Name.LocalName, ("NewExternalIPAddress", ExternalAddress));
            // Only TCP forwards are kept: a UDP AddPortMapping gets Invalid Action here, which a
            // real gateway would accept, and the internal client, port and lease are ignored.
            case "AddPortMapping" when tcp && port > 0:
                Forwards[port] = Argument("NewPortMappingDescription");
                return Answer(call.Name.LocalName);
            case "GetSpecificPortMappingEntry" when tcp && Forwards.TryGetValue(port, out var description):
                return Answer(call.Name.LocalName, ("NewPortMappingDescription", description), ("NewEnabled", "1"));
            case "DeletePortMapping" when tcp && Forwards.TryRemove(port, out _):
                return Answer(call.Name.LocalName);
            case "GetSpecificPortMappingEntry" or "DeletePortMapping":
                return Fault(714, "NoSuchEntryInArray");
            default:
                return Fault(401, "Invalid Action");
        }
    }

    private static IResult Answer(string action, params (string Name, string Value)[] values)
    {
        var inside = string.Concat(values.Select(v => $"<{v.Name}>{SecurityElement.Escape(v.Value)}</{v.Name}>"));
        return Results.Text(Soap($"<u:{action}Response xmlns:u=\"{ServiceType}\">{inside}</u:{action}Response>"), "text/xml");
    }

    private static IResult Fault(int code, string why) => Results.Text(Soap(
        "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>" +
        $"<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{code}</errorCode>" +
        $"<errorDescription>{why}</errorDescription></UPnPError></detail></s:Fault>"), "text/xml", statusCode: 500);

    private static string Soap(string body) =>
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
        $"s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>{body}</s:Body></s:Envelope>";

    public async ValueTask DisposeAsync()
    {
        _search.Dispose();
        if (_app is not null) await _app.DisposeAsync();
    }
}
