using System.Windows;

namespace VideoPhonePeer.Views;

/// <summary>
/// Where panels go to close themselves: a panel asks the window it is in,
/// if that window hosts panels, to close it.
/// </summary>
public static class Panels
{
	/// <summary>
	/// Null when the element is in no window or the window hosts no panels.
	/// </summary>
	public static IPanelHost? HostOf(DependencyObject from) => Window.GetWindow(from) as IPanelHost;

	public static void Close(DependencyObject from) => HostOf(from)?.ClosePanel();
}
