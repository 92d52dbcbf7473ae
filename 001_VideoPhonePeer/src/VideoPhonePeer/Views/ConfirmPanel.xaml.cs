using System.Windows;
using System.Windows.Controls;

namespace VideoPhonePeer.Views;

/// <summary>
/// A message and two answers, shown as a panel inside the window that hosts it
/// rather than as a window of its own.
/// </summary>
public partial class ConfirmPanel : UserControl
{
	private readonly Action? _ok;

	public ConfirmPanel(string title, string body, string okText, Action? ok)
	{
		InitializeComponent();
		TitleText.Text = title;
		BodyText.Text = body;
		OkButton.Content = okText;
		_ok = ok;

		// No action means a notice, so OK is the only answer.
		if (ok == null) CancelButton.Visibility = Visibility.Collapsed;

		// After the layout pass.
		Loaded += (_, _) => OkButton.Focus();
	}

	/// <summary>A sentence the person acknowledges; one answer, so no Cancel.</summary>
	public static ConfirmPanel Notice(string title, string body) => new(title, body, "OK", null);

	private void OnOk(object sender, RoutedEventArgs e)
	{
		// Closed first; the action still runs when no host is found, since Close then does
		// nothing.
		Panels.Close(this);
		_ok?.Invoke();
	}

	private void OnCancel(object sender, RoutedEventArgs e) => Panels.Close(this);
}
