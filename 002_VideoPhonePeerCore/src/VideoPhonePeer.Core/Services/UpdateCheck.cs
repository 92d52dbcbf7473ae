using System.Net.Http.Json;
using System.Reflection;

namespace VideoPhonePeer.Services;

/// <summary>
/// Whether a newer Video Phone Peer is out: asks the product's update address which version is
/// the newest and where it is downloaded, when the setting allows it or the person asks.
/// </summary>
public sealed class UpdateCheck
{
    public enum Status { NotYet, Checking, Latest, Available, Unknown, Off }

    /// <summary>Where the newest version is announced.</summary>
    public const string DefaultUrl = "https://videophonepeer.example/updates/latest.json";

    private const string DefaultPageUrl = "https://videophonepeer.example/download/";

    /// <summary>What the update address answers.</summary>
    public sealed record Release(string Version, string? PageUrl);

    private readonly SettingsStore _settings;
    private readonly string _url;

    public UpdateCheck(SettingsStore settings, string url = DefaultUrl)
    {
        _settings = settings;
        _url = url;
        State = settings.Current.CheckForUpdates ? Status.NotYet : Status.Off;
    }

    /// <summary>This build's version.</summary>
    public static string Running { get; } =
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    public Status State { get; private set; }
    public string Newest { get; private set; } = "";
    public DateTime? CheckedAt { get; private set; }
    public string Problem { get; private set; } = "";
    public string PageUrl { get; private set; } = DefaultPageUrl;

    public event Action? Changed;

    /// <summary>
    /// Asks the update address. Only when checking is switched on, unless the person asked
    /// (<paramref name="interactive"/>).
    /// </summary>
    public async Task CheckAsync(bool interactive)
    {
        if (!interactive && !_settings.Current.CheckForUpdates) return;
        if (State == Status.Checking) return;
        Set(Status.Checking);

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var release = await http.GetFromJsonAsync<Release>(_url, AppPaths.Json);
            if (release is null || !Version.TryParse(release.Version, out var newest))
                throw new FormatException("the answer could not be read");

            Newest = release.Version;
            PageUrl = string.IsNullOrWhiteSpace(release.PageUrl) ? DefaultPageUrl : release.PageUrl;
            Problem = "";
            CheckedAt = DateTime.Now;
            Set(newest > Version.Parse(Running) ? Status.Available : Status.Latest);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException
                                      or FormatException or NotSupportedException)
        {
            Problem = ex.Message.TrimEnd('.');
            CheckedAt = DateTime.Now;
            Set(Status.Unknown);
        }
    }

    /// <summary>Checking was switched on or off in the settings.</summary>
    public Task SettingChangedAsync()
    {
        if (_settings.Current.CheckForUpdates) return CheckAsync(interactive: false);
        Set(Status.Off);
        return Task.CompletedTask;
    }

    private void Set(Status state)
    {
        State = state;
        Changed?.Invoke();
    }
}
