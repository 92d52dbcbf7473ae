using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace VideoPhonePeer.Services;

/// <summary>
/// Starting the app in the tray every time Windows does.
/// </summary>
/// <remarks>
/// The Run key, written without an installer. Windows starts what it finds
/// there with <see cref="SilentSwitch"/> on, and this app works that out for
/// itself with <see cref="StartedByWindows"/>.
/// </remarks>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string ValueName = "VideoPhonePeer";

    /// <summary>What Windows passes when it is the one that started us.</summary>
    public const string SilentSwitch = "--tray";

    /// <summary>When set, this app is not put under Windows' keys.</summary>
    public static bool Disabled { get; set; }

    /// <summary>Whether this process was started by Windows rather than by hand.</summary>
    public static bool StartedByWindows(string[] args) =>
        args.Any(a => string.Equals(a, SilentSwitch, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the Run key holds a value for this app.</summary>
    public static bool IsOn()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);

            // Only presence is checked, so a value pointing at a different exe still reads as on.
            return key?.GetValue(ValueName) is not null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A key this account cannot read is reported as off.
            return false;
        }
    }

    /// <summary>Turn starting with Windows on or off, to match <paramref name="wanted"/> exactly.</summary>
    public static void Apply(bool wanted)
    {
        // When disabled, an existing value is neither removed nor rewritten.
        if (Disabled)
        {
            return;
        }

        try
        {
            // CreateSubKey opens the key or creates it when absent, so turning on works even where
            // Run does not exist yet.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);

            if (key is null)
            {
                return;
            }

            if (!wanted)
            {
                if (key.GetValue(ValueName) is not null)
                {
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                }

                return;
            }

            // ProcessPath rather than Environment paths: this is the running exe,
            // quoted so that Program Files does not split the command line.
            var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;

            // With no known path, the key is left as it was rather than given a command that
            // cannot run.
            if (string.IsNullOrEmpty(exe))
            {
                return;
            }

            // Overwrites any earlier value, so a moved exe is re-pointed on each Apply(true).
            key.SetValue(ValueName, $"\"{exe}\" {SilentSwitch}");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The account could not write under its own key.
            Log.Warn("Could not set whether VideoPhonePeer starts with Windows: " + ex.Message);
        }
    }
}
