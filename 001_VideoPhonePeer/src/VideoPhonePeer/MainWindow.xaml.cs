using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;
using VideoPhonePeer.Views;

namespace VideoPhonePeer;

/// <summary>
/// The whole app: one page made of the call card (with the call view inside it, and the
/// no-group notice over it when it applies) and this window's header - the button bar
/// (Settings, the group buttons, Stop playing) over the subheading: the group's invite
/// code while there is one. A panel - the settings, the picker, a question - is laid
/// over this page. The app can stay in the tray and goes back to this page.
/// </summary>
public partial class MainWindow : Window, IPanelHost
{
    /// <summary>What runs, if anything, when the panel closes.</summary>
    private Action? _panelClosed;

    /// <summary>The panel now showing is one that asks to be seen in full - the settings.</summary>
    private bool _panelTall;

    /// <summary>
    /// Where such a panel is allowed to start: clear of this page's header, whatever is
    /// done with the window (dragged to the top, opened at its smallest).
    /// </summary>
    private const double TallPanelTop = 90;

    /// <summary>The call full screen, or back.</summary>
    private bool _fullScreen;

    /// <summary>How the window looked before full screen - back to it after.</summary>
    private WindowState _wasState;

    /// <summary>And how the page sat in it: the normal margin.</summary>
    private Thickness _wasRootMargin;

    public MainWindow()
    {
        InitializeComponent();
        NoGroupNameBox.Text = App.Settings.DisplayName;
        NoGroupCode.Submitted += () => OnJoinGroup(this, new RoutedEventArgs());
        CallStage.Attach(App.Calls);
        CallStage.FullScreenToggled += OnFullScreenToggled;
        App.Updates.Changed += RefreshUpdate;
        RefreshUpdate();
        App.LicenceChanged += RefreshLicence;
        RefreshLicence();

        // On a small screen, make sure the whole window fits.
        Rect work = SystemParameters.WorkArea;
        // On a small screen the window is clamped to the work area less 40 pixels each way. For
        // example, an 800-high window on a 720-high work area becomes 680.
        Width  = Math.Min(Width,  work.Width  - 40);
        Height = Math.Min(Height, work.Height - 40);
        // The minimum size follows the clamped size down. A MinHeight of 700 over a Height of 680
        // would otherwise push the window back past the work area.
        MinWidth  = Math.Min(MinWidth,  Width);
        MinHeight = Math.Min(MinHeight, Height);

        // Minimised, hand the camera back to the other apps; back on screen, take it
        // again.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) CallStage.Suspend(); else CallStage.ResumePreview(); };

        // Took the camera for another app meanwhile (a conference call, say), then it
        // was handed back: take it again whenever this window comes to the front.
        Activated += (_, _) => CallStage.RetryCamera();

        App.Peers.Peers.CollectionChanged += OnPeersChanged;
        App.Groups.Changed += Rebuild;
        App.Messages.Changed += RebuildMessages;
        App.Calls.PropertyChanged += OnCallPropertyChanged;
        Rebuild();
        RebuildMessages();
    }

    // --- The panel ------------------------------------------------------------

    private bool PanelOpen => PanelLayer.Visibility == Visibility.Visible;

    /// <summary>
    /// The settings, the picker or a question - laid over the whole page, which goes
    /// soft behind it so that its buttons cannot be used while the panel is there.
    /// </summary>
    /// <param name="width">What it is drawn at, in this app's own pixels.</param>
    public void ShowPanel(FrameworkElement panel, double width, bool tall = false, Action? closed = null)
    {
        // Closing the old panel runs its own closed action before this panel's action replaces it.
        if (PanelOpen) ClosePanel();     // never two

        // Whatever is open somewhere else (the messages list, the settings menu) closes:
        // this panel covers the page now, so what was open behind it could never be closed
        // afterwards.
        MessagesPopup.IsOpen = false;
        SettingsMenu.IsOpen = false;
        GroupTreePopup.IsOpen = false;

        _panelTall = tall;
        PanelCard.Width = width;
        PanelCard.VerticalAlignment = tall ? VerticalAlignment.Top : VerticalAlignment.Center;
        // A tall panel is capped at 800 high (90 + 710). Every panel starts 10 from the top, and
        // PlaceTallPanel moves a tall one down to where it belongs.
        PanelCard.MaxHeight = tall ? TallPanelTop + 710 : double.PositiveInfinity;
        PanelCard.Margin = new Thickness(24, TallPanelTop - 80, 24, 10);
        PanelContent.Content = panel;
        _panelClosed = closed;

        Page.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 10 };
        Page.IsEnabled = false;            // behind a panel, the page is for looking at
        // PanelOpen reads this visibility, so the panel only counts as open from here on.
        PanelLayer.Visibility = Visibility.Visible;   // and LAST, now that everything under it is ready
    }

    /// <summary>
    /// A tall panel starts near the top of the page - but it must not stick out of the
    /// bottom of a window that is too small or too low for it. It scrolls then; this
    /// only puts its start back into the window.
    /// </summary>
    private void PlaceTallPanel(object sender, SizeChangedEventArgs e)
    {
        // Only a tall panel that is showing is placed; other panels stay centred.
        if (!_panelTall || !PanelOpen) return;
        PanelCard.Measure(new Size(PanelLayer.ActualWidth, double.PositiveInfinity));
        // This is the card's own height, without its margins.
        double height = PanelCard.DesiredSize.Height - PanelCard.Margin.Top - PanelCard.Margin.Bottom;
        // The card's bottom sits 10 above the layer's bottom, and its top is kept between 10 and
        // 90. For example, a 700 layer and a 650 card give 40; a 900 layer gives 90; a 500 layer
        // gives 10, and the card scrolls.
        double top = Math.Clamp(PanelLayer.ActualHeight - 10 - height, 10, TallPanelTop);
        // Moves of under half a pixel are not applied. Applying them would start another layout
        // pass for nothing.
        if (Math.Abs(PanelCard.Margin.Top - top) > 0.5) PanelCard.Margin = new Thickness(24, top, 24, 10);
        else PanelLayer.InvalidateMeasure();
    }

    public void ClosePanel()
    {
        if (!PanelOpen) return;
        PanelLayer.Visibility = Visibility.Hidden;
        PanelContent.Content = null;
        Page.Effect = null;
        Page.IsEnabled = true;
        // The action is taken and cleared before it runs. If it opens another panel, that panel's
        // closed action is kept rather than wiped here.
        Action? closed = _panelClosed;
        _panelClosed = null;
        closed?.Invoke();
    }

    /// <summary>A "Sure?" question, as a panel of its own.</summary>
    private void Confirm(string title, string body, string okText, Action ok)
        => ShowPanel(new ConfirmPanel(title, body, okText, ok), width: 480);

    private void OnCallPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A panel left open over a call that comes in or starts is useless - and its
            // buttons would still work.
            case nameof(CallService.State):
            case nameof(CallService.Knocking):
                // The state is read again when this runs on the window's thread, not taken from
                // the event.
                Dispatcher.BeginInvoke(() =>
                {
                    if (App.Calls.Busy || App.Calls.Knocking) ClosePanel();
                });
                break;
        }
    }

    /// <summary>The video messages received, sent and still being carried, newest first.</summary>
    private void RebuildMessages()
    {
        // Received and sent messages count only when they are voice. Everything still being
        // carried is listed whatever its kind.
        var all = App.Messages.Received.Where(m => m.Kind == MessageKind.Voice)
            .Concat(App.Messages.Outgoing.Where(m => m.Kind == MessageKind.Voice))
            .Concat(App.Messages.Carrying)
            .OrderByDescending(m => m.RecordedUtc)
            .ToList();
        MessageList.ItemsSource = all;
        MessagesButton.Visibility = all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With nothing to list the button is gone, so a popup left open could not be closed from
        // it.
        if (all.Count == 0) MessagesPopup.IsOpen = false;
        int unheard = App.Messages.Unheard;
        // For example, 2 unheard gives "Messages - 2 new"; none unheard gives the total, as in
        // "Messages (5)".
        MessagesLabel.Text = unheard > 0 ? $"Messages - {unheard} new" : $"Messages ({all.Count})";
        MessagesLabel.SetResourceReference(TextBlock.ForegroundProperty, unheard > 0 ? "AccentBrush" : "TextMutedBrush");
        MessagesLabel.FontWeight = unheard > 0 ? FontWeights.SemiBold : FontWeights.Normal;
        StopPlayingButton.Visibility = App.Messages.IsPlaying ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnOpenMessages(object sender, RoutedEventArgs e) => MessagesPopup.IsOpen = true;

    private void OnPlayMessage(object sender, RoutedEventArgs e)
    {
        if (Context<Message>(sender) is not { } message) return;
        if (!App.Messages.Play(message)) MessagesLabel.Text = "Messages - no speaker";
    }

    private void OnStopPlaying(object sender, RoutedEventArgs e) => App.Messages.StopPlaying();

    private void RefreshUpdate()
    {
        UpdateCheck u = App.Updates;
        string me = "v" + UpdateCheck.Running;
        // No check has finished yet, so the time is left out.
        string when = u.CheckedAt is { } t ? $" Checked at {t:HH:mm}." : "";
        var (label, dot, ink, hover) = u.State switch
        {
            UpdateCheck.Status.Available =>
                ($"Update available - v{u.Newest}", "AccentBrush", "AccentBrush",
                 $"Video Phone Peer v{u.Newest} is out; this is {me}. Click to open the download page - installing it keeps your groups, messages and settings."),
            UpdateCheck.Status.Latest => (me + " - up to date", "GoodBrush", "TextMutedBrush",
                "This is the newest Video Phone Peer." + when + " Click to check again."),
            UpdateCheck.Status.Checking => (me + " - checking...", "TextMutedBrush", "TextMutedBrush",
                "Looking for a newer version."),
            UpdateCheck.Status.NotYet => (me, "TextMutedBrush", "TextMutedBrush",
                "Video Phone Peer will look for a newer version in a moment. Click to check now."),
            UpdateCheck.Status.Unknown => (me, "TextMutedBrush", "TextMutedBrush",
                $"Could not check for a newer version: {u.Problem}.{when} Click to try again."),
            _ => (me, "TextMutedBrush", "TextMutedBrush",
                "Checking for updates is off (Settings > App). Click to check once now."),
        };
        UpdateText.Text = label;
        UpdateText.FontWeight = u.State == UpdateCheck.Status.Available ? FontWeights.SemiBold : FontWeights.Normal;
        UpdateText.SetResourceReference(TextBlock.ForegroundProperty, ink);
        UpdateDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, dot);
        UpdateButton.ToolTip = hover;
    }

    /// <summary>
    /// The button for a trial that is about to run out, and only for one about to: when
    /// there is time to go, nothing is asked for.
    /// </summary>
    private void RefreshLicence()
    {
        int left = App.Trial.DaysLeft;
        // Hidden after unlocking, and hidden while more than 3 days are left.
        TrialButton.Visibility = !App.Unlocked && left <= 3 ? Visibility.Visible : Visibility.Collapsed;
        TrialText.Text = left == 1 ? "Free trial: last day" : $"Free trial: {left} days left";
    }

    private void OnTrialClicked(object sender, RoutedEventArgs e) => OpenSettings(SettingsPanel.Tab.App);

    private async void OnUpdateClicked(object sender, RoutedEventArgs e)
    {
        // In every state but Available, a click checks again instead of opening the page.
        if (App.Updates.State != UpdateCheck.Status.Available) { await App.Updates.CheckAsync(interactive: true); return; }
        // The download page opens in whatever the system uses for links. If that fails, it is only
        // logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.Updates.PageUrl) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Log.Warn("Could not open the download page: " + ex.Message); }
    }

    private void OnFullScreenToggled() => SetFullScreen(!_fullScreen);

    /// <summary>Escape closes the panel that is open, then leaves full screen; F11 goes either way.</summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Escape does one thing per press: the panel first, then full screen on the next press.
        if (e.Key == System.Windows.Input.Key.Escape && PanelOpen)
        {
            ClosePanel(); e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape && _fullScreen)
        {
            SetFullScreen(false); e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F11)
        {
            SetFullScreen(!_fullScreen); e.Handled = true;
        }
        else base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// The call view, the controls there and nothing else - right up to the screen's
    /// edges: the header goes, and so do the call card's border, rounding and padding.
    /// </summary>
    private void SetFullScreen(bool on)
    {
        if (on == _fullScreen) return;
        _fullScreen = on;
        if (on)
        {
            // A minimised window is remembered as Normal, so leaving full screen never minimises
            // it.
            _wasState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
            _wasRootMargin = Root.Margin;
            // Back to normal first, so that maximising without a frame covers the whole
            // screen, task bar included.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            Header.Visibility = Visibility.Collapsed;
            Root.Margin = new Thickness(0);
            CallCard.BorderThickness = new Thickness(0);
            CallCard.CornerRadius = new CornerRadius(0);
            CallCard.Padding = new Thickness(0);
        }
        else
        {
            // The state goes to Normal first, so that restoring the frame and then the old state
            // lays the window out afresh.
            WindowState = WindowState.Normal;   // out of "maximised" before the frame comes back
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = _wasState;
            Header.Visibility = Visibility.Visible;
            Root.Margin = _wasRootMargin;
            // Clearing the values, rather than setting them, returns the card to whatever its
            // style or markup gives.
            CallCard.ClearValue(Border.BorderThicknessProperty);
            CallCard.ClearValue(Border.CornerRadiusProperty);
            CallCard.ClearValue(Border.PaddingProperty);
        }
        CallStage.ShowFullScreen(on);
    }

    private void OnDeleteMessage(object sender, RoutedEventArgs e)
    {
        if (Context<Message>(sender) is not { } message) return;
        Confirm("Delete this message?", message.Summary, "Delete", () => App.Messages.Remove(message));
    }

    private void OnPeersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Collection events arrive on whatever thread changed the collection - never touch
        // the controls from there directly.
        Dispatcher.BeginInvoke(Rebuild);
    }

    private void FillGroups()
    {
        // The flag is reset in finally, so a failure while filling cannot leave every later pick
        // ignored.
        _fillingGroups = true;
        try
        {
            string mine = App.Groups.MyPeerId;
            // Groups are sorted by name. In each group this machine comes first, then people
            // waiting, then higher roles, then by name.
            List<GroupNode> roots = App.Groups.Groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new GroupNode(g, LabelFor(g), g.GroupId == App.Groups.ActiveGroupId,
                    PersonRow.Listed(g).OrderByDescending(m => m.PeerId == mine)
                        .ThenByDescending(m => m.IsPending)
                        .ThenByDescending(m => m.Role)
                        .ThenBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                        .Select(m => MemberNode.For(new PersonRow
                        {
                            Member = m,
                            Peer = App.Peers.Peers.FirstOrDefault(p => p.PeerId == m.PeerId),
                            IAmAdmin = g.CanAdminister(mine),
                            IsMe = m.PeerId == mine,
                        })).ToList()))
                .ToList();
            GroupTree.ItemsSource = roots;
            // The active group may be missing from the tree's choices; the label then reads "No
            // group".
            GroupPickerLabel.Text = App.Groups.Active is { } active ? LabelFor(active) : "No group";
            GroupPickerButton.IsEnabled = roots.Count > 0;
        }
        finally { _fillingGroups = false; }
    }

    internal static string LabelFor(GroupProfile group)
    {
        string mine = App.Groups.MyPeerId;
        // Until this machine is let in, only the wait is shown, with no count.
        if (!group.IsApproved(mine)) return group.Name + " (joined) - waiting";
        string own = group.IsOwner(mine) ? "yours" : "joined";
        var others = group.Members.Where(m => m.IsApproved && m.PeerId != mine).ToList();
        if (others.Count == 0) return group.Name + " (" + own + ")";
        // Online means listed among the current peers. For example, "Family (yours) - 2 of 3
        // online".
        int online = others.Count(m => App.Peers.Peers.Any(p => p.PeerId == m.PeerId));
        return $"{group.Name} ({own}) - {online} of {others.Count} online";
    }

    public sealed record GroupChoice(GroupProfile Group, string Label)
    {
        /// <summary>
        /// Controls that show this record display its label.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Set while the tree is being filled, so the selection that changes then is not taken as a pick.</summary>
    private bool _fillingGroups;

    private void Rebuild()
    {
        GroupProfile? group = App.Groups.Active;
        FillGroups();
        // An empty id is passed when there is no group.
        App.Chat.Show(group?.GroupId ?? "");
        CallStage.GroupChanged();

        // The rows are rebuilt from scratch every time.
        _rows.Clear();

        if (group is null)
        {
            CallButton.Visibility = WaitingButton.Visibility = Visibility.Collapsed;
            // Once the notice has been skipped, the subheading points to Settings instead.
            GroupSubText.Text = _skippedNoGroup ? "No group yet - start or join one in Settings > Groups." : "";
            GroupSubText.Visibility = _skippedNoGroup ? Visibility.Visible : Visibility.Collapsed;
            ShowCode("");
            // The first thing on the page, until there is a group to put in it - with a
            // way past it.
            ShowNoGroup(!_skippedNoGroup);
            return;
        }

        ShowNoGroup(false);
        string me = App.Groups.MyPeerId;
        bool iAdmin = group.CanAdminister(me);
        foreach (var m in PersonRow.Listed(group).OrderByDescending(m => m.IsPending)
            .ThenByDescending(m => m.Role).ThenBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            _rows.Add(new PersonRow { Member = m, Peer = App.Peers.Peers.FirstOrDefault(p => p.PeerId == m.PeerId),
                IAmAdmin = iAdmin, IsMe = m.PeerId == me });
        }

        bool awaitingMe = !App.Groups.IAmApproved;
        var others = Others();
        // Only approved people can be called; people waiting are counted separately.
        int callable = others.Count(r => r.Member.IsApproved);
        CallButton.Visibility = awaitingMe ? Visibility.Collapsed : Visibility.Visible;
        CallButton.IsEnabled = callable > 0;

        int waiting = others.Count(r => r.Member.IsPending);
        // The waiting button shows only to someone who can let people in.
        WaitingButton.Visibility = waiting > 0 && iAdmin ? Visibility.Visible : Visibility.Collapsed;
        WaitingLabel.Text = waiting == 1 ? "1 waiting to be let in" : $"{waiting} waiting to be let in";

        GroupSubText.Text = awaitingMe
            ? "You are waiting for someone in the group to let you in."
            : callable == 0 ? "Nobody else yet - give somebody the invite code" : "Invite code";
        GroupSubText.Visibility = GroupSubText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowCode(group.Code);

        // People who appeared while this machine still waits to be let in: announce to
        // them now, once each.
        CatchUp();
    }

    /// <summary>
    /// While waiting to be let in, this machine announces itself to each peer once for each group.
    /// </summary>
    private void CatchUp()
    {
        GroupProfile? group = App.Groups.Active;
        if (group is null || App.Groups.IAmApproved) return;
        foreach (PeerInfo peer in App.Peers.Peers.ToList())
            if (_greeted.Add(group.GroupId + " " + peer.PeerId)) _ = App.Peers.AnnounceAsync(peer, group.GroupId);
    }

    private readonly ObservableCollection<PersonRow> _rows = new();
    private readonly HashSet<string> _greeted = new(StringComparer.Ordinal);

    /// <summary>Somebody else in the group, wherever they are in it.</summary>
    private List<PersonRow> Others() => _rows.Where(r => !r.IsMe).ToList();

    private static T? Context<T>(object sender) where T : class =>
        (sender as FrameworkElement)?.DataContext as T;

    private void OnCall(object sender, RoutedEventArgs e)
    {
        List<PersonRow> others = Others();
        if (others.Count == 0) return;
        // One other person who can be called is called straight away. Anyone else, and a single
        // person who cannot be called, goes through the picker.
        if (others.Count == 1 && others[0].CanCall) { App.Calls.CallAsync(others[0].Peer!); return; }

        // Everybody, those who can be called first - the others are shown as waiting to be
        // let in or offline. Two or more chosen gives a group call.
        var options = others.OrderByDescending(r => r.CanCall).ThenBy(r => r.Member.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(r => new CallPickerPanel.Option(r.Peer ?? new PeerInfo { PeerId = r.Member.PeerId, Name = r.Member.DisplayName },
                r.Name, r.CanCall,
                r.CanCall ? "" : r.Member.IsPending ? "waiting to be let in" : "offline"));
        ShowPanel(new CallPickerPanel(options, room: 3, adding: false, chosen => App.Calls.CallAsync(chosen)), 440);
    }

    private void OnWaiting(object sender, RoutedEventArgs e)
        => OpenSettings(SettingsPanel.Tab.People);

    /// <summary>The group to work in - remembered, so the next start comes straight up in it.</summary>
    private void OnGroupTreePicked(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selection changes caused by refilling the tree are not picks.
        if (_fillingGroups || e.NewValue is not GroupNode node) return;
        GroupTreePopup.IsOpen = false;
        // Picking the group already in use only closes the popup.
        if (node.Group.GroupId == App.Groups.ActiveGroupId) return;
        App.Groups.SetActive(node.Group.GroupId); Rebuild();
    }

    /// <summary>
    /// Create: the name first, when it is still asked for. Join: the name too, when it is
    /// asked for; the code needs all five words.
    /// </summary>
    private void OnCreateGroup(object sender, RoutedEventArgs e)
    {
        if (!KeepNoGroupName()) return;
        StartOrJoin(WelcomePanel.Mode.Create);
    }

    private async void OnJoinGroup(object sender, RoutedEventArgs e)
    {
        if (!KeepNoGroupName()) return;
        if (!NoGroupCode.IsComplete)
        { NoGroupStatus.Text = "Type all five words of the invite code - spaces or dashes between them both work."; NoGroupCode.FocusFirstEmpty(); return; }

        // The peers are copied now, so changes during the join do not touch this list.
        List<(string host, int port)> peers = App.Peers.Peers.Select(p => (p.Host, p.Port)).ToList();
        // The button is off while joining, so a second click cannot start a second join.
        NoGroupJoinButton.IsEnabled = false;
        GroupJoiner.Outcome outcome = await App.Joiner.JoinAsync(NoGroupCode.Code, peers, typedOnly: false, say: t => NoGroupStatus.Text = t);
        NoGroupJoinButton.IsEnabled = true;
        NoGroupStatus.Text = outcome.Message;
        if (!outcome.Ok) return;
        NoGroupCode.Clear();
        Rebuild();
    }

    private bool KeepNoGroupName()
    {
        // The name panel is hidden once the name has been set, so nothing is asked.
        if (NoGroupNamePanel.Visibility != Visibility.Visible) return true;     // already set
        string name = NoGroupNameBox.Text.Trim();
        if (name.Length == 0)
        {
            NoGroupStatus.Text = "Put your name in first, so the others know who is calling.";
            NoGroupNameBox.Focus();
            return false;
        }
        // SetUp keeps the name from being asked for again; ShowNoGroup reads it.
        App.Settings.DisplayName = name; App.Settings.SetUp = true; App.SettingsStore.Save();
        NoGroupNamePanel.Visibility = Visibility.Collapsed;
        return true;
    }

    private void StartOrJoin(WelcomePanel.Mode mode)
        => ShowPanel(new WelcomePanel(mode), 620, closed: Rebuild);

    /// <summary>
    /// The no-group notice, over the call card. While it is up and there is no group at
    /// all, the page behind it is blurred and switched off, so the call buttons there do
    /// not answer to clicks meant for the notice.
    /// </summary>
    private void ShowNoGroup(bool show)
    {
        NoGroupOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // When groups already exist, this blur and lock are lifted again further down.
        Root.Effect = show ? new System.Windows.Media.Effects.BlurEffect { Radius = 14 } : null;
        Root.IsEnabled = !show;
        if (!show) return;
        // The name is asked for until it has been set up once.
        NoGroupNamePanel.Visibility = App.Settings.SetUp ? Visibility.Collapsed : Visibility.Visible;
        bool hasGroups = App.Groups.HasAnyGroup;
        NoGroupTitle.Text = hasGroups ? "No group in view" : "Welcome to Video Phone Peer";
        NoGroupText.Text = hasGroups
            ? "Pick one of your groups from the list at the top left, or create or join another."
            : "Create a group and give the others its invite code.\nOr join one with a code somebody gave you.";
        // The notice asks the person to pick from the list at the top left, so the page has to
        // stay usable then.
        if (hasGroups) { Root.Effect = null; Root.IsEnabled = true; }
    }

    private bool _skippedNoGroup;
    /// <summary>
    /// Rebuilding with the flag set drops the notice and shows the hint in its place.
    /// </summary>
    private void OnSkipNoGroup(object sender, RoutedEventArgs e) { _skippedNoGroup = true; Rebuild(); }

    /// <summary>The code in full, for a person to give - click to copy it.</summary>
    private void ShowCode(string code)
    {
        SubCodeText.Text = code;
        SubCodeText.Visibility = CopyCodeButton.Visibility = code.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCopyCode(object sender, RoutedEventArgs e)
    {
        if (SubCodeText.Text.Length == 0) return;
        // A clipboard that cannot be opened throws COMException; it is logged, not raised.
        try { Clipboard.SetText(SubCodeText.Text); Log.Info("Copied the invite code - paste it into a message to whoever you want in the group."); }
        catch (COMException ex) { Log.Warn("Could not copy the invite code: " + ex.Message); }
    }

    // --- Smaller parts --------------------------------------------------------

    private void OnSettings(object sender, RoutedEventArgs e) => SettingsMenu.IsOpen = true;

    /// <summary>Close from the settings menu - the same as the window's own close button.</summary>
    private void OnCloseFromMenu(object sender, RoutedEventArgs e)
    {
        SettingsMenu.IsOpen = false;
        Close();
    }

    /// <summary>One of the menu's lines - its tag names the tab the panel opens at.</summary>
    private void OnSettingsMenuItem(object sender, RoutedEventArgs e)
    {
        SettingsMenu.IsOpen = false;
        // A tag that names no tab opens nothing.
        if ((sender as FrameworkElement)?.Tag is string tag && Enum.TryParse(tag, out SettingsPanel.Tab tab))
            OpenSettings(tab);
    }

    private void OpenSettings(SettingsPanel.Tab tab)
    {
        SettingsPanel panel = new();
        panel.Show(tab);
        // The camera may have been changed in the settings, so the call view is told, and the page
        // is rebuilt.
        ShowPanel(panel, 620, tall: true, closed: () => { CallStage.CameraChanged(); Rebuild(); });
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing always lets go of the camera, closes any panel, leaves full screen and
        // drops any call. With close-to-tray switched on (and the app not quitting or
        // locked) the window is only hidden; otherwise it really closes.
        CallStage.Suspend();
        // Closing the panel and leaving full screen come before the window is hidden or closed.
        // The window then comes back from the tray in its normal state.
        ClosePanel();
        SetFullScreen(false);
        if (App.Calls.Busy) App.Calls.HangUp("");

        if (App.Settings.CloseToTray && !App.Quitting && !App.Locked)
        {
            // Cancelling the close keeps the window and its subscriptions alive for the tray.
            e.Cancel = true;
            Hide();                      // keep running in the tray; just stop showing the window
        }
        else
        {
            // The services outlive the window, so the handlers are taken off here. Otherwise they
            // would keep a closed window alive and keep calling into it.
            App.Peers.Peers.CollectionChanged -= OnPeersChanged;
            App.Groups.Changed -= Rebuild;
            App.Messages.Changed -= RebuildMessages;
            App.Updates.Changed -= RefreshUpdate;
            App.LicenceChanged -= RefreshLicence;
            App.Calls.PropertyChanged -= OnCallPropertyChanged;
            base.OnClosing(e);
        }
    }
}

/// <summary>A group in the picker's tree: the group, and the people in it.</summary>
public sealed class GroupNode(GroupProfile group, string label, bool current, List<MemberNode> people)
{
    public GroupProfile Group { get; } = group;
    public string Label { get; } = label;

    /// <summary>The one being worked in - bold.</summary>
    public bool Current { get; } = current;

    public List<MemberNode> People { get; } = people;
}
