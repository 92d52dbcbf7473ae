// Part of the stand-ins (stubs/): the small web server the rendezvous, router and update
// stand-ins each answer on, bound to 127.0.0.1 only.
using System.Text.Json.Serialization;

namespace VideoPhonePeer.Stubs;

static class LocalWeb
{
    /// <summary>Starts a server on 127.0.0.1 (port 0 takes any free one) and returns it with its address.</summary>
    public static async Task<(WebApplication App, string Address)> StartAsync(int port, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        // Bodies are read and written as the program writes them: names as they stand, enums by name.
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null;
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return (app, app.Urls.First());
    }
}
