using VideoPhonePeer.Services;

namespace VideoPhonePeer.Models;

/// <summary>
/// Persisted user preferences. Stored as JSON.
///
/// PeerId is generated once and never changes - it is how one peer recognises another
/// across IP address changes, laptop sleep/resume, and Wi-Fi roaming. Display name and
/// port can change freely.
/// </summary>
public sealed class AppSettings
{
    public const int DefaultCallPort = 47831;
    public const int DiscoveryPort = 47830;

    /// <summary>The rendezvous the product uses by default.</summary>
    public const string DefaultRendezvousUrl = "https://videophonepeer.example/rendezvous";

    // ----- Identity (set once at first run) -----
    public string DisplayName { get; set; } = "";
    public string PeerId { get; set; } = "";

    // ----- Preferences -----
    public bool StartWithWindows { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>TCP port this peer LISTENS on, for incoming calls.</summary>
    public int CallPort { get; set; } = DefaultCallPort;

    /// <summary>
    /// Where the rendezvous is - how calls find their way between networks.
    /// </summary>
    public string RendezvousUrl { get; set; } = DefaultRendezvousUrl;

    /// <summary>
    /// Calls found by address rather than discovered: "192.168.4.201" or "10.0.0.7:47831".
    /// </summary>
    public List<string> ManualPeers { get; set; } = new();

    public string CameraLink { get; set; } = "";

    // ----- Audio -----
    public double CallVolume { get; set; } = 1.0;

    // ----- Sounds -----
    public bool RingAudibly { get; set; } = true;
    public double RingVolume { get; set; } = 0.7;
    public RingTone RingTone { get; set; }

    // ----- Look -----
    public Theme.Mode Theme { get; set; }

    // ----- Video screen -----
    public bool ShowActivity { get; set; } = false;
    public bool ShowChat { get; set; } = false;

    /// <summary>Camera switched off for calls from here.</summary>
    public bool CameraOff { get; set; } = false;

    /// <summary>
    /// Has this peer finished the first-run setup?
    /// </summary>
    public bool SetUp { get; set; }

    // ----- Reachability -----

    /// <summary>
    /// Whether the last check confirmed this machine can be called directly from the
    /// internet.
    /// </summary>
    public bool ReachableFromInternet { get; set; }

    /// <summary>
    /// The port reserved on the router, or 0 if there is none.
    /// </summary>
    public int ForwardedPort { get; set; }
}
