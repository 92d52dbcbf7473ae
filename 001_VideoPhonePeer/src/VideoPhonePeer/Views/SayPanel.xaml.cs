using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VideoPhonePeer.Views;

/// <summary>
/// Write it, and it goes to everybody in the selected group (or to one person,
/// from anywhere a member's name is an address).
/// </summary>
public partial class SayPanel : UserControl
{
	private readonly string _groupId;
	/// <summary>
	/// Not readonly: picking from "To" changes it.
	/// </summary>
	private string _toPeerId;   // "" for everyone

	public SayPanel(string groupId, string toPeerId, string toName)
	{
		InitializeComponent();
		_groupId = groupId;
		_toPeerId = toPeerId;
		ShowTo(toName);

		Loaded += (_, _) => SayBox.Focus();
	}

	/// <summary>
	/// Opened from the menu, where it belongs to no one member: "To" is a
	/// choice, first item Everyone, and the hints follow the choice.
	/// </summary>
	public SayPanel(string groupId, IEnumerable<Recipient> people)
		: this(groupId, "", "")
	{
		// An empty peer id stands for Everyone, the same "" meaning as _toPeerId.
		var who = new List<Recipient> { new("", "Everyone") };
		who.AddRange(people);
		ToBox.ItemsSource = who;
		// Everyone first, matching the "" the other constructor set.
		ToBox.SelectedIndex = 0;
		ToBox.Visibility = Visibility.Visible;
	}

	private void OnToPicked(object sender, SelectionChangedEventArgs e)
	{
		// With nothing selected the last recipient stays.
		if (ToBox.SelectedItem is not Recipient who) return;
		_toPeerId = who.PeerId;
		ShowTo(who.Name);
	}

	private void ShowTo(string toName)
	{
		ToText.Text = _toPeerId.Length > 0 ? "To " + toName : "To everyone";
		HintText.Text = _toPeerId.Length > 0
			? "It reaches them whenever their machine and yours can both be reached - "
			  + "now, or from somebody else who saw it first."
			: "Everybody in the group gets their own sealed copy. "
			  + "They arrive as each person becomes reachable.";
	}

	private void OnSend(object sender, RoutedEventArgs e)
	{
		var text = SayBox.Text.Trim();
		// Blank or whitespace-only text sends nothing and the panel stays open.
		if (text.Length == 0) return;

		// Zero means it could be sent to nobody.
		if (App.Messages.Say(text, _groupId, _toPeerId) == 0)
		{
			// The panel stays open with the text, so it can be sent again.
			ResultText.Text = "That could not be sent to anybody - see the activity log.";
			return;
		}

		// Closing, not clearing-and-staying: a leftover panel is an invitation to send twice.
		Panels.Close(this);
	}

	private void OnKeyDown(object sender, KeyEventArgs e)
	{
		// Enter sends; shift-enter does not.
		if (e.Key != Key.Return) return;
		// Shift+Enter is left unhandled, so the key goes on to the box.
		if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
		e.Handled = true;
		// OnSend uses neither argument, so passing the key event is enough.
		OnSend(sender, e);
	}

	private void OnClose(object sender, RoutedEventArgs e) => Panels.Close(this);

	/// <summary>One "To" entry.</summary>
	public sealed record Recipient(string PeerId, string Name);
}
