using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Views
{
    /// <summary>
    /// Ask a handful of people at once, or add people to a call that is already going.
    ///
    /// Everybody online is here to tick first, and the invitation is sent once, when Call is pressed.
    /// </summary>
    public partial class CallPickerWindow : Window
    {
        /// <summary>Someone it is offered, and whether they are on or off.</summary>
        public sealed class Choice
        {
            public Choice(PeerInfo peer, string name) { Peer = peer; Name = name; }

            public PeerInfo Peer { get; }
            public string Name { get; }
            public bool Ticked { get; set; }
            public bool Enabled { get; set; } = true;
        }

        private readonly List<Choice> _choices;
        private readonly int _room;

        /// <summary>Who was ticked, for the caller to ring.</summary>
        public IReadOnlyList<PeerInfo> Chosen { get; private set; } = new List<PeerInfo>();

        public CallPickerWindow(IEnumerable<(PeerInfo Peer, string Name)> online, int room, bool adding)
        {
            InitializeComponent();
            _room = room;
            _choices = online.Select((who, i) => new Choice(who.Peer, who.Name)
            {
                Ticked = !adding && i < room
            }).ToList();
            PeopleList.ItemsSource = _choices;
            Title = adding ? "Add to the call" : "Call";
            HeadingText.Text = adding ? "Who to add" : "Who to call";
            CallButton.Content = adding ? "Add" : "Call";
            HintText.Text = adding
                ? "Everybody ticked is rung into this call. It holds up to 6 people, you included."
                : "Everybody ticked is rung at once. A call holds up to 6 people, you included, and anyone on it can add more.";
            Refresh();
        }

        void OnTicked(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Once a full room of people is ticked, the rest stop being offered rather than
        /// letting the caller tick eight and be told off.
        /// </summary>
        private void Refresh()
        {
            var ticked = _choices.Count(c => c.Ticked);
            var full = ticked >= _room;
            CallButton.IsEnabled = ticked > 0;
            CountText.Text = full ? "That fills the call." : ticked == 0 ? "Tick somebody." : "";
            foreach (Choice c in PeopleList.Items.Cast<Choice>()) c.Enabled = c.Ticked || !full;
            PeopleList.Items.Refresh();
        }

        void OnCall(object sender, RoutedEventArgs e)
        {
            Chosen = _choices.Where(c => c.Ticked).Select(c => c.Peer).ToList();
            if (Chosen.Count == 0) return;
            DialogResult = true;
        }

        void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
