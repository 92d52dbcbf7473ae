using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Views;

/// <summary>
/// One box for a room code. Dashes, spaces, commas, dots and line breaks all
/// separate words, so "seven amber parrot saucer tide" is read the same as
/// "seven-amber-parrot-saucer-tide", and case does not matter.
/// </summary>
public partial class CodeEntry : UserControl
{
	/// <summary>
	/// Any of these splits words, so "Seven Amber, parrot" reads as the three words seven, amber
	/// and parrot.
	/// </summary>
	private static readonly char[] Separators = [ '-', ' ', ',', '\t', '\r', '\n', '.' ];

	public CodeEntry()
	{
		InitializeComponent();
	}

	/// <summary>Enter in the box: the panel decides what that means.</summary>
	public event Action? Submitted;

	/// <summary>
	/// Worked out again on every read; an empty box or one of separators only gives no words, so
	/// Code is "" and IsComplete is false.
	/// </summary>
	private string[] Words => Box.Text.Split(Separators, StringSplitOptions.RemoveEmptyEntries)
		.Select(w => w.ToLowerInvariant()).ToArray();

	/// <summary>The words, lower-cased and hyphenated.</summary>
	public string Code => string.Join("-", Words);

	/// <summary>
	/// Only the count is checked, not the words themselves.
	/// </summary>
	public bool IsComplete => Words.Length == InviteCode.DefaultWords;

	public void FocusFirstEmpty()
	{
		Box.Focus();
		Box.CaretIndex = Box.Text.Length;
	}

	public void Clear() => Box.Clear();

	private void OnPreviewKey(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Return) return;
		// Handled here in the preview, so the key goes no further.
		e.Handled = true;
		Submitted?.Invoke();
	}

	/// <summary>
	/// Puts a pasted code of more than one word into the box in its hyphenated,
	/// lower-cased form; a single word is left alone.
	/// </summary>
	internal bool Spread(string text)
	{
		var words = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
		// With none or one word the box is left as it is and false comes back.
		if (words.Length <= 1) return false;

		// Replaces the whole box, not just the text at the caret.
		Box.Text = string.Join("-", words.Select(w => w.ToLowerInvariant()));
		return true;
	}
}
