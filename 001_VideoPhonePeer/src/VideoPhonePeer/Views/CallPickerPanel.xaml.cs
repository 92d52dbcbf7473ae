using System.Windows;
using System.Windows.Controls;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Views;

/// <summary>The list of people to ring, a tick each and one button: Call, or Add into the call already on.</summary>
public partial class CallPickerPanel : UserControl
{
    /// <summary>One name offered on the list, with whether it can be picked and a note shown under it.</summary>
    public sealed record Option(PeerInfo Peer, string Name, bool Available, string Note);

    /// <summary>An Option that is actually tickable, in a box the checkbox can write its tick back into.</summary>
    public sealed class Choice
    {
        public Choice(PeerInfo peer, string name, bool available, string note)
        {
            Peer = peer;
            Name = name;
            Available = available;
            Note = note;
        }

        public PeerInfo Peer { get; }
        public string Name { get; }
        public bool Available { get; }
        public string Note { get; }
        public bool Ticked { get; set; }

        /// <summary>Whether the box can be ticked at all: off for the absent and for a full call.</summary>
        public bool Enabled { get; set; } = true;
    }

    private readonly List<Choice> _choices;
    private readonly int _room;
    private readonly Action<IReadOnlyList<PeerInfo>> _ring;

    /// <param name="people">Everybody on the list, online or not.</param>
    /// <param name="room">How many people may be ticked at most.</param>
    /// <param name="ring">Rings everybody that is ticked.</param>
    public CallPickerPanel(IEnumerable<Option> people, int room, bool adding,
        Action<IReadOnlyList<PeerInfo>> ring)
    {
        InitializeComponent();
        _room = room;
        _ring = ring;
        int ticked = 0;
        // Pre-ticks the first available people in list order, up to room; with room 3 and five
        // available, the first three are ticked. Short-circuiting means ticked only counts people
        // who are actually ticked. When adding, nobody starts ticked, and a room of zero or less
        // ticks nobody.
        _choices = people.Select(who => new Choice(who.Peer, who.Name, who.Available, who.Note)
        {
            Ticked = !adding && who.Available && ticked++ < room,
        }).ToList();
        PeopleList.ItemsSource = _choices;
        HeadingText.Text = adding ? "Who to add" : "Who to call";
        CallButton.Content = adding ? "Add" : "Call";
        HintText.Text = adding
            ? $"Everybody ticked is rung into this call. It holds up to {CallProtocol.MaxParticipants} people, you included."
            : $"Everybody ticked is rung at once. A call holds up to {CallProtocol.MaxParticipants} people, you included, and anyone on it can add more.";
        Refresh();
    }

    /// <summary>A plain ring list, for adding to the call already on, which has no offline group behind it.</summary>
    public CallPickerPanel(IEnumerable<(PeerInfo Peer, string Name)> online, int room, bool adding,
        Action<IReadOnlyList<PeerInfo>> ring)
        : this(online.Select(o => new Option(o.Peer, o.Name, true, "")), room, adding, ring) { }

    /// <summary>Turns the button into Send, for the same list sending a message to every ticked person.</summary>
    public void ForMessage()
    {
        HeadingText.Text = "Who to send it to";
        CallButton.Content = "Send";
        HintText.Text = "Everybody ticked gets it, and it is kept in their chat. Anyone offline gets it when they are next online.";
    }

    private void OnTicked(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>Counts what is ticked and stops a tick once the room is taken.</summary>
    private void Refresh()
    {
        int ticked = _choices.Count(c => c.Ticked);
        CallButton.IsEnabled = ticked > 0;
        // This check comes first, and an empty list also reads "Nobody is online", since All is
        // true on no items.
        CountText.Text = _choices.All(c => !c.Available) ? "Nobody is online right now."
            : ticked >= _room ? "That fills the call."
            : ticked == 0 ? "Tick somebody." : "";
        foreach (Choice c in _choices)
        {
            // An already ticked box stays enabled once the call is full, so it can still be
            // unticked.
            c.Enabled = c.Available && (c.Ticked || ticked < _room);
        }
        // Choice raises no change notifications, so the list has to be redrawn before new Enabled
        // values show.
        PeopleList.Items.Refresh();
    }

    private void OnCall(object sender, RoutedEventArgs e)
    {
        var picked = _choices.Where(c => c.Ticked).Select(c => c.Peer).ToList();
        // The button is already disabled at zero ticks; this guard keeps an empty list from ever
        // reaching the ring callback.
        if (picked.Count == 0)
        {
            return;
        }
        // The panel closes before the callback runs, so ringing happens with the picker already
        // gone.
        Panels.Close(this);
        _ring(picked);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Panels.Close(this);
}
