/*
 * Load reads the settings JSON and keeps defaults if the file is missing, unreadable or null, then
 * fills in a generated peer id, the user name and the default port where needed and saves. Save
 * serializes Current, writes it through WriteAtomic and logs rather than throws on failure.
 */
using System.IO;
using System.Text.Json;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// Loads and saves AppSettings. These are non-secret, so plain JSON is fine - only
/// the keys need protecting.
/// </summary>
public sealed class SettingsStore
{
    private readonly AppPaths _paths;

    public AppSettings Current { get; private set; } = new();

    public SettingsStore(AppPaths paths) => _paths = paths;

    public void Load()
    {
        try
        {
            if (File.Exists(_paths.SettingsFile))
            {
                var json = File.ReadAllText(_paths.SettingsFile);
                var settings = JsonSerializer.Deserialize<AppSettings>(json, AppPaths.Json);
                // A JSON literal null deserializes to null, so Current keeps its defaults instead.
                if (settings != null) Current = settings;
            }
        }
        catch (Exception ex)
        {
            // Corrupt settings are not fatal - start fresh rather than refusing to run.
            Log.Warn($"Could not read settings, starting fresh: {ex.Message}");
        }

        // Runs even after a failed read; the "N" format gives 32 hex digits without dashes.
        if (string.IsNullOrWhiteSpace(Current.PeerId))
            Current.PeerId = Guid.NewGuid().ToString("N");

        if (string.IsNullOrWhiteSpace(Current.DisplayName))
            Current.DisplayName = Environment.UserName;

        // A port such as 80 or 70000 is reset to 47831.
        if (Current.CallPort is < 1024 or > 65535)
            Current.CallPort = AppSettings.DefaultCallPort;

        // Saving here persists a newly generated PeerId so it stays the same on later runs.
        Save();
    }

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(Current, AppPaths.Json);
            _paths.WriteAtomic(_paths.SettingsFile, json);
            // Raised only after a successful write, so subscribers never hear of a failed save.
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not save settings: {ex.Message}");
        }
    }

    public event Action? Changed;
}
