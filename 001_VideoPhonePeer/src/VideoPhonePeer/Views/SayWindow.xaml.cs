/*
 * Sends a message to one person or, when the recipient id is empty, to the whole group, through
 * App.Messages.Say on Send or plain Enter. The window closes only when Say returns a nonzero
 * count. A zero result keeps it open with an error line, so the typed text is not lost.
 */
using System;
using System.Windows;
using System.Windows.Input;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Views
{
    /// <summary>
    /// The compose box for a message to one person or to everyone in the group.
    /// </summary>
    public partial class SayWindow : Window
    {
        private readonly string _groupId;
        private readonly string _toPeerId;

        public SayWindow(string groupId, string toPeerId, string toName)
        {
            InitializeComponent();
            _groupId = groupId;
            _toPeerId = toPeerId;
            // An empty toPeerId means everyone in the group, and toName is then not shown.
            ToText.Text = toPeerId.Length > 0 ? "To " + toName : "To everyone";
            HintText.Text = toPeerId.Length > 0
                ? "It reaches them whenever their machine and yours can both be reached - now, or from somebody else who saw it first."
                : "Everybody in the group gets their own sealed copy. They arrive as each person becomes reachable.";
            Loaded += (_, _) => SayBox.Focus();
        }

        void OnSend(object sender, RoutedEventArgs e)
        {
            var text = SayBox.Text.Trim();
            // Text that is blank after trimming sends nothing and leaves the window open.
            if (text.Length == 0) return;

            if (App.Messages.Say(text, _groupId, _toPeerId) == 0)
            {
                ResultText.Text = "That could not be sent to anybody - see the activity log.";
                return;
            }
            Close();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Shift+Enter is left alone. Plain Enter sends.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
            // Handled is set before sending so other handlers on the event's route skip this
            // Enter.
            e.Handled = true;
            OnSend(sender, e);
        }

        void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
