using System.Windows;
using System.Windows.Controls;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Views;

/// <summary>
/// Shown when the clock says the support window is over. It offers to take a
/// key, to open the page where one is bought or found, or to quit.
/// </summary>
public partial class ExpiredWindow : Window
{
	public ExpiredWindow()
	{
		InitializeComponent();

		// A null or empty notice keeps the text set in the markup.
		if (App.Licence.Notice is { Length: > 0 } notice)
			ExpiredText.Text = notice;

		// Focus after the layout pass.
		Loaded += (_, _) => KeyBox.Focus();
	}

	private void OnKeyChanged(object sender, TextChangedEventArgs e)
		=> ActivateButton.IsEnabled = KeyBox.Text.Trim().Length > 0;

	private async void OnActivate(object sender, RoutedEventArgs e)
	{
		// Both stay disabled while the request runs, so one key is not sent twice.
		ActivateButton.IsEnabled = false;
		KeyBox.IsEnabled = false;
		ResultText.Visibility = Visibility.Collapsed;

		var result = await App.Licence.ActivateAsync(KeyBox.Text);

		if (result.Ok)
			App.RestartUnlocked();
		else
		{
			// On failure everything is turned back on so another key can be tried.
			ResultText.Text = result.Message;
			ResultText.Visibility = Visibility.Visible;
			KeyBox.IsEnabled = true;
			ActivateButton.IsEnabled = true;
			KeyBox.Focus();
		}
	}

	/// <summary>Both open a page in the browser.</summary>
	private void OnBuy(object sender, RoutedEventArgs e) => Open(AppLicence.BuyUrl);
	private void OnFindKey(object sender, RoutedEventArgs e) => Open(AppLicence.FindKeyUrl);

	private void Open(string url)
	{
		try
		{
			// Shell execute hands the address to the default browser. Start may return null, hence
			// the ?.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
			{
				UseShellExecute = true,
			})?.Dispose();
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
			or InvalidOperationException)
		{
			ResultText.Text = "Could not open the page: " + ex.Message;
			ResultText.Visibility = Visibility.Visible;
		}
	}

	private void OnQuit(object sender, RoutedEventArgs e) => Close();

	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);
		// After base, so Closed handlers still run first.
		App.Quit();   // covers close by any route
	}
}
