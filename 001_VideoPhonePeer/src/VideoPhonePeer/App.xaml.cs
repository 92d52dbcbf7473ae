using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Data;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;
using VideoPhonePeer.Views;

namespace VideoPhonePeer;

/// <summary>
/// The start of the program. Behind the build's expiry, the trial and the licence, it makes each
/// part once, in the core's order, joins the parts that nothing else joins, and sets them going.
/// The screens reach every part through here.
/// </summary>
public partial class App : Application
{
    public static SettingsStore SettingsStore { get; private set; } = null!;
    public static AppSettings Settings => SettingsStore.Current;
    public static Identity Identity { get; private set; } = null!;
    public static SealingKeyStore Sealing { get; private set; } = null!;
    public static GroupRegistry Groups { get; private set; } = null!;
    public static PeerService Peers { get; private set; } = null!;
    public static CallService Calls { get; private set; } = null!;
    public static Postbox Messages { get; private set; } = null!;
    public static Chat Chat { get; private set; } = null!;
    public static GroupFinder Finder { get; private set; } = null!;
    public static GroupJoiner Joiner { get; private set; } = null!;
    public static Ringer Ringer { get; private set; } = null!;
    public static UpdateCheck Updates { get; private set; } = null!;
    public static TrialPeriod Trial { get; private set; } = null!;
    public static AppLicence Licence { get; private set; } = null!;

    /// <summary>A licence that verifies is on this machine.</summary>
    public static bool Unlocked { get; private set; }

    /// <summary>Past the build's date, or past the trial without a licence: only the key window is open.</summary>
    public static bool Locked { get; private set; }

    /// <summary>The program is on its way out, so closing the window really closes it.</summary>
    public static bool Quitting { get; private set; }

    /// <summary>The licence was taken or given back while the program runs.</summary>
    public static event Action? LicenceChanged;

    private static readonly Ringback Ringback = new();
    private static System.Windows.Forms.NotifyIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var paths = AppPaths.Real;
        SettingsStore = new SettingsStore(paths);
        SettingsStore.Load();
        Theme.ApplyMode(Settings.Theme);
        // The activity list is written from any thread, under a lock on itself.
        BindingOperations.EnableCollectionSynchronization(Log.Entries, Log.Entries);

        // The gates come before anything is started: the trial starts on the first run, and
        // only a licence that verifies stands in for it once it is over.
        Trial = TrialPeriod.Load(paths.DataFolder);
        Trial.Start();
        Licence = new AppLicence(paths.DataFolder);
        Unlocked = Licence.IsOwned;
        if (BuildExpiry.Expired || (Trial.Over && !Unlocked))
        {
            Lock();
            return;
        }

        var protector = new DpapiKeyProtector();
        Identity = Identity.LoadOrCreate(paths, protector);
        Sealing = SealingKeyStore.LoadOrCreate(paths, protector);
        Groups = new GroupRegistry(Identity, SettingsStore, paths) { SealingKey = Sealing.PublicKeyText };
        Groups.Load();
        Groups.PublishCards(Sealing.PublicKeyText);
        var main = new WpfMainThread(Dispatcher);
        var devices = new WindowsMediaDevices();
        Peers = new PeerService(SettingsStore, Groups, Identity, main);
        Calls = new CallService(Peers, Groups, Identity, SettingsStore, main, devices);
        Messages = new Postbox(SettingsStore, Peers, Identity, Sealing, Groups, paths, main, devices);
        Messages.Load();
        Chat = new Chat(paths);
        Finder = new GroupFinder(SettingsStore, Identity, Groups, Peers, main);
        Joiner = new GroupJoiner(SettingsStore, Peers, Finder, Groups);
        Ringer = new Ringer { Tone = Settings.RingTone, Volume = Settings.RingVolume };
        Updates = new UpdateCheck(SettingsStore);

        JoinParts();
        Peers.Start();
        Finder.Start();
        Autostart.Apply(Settings.StartWithWindows);
        ShowTray();

        var window = new MainWindow();
        MainWindow = window;
        // Started by Windows, it waits in the tray until somebody calls or it is opened.
        if (!Autostart.StartedByWindows(e.Args)) window.Show();

        _ = CheckInAsync();
        _ = FirstUpdateCheckAsync();
    }

    /// <summary>What nothing else joins: messages that arrive, the chat, and the sounds of a call.</summary>
    private static void JoinParts()
    {
        Peers.MessageArrived = Messages.Accept;
        Messages.TextArrived += message => Chat.Add(message.GroupId, message.FromName, message.Text, outgoing: false);
        Calls.Chat.CollectionChanged += (_, e) =>
        {
            if (e.Action != NotifyCollectionChangedAction.Add) return;
            foreach (CallChatMessage line in e.NewItems!) Chat.Add(Calls.CallGroupId, line.Name, line.Text, line.Mine);
        };
        Calls.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CallService.State)) FollowCall(); };
    }

    /// <summary>Rings while a call comes in, and brings the window up for it; plays the ringback while ours rings.</summary>
    private static void FollowCall()
    {
        if (Calls.State == CallState.Incoming)
        {
            // The ringer holds the saved tone and volume: made with them, and kept to them by Settings.
            if (Settings.RingAudibly) Ringer.Start();
            ShowMain();
        }
        else
        {
            Ringer.Stop();
        }

        if (Calls.State == CallState.Ringing) Ringback.Start();
        else Ringback.Stop();
    }

    private static void ShowMain()
    {
        if (Current.MainWindow is not MainWindow window) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private static void ShowTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open Video Phone Peer", null, (_, _) => ShowMain());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,   // a placeholder until the product has its own
            Text = "Video Phone Peer",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => ShowMain();
    }

    /// <summary>Only the key window: the program runs no further until a licence verifies.</summary>
    private static void Lock()
    {
        Locked = true;
        var expired = new ExpiredWindow();
        var wasOpen = Current.MainWindow;
        Current.MainWindow = expired;
        expired.Show();
        wasOpen?.Close();
        Peers?.Stop();
    }

    /// <summary>Asks the shop whether the key is still this machine's; a key given back ends the program's use when the trial is over.</summary>
    private static async Task CheckInAsync()
    {
        if (await Licence.CheckInAsync() != false) return;
        Unlocked = false;
        LicenceChanged?.Invoke();
        if (Trial.Over) Lock();
    }

    private static async Task FirstUpdateCheckAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(10));
        await Updates.CheckAsync(interactive: false);
    }

    /// <summary>
    /// A key was taken. Only a licence that verifies unlocks: at once while the program runs, and
    /// by starting the program again when it was locked. It does not make an expired build current.
    /// </summary>
    public static void RestartUnlocked()
    {
        if (!Licence.IsOwned) return;
        Unlocked = true;
        if (!Locked)
        {
            LicenceChanged?.Invoke();
            return;
        }
        if (BuildExpiry.Expired) return;
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false })?.Dispose();
        Quit();
    }

    public static void Quit()
    {
        Quitting = true;
        Current.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Quitting = true;
        _tray?.Dispose();
        Ringer?.Stop();
        Ringback.Stop();
        Calls?.Dispose();
        Messages?.Dispose();
        Finder?.Stop();
        // Closes the forward on the router too.
        Peers?.Stop();
        base.OnExit(e);
    }
}
