/*
 * Runs the call screen. Attach ties it to a CallService, a DeviceCheck, the shown chat and the
 * activity log, and every change event from them ends in Paint. Paint either shows the camera and
 * microphone check stage before a call or the call stage with tiles, clock and controls. A 100 ms
 * timer redraws the microphone meter and, while talking or recording, the whole screen. The
 * handlers share a few flags (swapped pictures, full screen, speaker off, chat shown, dismissed
 * offer), so Paint always reads them fresh. Attach must run before the buttons are used, and most
 * entry points return early while _calls is still null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Views;

/// <summary>
/// The call screen: the camera and microphone check before a call, the call itself,
/// the chat, and the offer to leave a message for whoever did not answer.
/// </summary>
public partial class CallView : UserControl
{
    /// <summary>
    /// Stays null until Attach, and several methods test it to know whether the view has been
    /// attached yet.
    /// </summary>
    private CallService _calls;
    /// <summary>
    /// Created in Attach together with _calls, so code that has already checked _calls for null can
    /// use it directly.
    /// </summary>
    private DeviceCheck _check;
    /// <summary>
    /// Built on the first Loaded event and reused when the control is loaded again.
    /// </summary>
    private DispatcherTimer _tick;
    /// <summary>
    /// Only known once the tiles' UniformGrid has loaded, so ShapeTiles does nothing before that.
    /// </summary>
    private UniformGrid _tileGrid;
    /// <summary>
    /// Stays false until the end of Attach, so the slider value set there does not go through
    /// OnVolume and save the settings.
    /// </summary>
    private bool _ready;
    private bool _chatVisible;
    /// <summary>
    /// Holds the Missed list that was last sent to or dismissed. It is compared by reference, so a
    /// new Missed list brings the offer back.
    /// </summary>
    private IReadOnlyList<PeerInfo> _offerDone;
    private bool _fullScreen;
    /// <summary>
    /// When set, the other person's picture goes into the small box and the owner's own picture
    /// fills the swap stage.
    /// </summary>
    private bool _swapped;
    /// <summary>
    /// The speaker is silenced by setting the service volume to 0 while the slider keeps the last
    /// chosen level.
    /// </summary>
    private bool _speakerOff;
    /// <summary>
    /// The last check note, kept so that a repaint does not log the same note again.
    /// </summary>
    private string _checkNote = "";

    public CallView()
    {
        InitializeComponent();
        // Coming back into view restarts the preview. ResumePreview does its own checks, so hiding
        // the view needs nothing here.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) ResumePreview();
        };
    }

    /// <summary>
    /// Subscriptions are made before the first Paint, and _ready is set only after the controls
    /// have been given their values from the settings.
    /// </summary>
    public void Attach(CallService calls)
    {
        _calls = calls;
        _check = new DeviceCheck(Dispatcher);
        _check.Changed += Paint;
        // The saved camera choice goes into the service before the PropertyChanged subscription,
        // so any notice from this assignment does not reach OnCallChanged.
        _calls.CameraOff = App.Settings.CameraOff;
        _calls.PropertyChanged += OnCallChanged;

        Tiles.ItemsSource = _calls.Others;
        _calls.Others.CollectionChanged += OnOthersChanged;

        ChatList.ItemsSource = App.Chat.Shown;
        App.Chat.Shown.CollectionChanged += OnChatChanged;

        ActivityList.ItemsSource = Log.Entries;
        // The activity glow takes the accent colour only when that resource exists as a solid
        // brush. Otherwise it keeps its own colour.
        if (TryFindResource("AccentBrush") is SolidColorBrush accent) ActivityGlow.Color = accent.Color;

        ActivityButton.IsChecked = App.Settings.ShowActivity;
        ShowActivity();

        _chatVisible = App.Settings.ShowChat;
        ChatToggleButton.IsChecked = _chatVisible;
        ShowChatTip();

        // This raises the slider's ValueChanged, but OnVolume ignores it because _ready is still
        // false.
        VolumeSlider.Value = _calls.Volume;
        ShowVolume();

        _ready = true;
        Paint();
    }

    /// <summary>
    /// Stops only the device check. Before Attach, _check is null and the call does nothing.
    /// </summary>
    public void Suspend() => _check?.Stop();

    /// <summary>
    /// Starts the device check only if it is attached and not running, the camera is on, no call is
    /// busy, no message is being recorded, the view is visible and its window is not minimized.
    /// </summary>
    public void ResumePreview()
    {
        if (_calls == null || _check.Running || _calls.CameraOff) return;
        if (_calls.Busy || App.Messages.IsRecording || !IsVisible) return;

        var window = Window.GetWindow(this);
        if (window != null && window.WindowState == WindowState.Minimized) return;

        // The check starts with the call's current mute and camera state, so the preview matches
        // what the others would get.
        _check.Start(App.Settings.CameraLink, _calls.Muted, _calls.CameraOff);
    }

    public void RetryCamera() => _check?.RetryCamera();

    public event Action FullScreenToggled;

    private void OnFullScreen(object sender, RoutedEventArgs e) => FullScreenToggled?.Invoke();

    /// <summary>
    /// Full screen drops the stage border and rounded corners. Both buttons get the same Tag,
    /// "full" or null.
    /// </summary>
    public void ShowFullScreen(bool on)
    {
        _fullScreen = on;
        FullScreenButton.Tag = on ? "full" : null;
        SwapButton.Tag = FullScreenButton.Tag;
        StageBorder.BorderThickness = new Thickness(on ? 0 : 1);
        StageBorder.CornerRadius = new CornerRadius(on ? 0 : 10);
        FullScreenButton.Content = FindResource(on ? "Icon.ExitFullScreen" : "Icon.FullScreen");
        FullScreenButton.ToolTip = on ? "Exit full screen (Esc)" : "Full screen";
        Paint();
    }

    /// <summary>
    /// A running check is restarted so it picks up the newly chosen camera. A check that is not
    /// running stays off until ResumePreview.
    /// </summary>
    public void CameraChanged()
    {
        if (_calls == null) return;
        if (_check.Running) _check.Start(App.Settings.CameraLink, _calls.Muted, _calls.CameraOff);
        Paint();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The timer runs at Background priority, so its repaints give way to input and layout.
        _tick ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        // Removing before adding keeps exactly one OnTick handler, however often the control is
        // loaded and unloaded.
        _tick.Tick -= OnTick;
        _tick.Tick += OnTick;
        _tick.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => _tick?.Stop();

    private void OnTick(object sender, EventArgs e)
    {
        // The timer can tick before Attach, and there is nothing to draw then.
        if (_calls == null) return;

        PaintMeter();
        // A full repaint is needed only when the clock or the recorded seconds move, which happens
        // while talking or recording.
        if (_calls.State == CallState.Talking || App.Messages.IsRecording) Paint();
    }

    private void OnCallChanged(object sender, PropertyChangedEventArgs e)
    {
        // The volume can change in the service without the slider being touched, so the slider is
        // brought into line first.
        if (e.PropertyName == nameof(CallService.Volume)) FollowVolume();
        Paint();
    }

    private void FollowVolume()
    {
        // What the view currently shows as the volume is 0 while the speaker is off. If the
        // service agrees within 0.0001, the change came from this view and nothing is redone.
        var shown = _speakerOff ? 0 : VolumeSlider.Value;
        if (Math.Abs(_calls.Volume - shown) < 0.0001) return;

        // The service volume is read before the toggle and the slider are touched, because their
        // handlers can write _calls.Volume.
        var volume = _calls.Volume;
        // _speakerOff is cleared before the button is unchecked, so OnSpeakerToggle sees no change
        // and returns at once.
        _speakerOff = false;
        SpeakerButton.IsChecked = false;
        VolumeSlider.Value = volume;
        ShowVolume();
    }

    private void OnTileGridLoaded(object sender, RoutedEventArgs e)
    {
        _tileGrid = sender as UniformGrid;
        ShapeTiles();
    }

    private void OnOthersChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        ShapeTiles();
        Paint();
    }

    private void OnChatChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        Paint();
        // The scroll waits at Background priority so the new chat line is laid out before
        // scrolling to the bottom.
        Dispatcher.BeginInvoke(new Action(() => ChatScroll.ScrollToBottom()), DispatcherPriority.Background);
    }

    private void ShapeTiles()
    {
        if (_tileGrid == null || _calls == null) return;

        var count = _calls.Others.Count;
        // Columns by participant count: 0 or 1 gives 1 column, 2 to 4 give 2 (e.g. 3 people fill a
        // 2 by 2 grid), and 5 or more give 3.
        _tileGrid.Columns = count <= 1 ? 1 : count <= 4 ? 2 : 3;
    }

    private bool ShowingCall => _calls.Busy;

    private void Paint()
    {
        PaintCall();
        // Outside full screen the control row is always shown. In full screen the chat and echo
        // hint are hidden, and the controls show only while a call can be answered. This overrides
        // what PaintCall set.
        if (!_fullScreen || _calls == null)
        {
            ControlRow.Visibility = Visibility.Visible;
            return;
        }

        ChatRow.Visibility = Visibility.Collapsed;
        EchoHint.Visibility = Visibility.Collapsed;
        ControlRow.Visibility = _calls.CanAnswer ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PaintCall()
    {
        if (_calls == null) return;

        var state = _calls.State;
        // The preview gives way to a call or a recording and comes back otherwise. ResumePreview
        // still refuses when the conditions do not allow it.
        if ((_calls.Busy || App.Messages.IsRecording) && _check.Running) Suspend();
        else ResumePreview();

        var calling = ShowingCall;
        CallRow.Visibility = calling ? Visibility.Visible : Visibility.Collapsed;
        PaintToggles();
        CheckStage.Visibility = calling ? Visibility.Collapsed : Visibility.Visible;

        // With no call on, the check stage is shown. Chat input appears only when the active group
        // has another approved member to send to.
        if (!calling)
        {
            PaintCheck();
            Tiles.Visibility = Visibility.Collapsed;
            WaitingText.Visibility = Visibility.Collapsed;
            ChatOverlay.Visibility = _chatVisible && App.Chat.Shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ChatRow.Visibility = _chatVisible ? Visibility.Visible : Visibility.Collapsed;

            var somebody = HasSomebodyElse();
            ChatBox.Visibility = ChatSendButton.Visibility = somebody ? Visibility.Visible : Visibility.Collapsed;
            ChatBox.IsEnabled = ChatSendButton.IsEnabled = somebody;
            ChatIdleText.Visibility = somebody ? Visibility.Collapsed : Visibility.Visible;
            ChatClearButton.Visibility = App.Chat.Shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            KnockStrip.Visibility = Visibility.Collapsed;
            PaintMessage(state);
            EchoHint.Visibility = Visibility.Collapsed;
            ClockText.Text = "";
            RateText.Text = "";
            CallInfo.Visibility = Visibility.Collapsed;
            return;
        }

        // Tiles show while ringing, connecting or talking. Any other call state shows the
        // service's status text instead.
        var tiles = state is CallState.Ringing or CallState.Connecting or CallState.Talking;
        Tiles.Visibility = tiles ? Visibility.Visible : Visibility.Collapsed;

        if (state == CallState.Talking)
        {
            // The first connected participant is the one paired with the owner's own picture. With
            // nobody connected, the labels say "Not connected" with no note.
            var other = _calls.Others.FirstOrDefault(p => p.State == ParticipantState.Connected);
            PaintMine(_calls.MyPicture as ImageSource,
                _calls.CameraOff ? "Camera off" : "Starting the camera...",
                other?.Picture as ImageSource,
                other?.Name ?? "Not connected",
                other == null ? "" : "camera off");
            // When swapped, the owner's own picture fills the stage, so the tiles are hidden under
            // it.
            if (_swapped) Tiles.Visibility = Visibility.Collapsed;
        }
        else
        {
            HideMine();
        }

        WaitingText.Text = tiles ? "" : _calls.Status;
        WaitingText.Visibility = tiles ? Visibility.Collapsed : Visibility.Visible;

        var connected = state == CallState.Talking;
        // The elapsed time shows as minutes and seconds, e.g. 75 seconds shows as 01:15.
        ClockText.Text = connected ? $"{_calls.Elapsed:mm\\:ss}" : "";
        CallInfo.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        // A Host path reads as "local network", e.g. "512 kbit/s, local network". Any other path
        // shows its enum name in lower case.
        RateText.Text = !connected
            ? ""
            : _calls.Path != CandidateKind.Host
                ? $"{_calls.KilobitsPerSecond} kbit/s, {_calls.Path.ToString().ToLowerInvariant()}"
                : $"{_calls.KilobitsPerSecond} kbit/s, local network";

        AnswerButton.Visibility = _calls.CanAnswer ? Visibility.Visible : Visibility.Collapsed;
        // Adding people is offered only inside a call whose Room is above zero.
        AddButton.Visibility = _calls.InCall && _calls.Room > 0 ? Visibility.Visible : Visibility.Collapsed;
        KnockStrip.Visibility = _calls.Knocking ? Visibility.Visible : Visibility.Collapsed;
        KnockTitle.Text = _calls.KnockName + " is calling you";
        // The label follows the same test as OnHangUp, so "Decline" declines and "Hang up" hangs
        // up.
        HangUpButton.Content = state == CallState.Incoming ? "Decline" : "Hang up";
        PaintToggles();

        EchoHint.Visibility = connected && !_calls.EchoCancelled ? Visibility.Visible : Visibility.Collapsed;
        ChatRow.Visibility = _chatVisible ? Visibility.Visible : Visibility.Collapsed;
        // During a call the chat box stays visible but takes input only once talking.
        ChatBox.IsEnabled = connected;
        ChatSendButton.IsEnabled = connected;
        ChatBox.Visibility = ChatSendButton.Visibility = Visibility.Visible;
        ChatIdleText.Visibility = Visibility.Collapsed;
        ChatOverlay.Visibility = _chatVisible && App.Chat.Shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ChatClearButton.Visibility = App.Chat.Shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PaintMessage(state);
    }

    private void PaintToggles()
    {
        MuteButton.IsChecked = _calls.Muted;
        MuteGlyph.Content = FindResource(_calls.Muted ? "Icon.MicOff" : "Icon.Mic");
        CameraButton.IsChecked = _calls.CameraOff;
        CameraGlyph.Content = FindResource(_calls.CameraOff ? "Icon.VideoOff" : "Icon.Video");

        // The warning appears only while busy with a call. Both muted and camera off gives the
        // combined sentence, which is checked first.
        LevelText.Text = !_calls.Busy ? ""
            : _calls.Muted && _calls.CameraOff ? "they will not hear or see you"
            : _calls.Muted ? "they cannot hear you"
            : _calls.CameraOff ? "they cannot see you"
            : "";
    }

    private void PaintCheck()
    {
        var running = _check.Running;
        // The note is chosen in this order: a microphone problem, then the speak-now hint when
        // echo cancelling works, then the headphones advice. It is empty while the check is
        // stopped.
        var note = !running ? ""
            : _check.MicrophoneProblem.Length > 0 ? _check.MicrophoneProblem
            : _check.EchoCancelled ? "Say something - the bar in the Mic button should move."
            : "Echo cancelling is not available here - use headphones on a call.";
        // A note is logged only when it changes to a non-empty text. Stopping clears _checkNote,
        // so the same note is logged again after a restart.
        if (note != _checkNote && note.Length > 0) Log.Info(note);
        _checkNote = note;

        CheckIdleTitle.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        if (running)
        {
            CheckIdleText.Text = _check.CameraProblem.Length == 0
                ? ""
                : _check.CameraProblem + "\nIt tries again when you come back to this window - or turn Cam off and on.";
            PaintMine(_check.Picture, _check.CameraOn ? "Starting the camera..." : "Camera off", null, "Not connected", "");
        }
        else
        {
            CheckIdleTitle.Text = "Ready when you are";
            CheckIdleText.Text = "Turn on the camera to see and hear yourself before you ring anybody - it is what the others will see and hear.";
            HideMine();
        }

        // The idle panel is hidden only when a running check is swapped onto the big stage. The
        // nobody chip follows it.
        CheckIdle.Visibility = running && _swapped ? Visibility.Collapsed : Visibility.Visible;
        NobodyChip.Visibility = CheckIdle.Visibility;
    }

    private void OnSwap(object sender, RoutedEventArgs e)
    {
        _swapped = !_swapped;
        Paint();
    }

    /// <summary>
    /// Not swapped, the small box shows the owner's picture labelled "you". Swapped, it shows the
    /// other person's picture, name and no-picture text, and the swap stage shows the owner's
    /// picture.
    /// </summary>
    private void PaintMine(ImageSource mine, string mineNone, ImageSource other, string otherName, string otherNone)
    {
        var small = _swapped ? other : mine;
        MyImage.Source = small;
        MineNoPicture.Text = _swapped ? otherNone : mineNone;
        MineNoPicture.Visibility = small == null ? Visibility.Visible : Visibility.Collapsed;
        MineLabel.Text = _swapped ? otherName : "you";
        MineBox.Visibility = Visibility.Visible;

        SwapStage.Visibility = _swapped ? Visibility.Visible : Visibility.Collapsed;
        SwapImage.Source = _swapped ? mine : null;
        SwapNoPicture.Text = mineNone;
        SwapNoPicture.Visibility = _swapped && mine == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HideMine()
    {
        MineBox.Visibility = Visibility.Collapsed;
        SwapStage.Visibility = Visibility.Collapsed;
    }

    private void PaintMeter()
    {
        // The level comes from the check while it runs, otherwise from the microphone while
        // talking, otherwise 0.
        var level = _check.Running ? _check.Level
            : _calls.State == CallState.Talking ? _calls.MicLevel
            : 0;
        // The square root lifts quiet input, e.g. a level of 0.25 fills half the bar. Levels are
        // clamped to 0 to 1 first.
        var fill = Math.Sqrt(Math.Clamp(level, 0, 1));
        // The fill is 2 less than the track width at most. Max keeps it from going negative when
        // the track is narrower or not yet laid out.
        MeterFill.Width = Math.Max(0, (MeterTrack.ActualWidth - 2) * fill);
    }

    private void PaintMessage(CallState state)
    {
        var missed = _calls.Missed;

        // While recording, the strip shows who the message is for, the time recorded, and Send and
        // Discard in place of No thanks.
        if (App.Messages.IsRecording)
        {
            MessageStrip.Visibility = Visibility.Visible;
            MessageTitle.Text = missed.Count == 0
                ? "Recording a message"
                : "Recording a message for " + NamesOf(missed);

            // Remaining seconds are MaxSeconds minus the seconds recorded. Once 10 or fewer are
            // left, the hint turns into a countdown.
            var left = Postbox.MaxSeconds - App.Messages.RecordedSeconds;
            MessageHint.Text = left > 10
                ? "Say what you rang about, then press Send."
                : $"{left:0} seconds left - it stops on its own at a minute.";
            MessageClock.Text = TimeSpan.FromSeconds(App.Messages.RecordedSeconds).ToString("m\\:ss");
            RecordButton.Content = "Send";
            DiscardButton.Visibility = Visibility.Visible;
            NoThanksButton.Visibility = Visibility.Collapsed;

            // This check runs on every repaint, and the timer repaints while recording, so
            // reaching the limit sends the message without a click.
            if (App.Messages.RecordedSeconds >= Postbox.MaxSeconds) Send();
            return;
        }

        // The offer appears only after an ended call with people missed, and not for the Missed
        // list already sent to or dismissed.
        var offer = state == CallState.Ended && missed.Count > 0 && !ReferenceEquals(missed, _offerDone);
        MessageStrip.Visibility = offer ? Visibility.Visible : Visibility.Collapsed;
        MessageClock.Text = "";
        RecordButton.Content = "Leave a message";
        DiscardButton.Visibility = Visibility.Collapsed;
        NoThanksButton.Visibility = offer ? Visibility.Visible : Visibility.Collapsed;
        if (!offer) return;

        MessageTitle.Text = NamesOf(missed) + " did not answer";
        MessageHint.Text = missed.Count == 1
            ? "You can leave a message. It reaches them the next time their machine is on."
            : "You can leave one message for all of them. It reaches each the next time their machine is on.";
    }

    private void OnRecord(object sender, RoutedEventArgs e)
    {
        // The same button sends while recording, because PaintMessage labels it "Send" then.
        if (App.Messages.IsRecording)
        {
            Send();
            return;
        }

        if (_calls.Missed.Count == 0) return;

        // When recording cannot start, only the hint changes. No Paint follows, so the message
        // stays on screen.
        if (!App.Messages.StartRecording())
        {
            MessageHint.Text = "No microphone would open, so there is nothing to record with.";
            return;
        }
        Paint();
    }

    private void Send()
    {
        var missed = _calls.Missed;
        // With nobody missed there is no one to send to, so the recording is dropped.
        if (missed.Count == 0)
        {
            App.Messages.CancelRecording();
            Paint();
            return;
        }

        var messages = App.Messages.StopRecording(missed, _calls.MissedGroupId);
        // No messages back means the recording was too short. Paint runs first, so it cannot
        // overwrite the hint set after it.
        if (messages.Count == 0)
        {
            Paint();
            MessageHint.Text = "That was too short to send.";
            return;
        }

        // Each delivery is started and not awaited, and the offer is closed right away.
        foreach (var message in messages)
        {
            _ = App.Messages.DeliverAsync(message);
        }
        Dismiss();
    }

    private void OnNoThanks(object sender, RoutedEventArgs e) => Dismiss();

    private void OnDiscard(object sender, RoutedEventArgs e)
    {
        App.Messages.CancelRecording();
        Paint();
    }

    private void Dismiss()
    {
        // The offer is closed for this exact Missed list only.
        _offerDone = _calls.Missed;
        Paint();
    }

    /// <summary>
    /// Names are joined like a sentence, e.g. [Ann, Bo, Cy] gives "Ann, Bo and Cy", two names give
    /// "Ann and Bo", and none gives "".
    /// </summary>
    private static string NamesOf(IReadOnlyList<PeerInfo> people) => people.Count switch
    {
        0 => "",
        1 => people[0].Name,
        _ => string.Join(", ", people.Take(people.Count - 1).Select(p => p.Name)) + " and " + people[people.Count - 1].Name
    };

    private void OnVolume(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;

        // Moving the slider while the speaker is off turns the speaker back on. The toggle handler
        // then sets the volume from the slider.
        if (_speakerOff) SpeakerButton.IsChecked = false;
        _calls.Volume = e.NewValue;
        ShowVolume();
        // Each slider change is stored in the settings and saved at once.
        App.Settings.CallVolume = _calls.Volume;
        App.SettingsStore.Save();
    }

    private void ShowVolume()
    {
        VolumeText.Text = _speakerOff ? "off" : $"{_calls.Volume * 100:0}%";
    }

    private void OnSpeakerToggle(object sender, RoutedEventArgs e)
    {
        // Off sets the service volume to 0 but keeps the slider where it is. On restores the
        // slider's value. Neither is saved to the settings.
        var off = SpeakerButton.IsChecked == true;
        if (_calls == null || _speakerOff == off) return;

        _speakerOff = off;
        _calls.Volume = off ? 0 : VolumeSlider.Value;
        ShowVolume();
    }

    private async void OnAnswer(object sender, RoutedEventArgs e) => await _calls.AnswerAsync();

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // If no one can be added, a line is logged. Otherwise a picker opens, and each choice
        // starts AddAsync without awaiting it.
        var free = _calls.Addable();
        if (free.Count == 0)
        {
            Log.Info("Nobody else in the house can be reached right now.");
            return;
        }

        Panels.HostOf(this)?.ShowPanel(new CallPickerPanel(free, _calls.Room, adding: true, chosen =>
        {
            _ = _calls.AddAsync(chosen);
        }), 440, false, null);
    }

    private async void OnAcceptKnock(object sender, RoutedEventArgs e) => await _calls.AcceptKnockAsync();
    private void OnDeclineKnock(object sender, RoutedEventArgs e) => _calls.DeclineKnock();

    private void OnHangUp(object sender, RoutedEventArgs e)
    {
        // An incoming call is declined. Any other state is hung up.
        if (_calls.State == CallState.Incoming) _calls.Decline();
        else _calls.HangUp();
    }

    private void OnMute(object sender, RoutedEventArgs e)
    {
        var muted = MuteButton.IsChecked == true;
        // PaintToggles sets IsChecked from the service, so an unchanged state returns here and
        // does not go round again.
        if (_calls == null || _calls.Muted == muted) return;

        _calls.Muted = muted;
        // The running check is told about the mute as well, so the preview follows the call's
        // microphone state.
        _check.SetMicMuted(_calls.Muted);
        Paint();
    }

    /// <summary>
    /// Turns the owner's own camera off or on, and remembers the choice in the settings.
    /// Switching it off also stops the camera check.
    /// </summary>
    private void OnCamera(object sender, RoutedEventArgs e)
    {
        var off = CameraButton.IsChecked == true;
        // PaintToggles writes IsChecked back from the service, so an unchanged state returns at
        // once.
        if (_calls == null || _calls.CameraOff == off) return;

        _calls.CameraOff = off;
        App.Settings.CameraOff = off;
        App.SettingsStore.Save();

        if (off) _check.Stop();
        Paint();
    }

    private void OnActivityToggle(object sender, RoutedEventArgs e)
    {
        var shown = ActivityButton.IsChecked == true;
        // Attach sets the button from the settings, so a matching state only updates the
        // visibility and saves nothing.
        if (App.Settings.ShowActivity == shown) { ShowActivity(); return; }

        App.Settings.ShowActivity = shown;
        App.SettingsStore.Save();
        ShowActivity();
    }

    private void ShowActivity()
    {
        var shown = ActivityButton.IsChecked == true;
        ActivityList.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;

        ActivitySwitch.ToolTip = shown
            ? "Activity is on - click to hide what the app is doing"
            : "Activity is off - click to show what the app is doing";
    }

    private void OnChatToggle(object sender, RoutedEventArgs e)
    {
        // Only a toggle that is checked turns the chat on. Any other sender leaves it off.
        _chatVisible = sender is ToggleButton { IsChecked: true };

        // The setting is saved only when it really changes.
        if (App.Settings.ShowChat != _chatVisible)
        {
            App.Settings.ShowChat = _chatVisible;
            App.SettingsStore.Save();
        }
        ShowChatTip();
        Paint();
    }

    //
    // A click on the icon next to a switch does the same as a click on the switch.
    //
    private void OnChatIconClick(object sender, MouseButtonEventArgs e) =>
        ChatToggleButton.IsChecked = !(ChatToggleButton.IsChecked == true);

    private void OnActivityIconClick(object sender, MouseButtonEventArgs e) =>
        ActivityButton.IsChecked = !(ActivityButton.IsChecked == true);

    private void ShowChatTip()
    {
        ChatSwitch.ToolTip = _chatVisible
            ? "Chat is on - click to hide the chat"
            : "Chat is off - click to show the chat";
    }

    private void OnChatSend(object sender, RoutedEventArgs e) => SendChatBox();

    private void OnChatKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        SendChatBox();
        e.Handled = true;
    }

    private void SendChatBox()
    {
        var text = ChatBox.Text;
        // Text made only of spaces is not sent.
        if (text.Trim().Length == 0) return;

        // While talking, the text goes into the call chat. While the call is still ringing or
        // connecting, neither branch runs and the text stays in the box.
        if (_calls.State == CallState.Talking)
        {
            _calls.SendChat(text);
            ChatBox.Clear();
            ChatBox.Focus();
            return;
        }

        // No call on: the message goes to the active group's members instead.
        if (!_calls.Busy) SendOutsideCall(text);
    }

    private static bool HasSomebodyElse()
    {
        // Needs an active group, the owner's own approval, and at least one other approved member.
        var group = App.Groups.Active;
        return group != null
            && App.Groups.IAmApproved
            && group.Members.Any(m => m.IsApproved && m.PeerId != App.Groups.MyPeerId);
    }

    /// <summary>
    /// Addresses a message sent outside a call to the active group - straight to the one
    /// other member, or to those picked when there are more.
    /// </summary>
    private void SendOutsideCall(string text)
    {
        var group = App.Groups.Active;
        if (group == null) return;

        var mine = App.Groups.MyPeerId;
        // The other approved members are sorted by display name, ignoring case, for the picker and
        // the direct send.
        var others = group.Members
            .Where(m => m.IsApproved && m.PeerId != mine)
            .OrderBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // With exactly one other member the message goes straight to them. Otherwise a picker is
        // shown.
        if (others.Count == 1)
        {
            Deliver(group, others, text);
            return;
        }

        var picker = new CallPickerPanel(
            others.OrderByDescending(Online).Select(m => new CallPickerPanel.Option(
                new PeerInfo { PeerId = m.PeerId, Name = m.DisplayName },
                m.DisplayName,
                Available: true,
                Note: Online(m) ? "" : "offline - gets it when back")),
            room: others.Count,
            adding: false,
            ring: picked => Deliver(group,
                others.Where(m => picked.Any(p => p.PeerId == m.PeerId)).ToList(), text));
        picker.ForMessage();
        Panels.HostOf(this)?.ShowPanel(picker, 440, false, null);
    }

    /// <summary>
    /// Sends the message to each of the given members, adds it to the chat, and notes who
    /// is offline and gets it later.
    /// </summary>
    private void Deliver(GroupProfile group, List<GroupMember> to, string text)
    {
        // A member counts as reached only when Say returns more than zero for them.
        var reached = to
            .Where(m => App.Messages.Say(text, group.GroupId, toPeerId: m.PeerId) > 0)
            .ToList();

        if (reached.Count == 0)
        {
            Log.Warn("That could not be sent to anybody - they may not have opened the app since joining.");
            return;
        }

        // "You" is used when every other approved member was reached. Otherwise the names are
        // listed, e.g. 2 reached out of 3 gives "You to Ann, Bo".
        var invited = group.Members.Count(m => m.IsApproved && m.PeerId != App.Groups.MyPeerId);
        var who = reached.Count == invited
            ? "You"
            : "You to " + string.Join(", ", reached.Select(m => m.DisplayName));

        App.Chat.Add(group.GroupId, who, text, outgoing: true);

        // Reached members who are not currently seen are named in one log line, with "is" or "are"
        // by count.
        var offline = reached.Where(m => !Online(m)).Select(m => m.DisplayName).ToList();
        if (offline.Count > 0)
        {
            Log.Info($"{string.Join(", ", offline)} {(offline.Count == 1 ? "is" : "are")} offline - " +
                     "it reaches them when they are next online.");
        }

        ChatBox.Clear();
        ChatBox.Focus();
    }

    /// <summary>
    /// Whether the member is among the peers currently seen.
    /// </summary>
    private static bool Online(GroupMember m) =>
        App.Peers.Peers.Any(p => p.PeerId == m.PeerId);

    private void OnChatClear(object sender, RoutedEventArgs e)
    {
        var group = App.Groups.Active;
        if (group == null) return;

        // The chat is cleared only after confirming, and only for the active group on this
        // computer.
        Panels.HostOf(this)?.ShowPanel(new ConfirmPanel(
            "Clear this chat?",
            $"Everything said in {group.Name} is deleted from this computer. " +
            "Everybody else keeps their own copy.",
            okText: "Clear",
            ok: () => App.Chat.Clear(group.GroupId)), 480, false, null);
    }

    /// <summary>
    /// Repaints the screen for the newly active group.
    /// </summary>
    public void GroupChanged() => Paint();
}
