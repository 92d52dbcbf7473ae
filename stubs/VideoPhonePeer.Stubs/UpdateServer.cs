// Stand-in for the product's update address (UpdateCheck.DefaultUrl): answers with the newest
// version and its download page, which a test or a person sets.
namespace VideoPhonePeer.Stubs;

public sealed class UpdateServer : IAsyncDisposable
{
    private WebApplication? _app;

    public string Newest { get; set; } = "1.0.0";

    /// <summary>The address to hand UpdateCheck.</summary>
    public string Url { get; private set; } = "";

    public static async Task<UpdateServer> StartAsync(int port = 0)
    {
        var server = new UpdateServer();
        var (app, address) = await LocalWeb.StartAsync(port, web =>
            web.MapGet("/updates/latest.json", () => new { Version = server.Newest, PageUrl = web.Urls.First() + "/download/" }));
        server._app = app;
        server.Url = address + "/updates/latest.json";
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
