/*
 * A settings panel that copies the app's current settings and group state into its controls once,
 * in Reload, and writes changes back in two ways. Theme, ring tone and the two volumes are saved
 * and applied the moment they change, with _ready keeping those handlers quiet while the controls
 * are first filled. Name, start-up, tray, update checks, ringing, reachability, the rendezvous
 * address and the camera wait for OnApply, which checks its input before changing anything and
 * then starts only the follow-up work whose setting really changed. Group and people actions go
 * through App.Groups, are announced to the others through App.Peers, and are followed by
 * FillGroups or FillPeople rebuilding the lists from the new state. Other actions open further
 * panels through Panels.HostOf(this) or close this one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Views;

/// <summary>
/// Settings for the groups and the people in them, the name the others see, ringing and
/// call sound, the camera, how this machine is reached over the network, messages, and how
/// the app starts, looks and is licensed. Each tab on the left shows one panel of settings.
/// </summary>
public partial class SettingsPanel : UserControl
{
    /// <summary>The tabs, named as the settings menu's tags name them.</summary>
    public enum Tab { Groups, People, Camera, Sound, Calls, Messages, App }

    /// <summary>
    /// False until Reload has filled every control, so the selection and value events fired by
    /// filling them are not taken as user changes and saved back.
    /// </summary>
    private bool _ready;

    public SettingsPanel()
    {
        InitializeComponent();
        // Must run before _ready is set, for the reason given on _ready.
        Reload();
        _ready = true;
        // A test ring only plays while this panel is open; a real incoming ring is left alone.
        Unloaded += (_, _) => { if (App.Calls.State != CallState.Incoming) App.Ringer.Stop(); };
    }

    /// <summary>Opens the panel at one tab.</summary>
    public void Show(Tab tab) => (tab switch
    {
        Tab.Groups => GroupsTab,
        Tab.People => YouTab,
        Tab.Camera => CameraTab,
        Tab.Sound => SoundTab,
        Tab.Calls => NetworkTab,
        Tab.Messages => MessagesTab,
        _ => AppTab,
    }).IsChecked = true;

    /// <summary>
    /// Shows the panel that belongs to the checked tab. The first tab is checked while the
    /// layout is still loading, before the panels exist.
    /// </summary>
    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        // One null check on AppPanel covers all seven panels. While it is null, the Checked event
        // comes from the layout still loading, and the panel fields are not set yet.
        if (AppPanel is null) return;
        GroupsPanel.Visibility = Visible(GroupsTab);
        MessagesPanel.Visibility = Visible(MessagesTab);
        // YouTab and YouPanel are what Show opens for Tab.People, and NetworkTab and NetworkPanel
        // are what it opens for Tab.Calls.
        YouPanel.Visibility = Visible(YouTab);
        SoundPanel.Visibility = Visible(SoundTab);
        CameraPanel.Visibility = Visible(CameraTab);
        NetworkPanel.Visibility = Visible(NetworkTab);
        AppPanel.Visibility = Visible(AppTab);
        // Each switch starts the new panel at its top instead of at the old panel's scroll offset.
        Scroller.ScrollToTop();
    }

    /// <summary>
    /// Only an explicit true counts, so an unchecked or indeterminate (null) tab collapses its
    /// panel.
    /// </summary>
    private static Visibility Visible(System.Windows.Controls.Primitives.ToggleButton tab)
        => tab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Reads only. Nothing here writes back; saving happens in the change handlers and in OnApply.
    /// </summary>
    private void Reload()
    {
        NameBox.Text = App.Settings.DisplayName;
        FingerprintText.Text = App.Identity.Fingerprint;

        var themes = new[]
        {
            new ThemeChoice(Theme.Mode.System, "Follow Windows"),
            new ThemeChoice(Theme.Mode.Light,  "Light"),
            new ThemeChoice(Theme.Mode.Dark,   "Dark"),
        };
        ThemeBox.ItemsSource = themes;
        // First throws unless the saved theme matches one of these rows, so every Theme.Mode value
        // the settings can hold needs a row here.
        ThemeBox.SelectedItem = themes.First(t => t.Mode == App.Settings.Theme);
        StartWithWindowsBox.IsChecked = App.Settings.StartWithWindows;
        CloseToTrayBox.IsChecked = App.Settings.CloseToTray;
        CheckForUpdatesBox.IsChecked = App.Settings.CheckForUpdates;

        RingBox.IsChecked = App.Settings.RingAudibly;
        var tones = new[]
        {
            new ToneChoice(RingTone.Bell,     "Bell (old telephone)"),
            new ToneChoice(RingTone.DeepBell, "Bell, deep"),
            new ToneChoice(RingTone.Doorbell, "Doorbell"),
            new ToneChoice(RingTone.MusicBox, "Music box"),
            new ToneChoice(RingTone.Pluck,    "Plucked strings"),
            new ToneChoice(RingTone.Chime,    "Chime"),
        };
        RingToneBox.ItemsSource = tones;
        // Same rule as the themes: the saved RingTone must appear in this list, or First throws.
        RingToneBox.SelectedItem = tones.First(x => x.Tone == App.Settings.RingTone);

        RingVolumeSlider.Value = App.Settings.RingVolume;
        // ShowRingVolume and ShowCallVolume read the stored setting rather than the slider, so
        // they are called after the slider is set from it.
        ShowRingVolume();
        CallVolumeSlider.Value = App.Settings.CallVolume;
        ShowCallVolume();

        ForwardBox.IsChecked = App.Settings.ReachableFromInternet;
        RendezvousUrlBox.Text = App.Settings.RendezvousUrl;
        int port = App.Settings.CallPort;
        var addresses = PeerService.LocalAddresses().Select(a => $"{a}:{port}").ToList();
        AddressText.Text = addresses.Count > 0
            ? string.Join("\n", addresses)
            : "This machine has no network address right now.";

        // Cameras, groups and people come from devices and group state rather than from the
        // settings, so each has its own filler that the handlers below call again.
        FillCameras();
        FillGroups();
        FillPeople();
        ShowLicence();
    }

    // --- Groups ---------------------------------------------------------------

    /// <summary>One of this machine's groups, with its code, and Leave where leaving is allowed.</summary>
    private sealed record GroupRow(GroupProfile Group, string Name, string Code, Visibility LeaveVisibility);

    /// <summary>
    /// Also sets the parts that depend on the active group. The admin part shows only with an
    /// active group of which this machine is admin, and writing to the group is enabled only once
    /// this machine is approved.
    /// </summary>
    private void FillGroups()
    {
        GroupsList.ItemsSource = App.Groups.Groups
            .Select(g => new GroupRow(g, MainWindow.LabelFor(g), g.Code,
                App.Groups.CanLeave(g) ? Visibility.Visible : Visibility.Collapsed))
            .ToList();

        var active = App.Groups.Active;
        AdminPart.Visibility = active is not null && App.Groups.IAmAdmin ? Visibility.Visible : Visibility.Collapsed;
        AdminHeading.Text = active is null ? "" : active.Name + ": a new name, or a new code";
        GroupNameBox.Text = active?.Name ?? "";

        MessagesHint.Text = active is null
            ? "Messages go to the people in a group. Create or join one first."
            : "Write to everybody in " + active.Name + ", or to one of them. Each gets a sealed copy, carried by the others until they are back.";
        WriteGroupButton.IsEnabled = active is not null && App.Groups.IAmApproved;
    }

    private void OnCreateGroup(object sender, RoutedEventArgs e)
        => Panels.HostOf(this)?.ShowPanel(new WelcomePanel(WelcomePanel.Mode.Create), 620);

    private void OnJoinGroup(object sender, RoutedEventArgs e)
        => Panels.HostOf(this)?.ShowPanel(new WelcomePanel(WelcomePanel.Mode.Join), 620);

    /// <summary>Says so to the others first, signed, so they stop counting this machine in.</summary>
    private async void OnLeaveGroup(object sender, RoutedEventArgs e)
    {
        // The Leave button's DataContext is the GroupRow it was templated for; any other sender is
        // ignored.
        if ((sender as FrameworkElement)?.DataContext is not GroupRow row) return;
        // The order matters. The signed leaving is sent to the group while this machine is still
        // in it, and the group is dropped locally only after that send has finished.
        App.Groups.SignLeaving(row.Group);
        await App.Peers.TellGroupAsync(row.Group);
        // Leave may return false; then no message is shown, but both lists are still rebuilt.
        if (App.Groups.Leave(row.Group)) ResultText.Text = "You have left " + row.Group.Name + ".";
        FillGroups();
        FillPeople();
    }

    private void OnRenameGroup(object sender, RoutedEventArgs e)
    {
        var group = App.Groups.Active;
        var name = GroupNameBox.Text.Trim();
        // No active group, a name that is empty after trimming, or an unchanged name ends here.
        // For example, "  Family " for a group already called "Family" does nothing.
        if (group is null || name.Length == 0 || name == group.Name) return;
        // The group's own id is passed so that its current name is not counted as taken.
        if (App.Groups.NameTaken(name, group.GroupId))
        {
            ResultText.Text = "Another of your groups is already called that.";
            return;
        }
        // Only the name is edited here; the description is passed through unchanged.
        App.Groups.UpdateProfile(group, name, group.Description);
        App.Peers.AnnounceToGroup(group);
        FillGroups();
    }

    /// <summary>The old code stops letting anybody in; the members pick up the new one as they meet.</summary>
    private void OnNewCode(object sender, RoutedEventArgs e)
    {
        var group = App.Groups.Active;
        // If ChangeCode returns false, nothing follows: no announcement, no placement and no
        // message.
        if (group is null || !App.Groups.ChangeCode(group, InviteCode.Generate(), App.Settings.DisplayName)) return;
        App.Peers.AnnounceToGroup(group);
        // Placement runs in the background and is not awaited.
        _ = App.Finder.PlaceAsync();
        // group.Code is read after ChangeCode, so the message shows the new code.
        ResultText.Text = "The new invite code is " + group.Code + ".";
        FillGroups();
    }

    // --- People -----------------------------------------------------------------

    private void FillPeople()
    {
        // With no active group the heading is blanked and the list cleared. Otherwise people are
        // sorted pending first, then by descending Role, then by name ignoring case in the current
        // culture.
        var group = App.Groups.Active;
        PeopleHeading.Text = group is null ? "" : "People in " + group.Name;
        if (group is null)
        {
            PeopleList.ItemsSource = null;
            return;
        }

        var mine = App.Groups.MyPeerId;
        // Each row is joined by PeerId to an entry in App.Peers.Peers, which may be null;
        // OnCallPerson needs that peer and does nothing without it.
        PeopleList.ItemsSource = PersonRow.Listed(group)
            .OrderByDescending(m => m.IsPending).ThenByDescending(m => m.Role)
            .ThenBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(m => new PersonRow
            {
                Member = m, Peer = App.Peers.Peers.FirstOrDefault(p => p.PeerId == m.PeerId),
                IAmAdmin = group.CanAdminister(mine), IsMe = m.PeerId == mine,
            })
            .ToList();
    }

    /// <summary>
    /// Buttons inside a person row find their row through DataContext; the result is null for any
    /// other sender.
    /// </summary>
    private static PersonRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as PersonRow;

    /// <summary>Lets them in, and tells the group, which is how the one let in finds out.</summary>
    private void OnLetIn(object sender, RoutedEventArgs e) => Decide(sender, App.Groups.Approve);

    private void OnDecline(object sender, RoutedEventArgs e) => Decide(sender, App.Groups.Decline);

    /// <summary>
    /// Approve and Decline share this shape. Each takes the group, the member and the deciding
    /// name, and returns whether anything changed, and only a change is announced. The list is
    /// rebuilt either way.
    /// </summary>
    private void Decide(object sender, Func<GroupProfile, GroupMember, string, bool> decide)
    {
        var group = App.Groups.Active;
        if (group is null || RowOf(sender) is not { } row) return;
        if (decide(group, row.Member, App.Settings.DisplayName)) App.Peers.AnnounceToGroup(group);
        FillPeople();
    }

    private void OnRemovePerson(object sender, RoutedEventArgs e)
    {
        var group = App.Groups.Active;
        if (group is null || RowOf(sender) is not { } row) return;
        // Same rule as Decide: the group is told only when Remove reports a change.
        if (App.Groups.Remove(group, row.Member)) App.Peers.AnnounceToGroup(group);
        FillPeople();
    }

    private void OnCallPerson(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { Peer: { } peer }) return;
        // The panel closes first, and the call then starts without being awaited.
        Panels.Close(this);
        _ = App.Calls.CallAsync(peer);
    }

    private void OnWritePerson(object sender, RoutedEventArgs e)
    {
        var group = App.Groups.Active;
        if (group is null || RowOf(sender) is not { } row) return;
        // Opens the message panel for this one member only.
        Panels.HostOf(this)?.ShowPanel(new SayPanel(group.GroupId, row.Member.PeerId, row.Member.DisplayName), 480);
    }

    // --- Messages ---------------------------------------------------------------

    private void OnWriteGroup(object sender, RoutedEventArgs e)
    {
        var group = App.Groups.Active;
        if (group is null) return;
        // Recipients are every approved member except this machine, so pending members get
        // nothing. The query is deferred and is evaluated when SayPanel enumerates it.
        var people = group.Members
            .Where(m => m.IsApproved && m.PeerId != App.Groups.MyPeerId)
            .Select(m => new SayPanel.Recipient(m.PeerId, m.DisplayName));
        Panels.HostOf(this)?.ShowPanel(new SayPanel(group.GroupId, people), 480);
    }

    // --- Licence ----------------------------------------------------------------

    private void ShowLicence()
    {
        // There are three texts: unlocked; last day, when DaysLeft is 1; and otherwise the number
        // of days left with the last day written as day number and month name.
        TrialText.Text = App.Unlocked ? "This copy is unlocked. Thank you."
            : App.Trial.DaysLeft == 1 ? "The free trial ends today. A key unlocks it for good."
            : $"{App.Trial.DaysLeft} days of the free trial left, until {App.Trial.LastDay:d MMMM}. A key unlocks it for good.";
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        // A blank key is ignored, but the untrimmed text is what gets sent.
        if (KeyBox.Text.Trim().Length == 0) return;
        // The button stays disabled while activation is awaited, so the key cannot be sent a
        // second time meanwhile.
        ActivateButton.IsEnabled = false;
        var result = await App.Licence.ActivateAsync(KeyBox.Text);
        ActivateButton.IsEnabled = true;
        LicenceResult.Text = result.Message;
        // On success the app restarts unlocked, and ShowLicence still runs after RestartUnlocked
        // returns.
        if (result.Ok) App.RestartUnlocked();
        ShowLicence();
    }

    private void OnBuy(object sender, RoutedEventArgs e) => Open(AppLicence.BuyUrl);

    private void OnFindKey(object sender, RoutedEventArgs e) => Open(AppLicence.FindKeyUrl);

    private void Open(string url)
    {
        // UseShellExecute lets the shell open the address in its default handler, and any process
        // object returned is disposed at once. Only Win32 and InvalidOperation failures are
        // reported in LicenceResult; any other exception propagates.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { LicenceResult.Text = "Could not open the page: " + ex.Message; }
    }

    private void FillCameras()
    {
        try
        {
            // The device list is kept in Tag so that OnApply can map the selected index back to a
            // device Link, since the box itself holds names only.
            var cameras = CameraCapture.Devices().ToList();
            CameraBox.ItemsSource = cameras.Select(c => c.Name).ToList();
            int index = cameras.FindIndex(c => c.Link == App.Settings.CameraLink);
            // The saved camera is selected by Link. If it is missing, the first camera is
            // selected, and with no cameras the selection is -1.
            CameraBox.SelectedIndex = index >= 0 ? index : (cameras.Count > 0 ? 0 : -1);
            CameraBox.Tag = cameras;
        }
        catch (Exception ex)
        {
            // A failure is logged, and the box keeps whatever it held before.
            Log.Warn("Could not list the cameras: " + ex.Message);
        }
    }

    private void OnRefreshCameras(object sender, RoutedEventArgs e) => FillCameras();

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        string address = AddressBox.Text.Trim();
        if (address.Length == 0) return;
        ConnectButton.IsEnabled = false;
        ConnectResult.Text = "Trying...";
        // The reply from AddManualPeerAsync replaces "Trying..." in the same text block.
        ConnectResult.Text = await App.Peers.AddManualPeerAsync(address);
        ConnectButton.IsEnabled = true;
    }

    private void OnThemeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The theme is saved and applied at once, without waiting for Apply.
        if (!_ready || ThemeBox.SelectedItem is not ThemeChoice choice) return;
        App.Settings.Theme = choice.Mode;
        App.SettingsStore.Save();
        Theme.ApplyMode(choice.Mode);
    }

    private void OnRingVolume(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        // The ringer's Volume is read back before saving, so whatever the ringer makes of the
        // slider value is what gets stored.
        App.Ringer.Volume = e.NewValue;
        App.Settings.RingVolume = App.Ringer.Volume;
        App.SettingsStore.Save();
        ShowRingVolume();
    }

    /// <summary>
    /// A stored 0.35 becomes 35, shown with no decimals as "35%".
    /// </summary>
    private void ShowRingVolume() => RingVolumeText.Text =
        $"{App.Settings.RingVolume * 100:0}%";

    private void OnRingToneChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_ready || RingToneBox.SelectedItem is not ToneChoice choice) return;
        // The tone goes to the ringer and the settings at once, so a test ring that is playing or
        // the next ring uses it.
        App.Ringer.Tone = choice.Tone;
        App.Settings.RingTone = choice.Tone;
        App.SettingsStore.Save();
    }

    private void OnCallVolume(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        // Same as the ring volume: the value the call service reports back is the one stored.
        App.Calls.Volume = e.NewValue;
        App.Settings.CallVolume = App.Calls.Volume;
        App.SettingsStore.Save();
        ShowCallVolume();
    }

    private void ShowCallVolume() => CallVolumeText.Text =
        $"{App.Settings.CallVolume * 100:0}%";

    private void OnTestRing(object sender, RoutedEventArgs e)
    {
        // This window can be open while a call is already ringing, so a test must never
        // switch that ringing off by accident.
        if (App.Calls.State == CallState.Incoming)
        {
            // A real incoming call blocks the test, and its ringing is left alone.
            ResultText.Text = "Somebody is calling you right now.";
            return;
        }
        // The same button toggles, so a second press stops the test ring.
        if (App.Ringer.IsRinging)
        {
            App.Ringer.Stop();
            TestRingButton.Content = "Test";
            return;
        }
        App.Ringer.Start();
        // IsRinging is checked again because Start can return without any ring playing.
        if (App.Ringer.IsRinging)
        {
            TestRingButton.Content = "Stop";
            ResultText.Text = "";
        }
        else
        {
            // The speaker would not open, so there is nothing to hear.
            ResultText.Text = "No speaker would open, so nothing will ring on this machine.";
        }
    }

    private void OnRingToggled(object sender, RoutedEventArgs e)
    {
        // Switching ringing off also stops a test ring that is still playing.
        if (RingBox.IsChecked != true && App.Ringer.IsRinging)
        {
            // RingAudibly itself is not saved here; it waits for Apply like the other checkboxes.
            App.Ringer.Stop();
            TestRingButton.Content = "Test";
        }
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // Remembered, because a change of name is what the others see and has to be
        // announced to them once saved.
        string oldName = App.Settings.DisplayName;
        string newName = NameBox.Text.Trim();
        if (newName.Length == 0)
        {
            ResultText.Text = "Your name cannot be empty - it is what the others see when you call.";
            return;
        }
        // Checked before anything is changed, so a refusal leaves every setting as it was.
        string url = RendezvousUrlBox.Text.Trim();
        // Only an absolute http or https address passes. An empty box is accepted and saved as an
        // empty rendezvous address.
        bool valid = Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                     && (parsed.Scheme == "http" || parsed.Scheme == "https");
        if (url.Length > 0 && !valid)
        {
            ResultText.Text = "That does not look like a web address - it should start with https://";
            return;
        }
        // From here on every setting is written in memory, then saved once below.
        App.Settings.DisplayName = newName;

        App.Settings.CloseToTray = CloseToTrayBox.IsChecked == true;
        // Previous values of update checks, reachability and the address are kept so that only
        // real changes start their work after saving.
        bool previousUpdates = App.Settings.CheckForUpdates;
        App.Settings.CheckForUpdates = CheckForUpdatesBox.IsChecked == true;
        App.Settings.RingAudibly = RingBox.IsChecked == true;
        bool previousReach = App.Settings.ReachableFromInternet;
        App.Settings.ReachableFromInternet = ForwardBox.IsChecked == true;
        string previousUrl = App.Settings.RendezvousUrl;
        App.Settings.RendezvousUrl = url;

        bool wantAutostart = StartWithWindowsBox.IsChecked == true;
        // Autostart is changed only when the choice differs from the stored one.
        if (wantAutostart != App.Settings.StartWithWindows)
        {
            App.Settings.StartWithWindows = wantAutostart;
            Autostart.Apply(wantAutostart);
        }

        // The camera is saved only when Tag holds the list from FillCameras and the selection lies
        // inside it; otherwise the stored camera stays.
        if (CameraBox.Tag is System.Collections.Generic.List<CameraDevice> cameras &&
            CameraBox.SelectedIndex >= 0 && CameraBox.SelectedIndex < cameras.Count)
        {
            App.Settings.CameraLink = cameras[CameraBox.SelectedIndex].Link;
        }

        // Saved before the updater, groups and peers are told, so they act on stored values.
        App.SettingsStore.Save();

        // If update checking was switched on or off, the updater is told straight away.
        if (previousUpdates != App.Settings.CheckForUpdates)
        {
            _ = App.Updates.SettingChangedAsync();
        }

        // A new name means a fresh card going round, so that people who already have this one
        // saved are told what to call it instead of being left with the old one.
        if (!string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            // The comparison is ordinal, so a change of letter case alone counts as a new name.
            // ToList snapshots the groups before each one is announced.
            App.Groups.PublishCards(App.Sealing.PublicKeyText);
            foreach (var group in App.Groups.Groups.ToList())
                App.Peers.AnnounceToGroup(group);
        }

        // A change in reachability or in the rendezvous address restarts sharing and
        // places this machine again.
        if (previousReach != App.Settings.ReachableFromInternet ||
            previousUrl != App.Settings.RendezvousUrl)
        {
            // Sharing restarts first, then placement runs in the background without being awaited.
            App.Peers.Restart();
            _ = App.Finder.PlaceAsync();
            ResultText.Text = "Saved, and sharing restarted.";
        }
        else
        {
            ResultText.Text = "Saved.";
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Panels.Close(this);

    private sealed record ThemeChoice(Theme.Mode Mode, string Name)
    {
        /// <summary>
        /// The combo box shows this Name; ToneChoice does the same for ring tones.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record ToneChoice(RingTone Tone, string Name)
    {
        public override string ToString() => Name;
    }
}
