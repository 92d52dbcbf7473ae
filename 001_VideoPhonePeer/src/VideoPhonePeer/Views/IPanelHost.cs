using System;
using System.Windows;

namespace VideoPhonePeer.Views;

// The window as the panels see it: floating panels open and close through here.
public interface IPanelHost
{
    /// <summary>
    /// Only panel and width are required; closed may be null.
    /// </summary>
    void ShowPanel(FrameworkElement panel, double width, bool tall = false, Action? closed = null);
    void ClosePanel();
}
