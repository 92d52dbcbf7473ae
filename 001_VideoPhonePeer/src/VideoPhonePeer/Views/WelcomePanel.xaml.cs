using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Views;

/// <summary>
/// The first panel a new user sees. One bare choice: start a group, or
/// join one. Everything it writes goes to the same settings and group list
/// the rest of the app reads.
/// </summary>
public partial class WelcomePanel : UserControl
{
    /// <summary>Which of the two the panel is opened for.</summary>
    public enum Mode { Create, Join }

    public WelcomePanel(Mode mode)
    {
        InitializeComponent();

        NameBox.Text = App.Settings.DisplayName;
        NameCard.Visibility = App.Settings.SetUp ? Visibility.Collapsed : Visibility.Visible;
        CreatePart.Visibility = mode == Mode.Create ? Visibility.Visible : Visibility.Collapsed;
        JoinPart.Visibility = mode == Mode.Join ? Visibility.Visible : Visibility.Collapsed;

        GroupNameBox.Text = App.Settings.DisplayName.Length > 0
            ? App.Settings.DisplayName + "'s family"
            : "";
        JoinAddressBox.Text = "";

        FillWho();
        // Only while it is shown: a closed panel is not kept alive by the list it was filled from.
        NotifyCollectionChangedEventHandler refill = (_, _) => Dispatcher.BeginInvoke(FillWho);
        Loaded += (_, _) => App.Peers.Peers.CollectionChanged += refill;
        Unloaded += (_, _) => App.Peers.Peers.CollectionChanged -= refill;
    }

    private void FillWho()
    {
        var picked = WhoBox.SelectedItem as string;

        WhoBox.ItemsSource = App.Peers.Peers
            .Select(p => $"{p.Name} ({p.Host}:{p.Port})")
            .ToList();

        if (picked != null)
        {
            WhoBox.SelectedItem = picked;
        }
        else if (WhoBox.Items.Count > 0)
        {
            WhoBox.SelectedIndex = 0;
        }
    }

    private bool KeepName()
    {
        // The name was given last time, so there is nothing to ask.
        if (NameCard.Visibility != Visibility.Visible)
        {
            App.Settings.SetUp = true;
            App.SettingsStore.Save();
            return true;
        }

        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            Say("Put your name in first, so the others know who is calling.");
            NameBox.Focus();
            return false;
        }

        App.Settings.DisplayName = name;
        App.Settings.SetUp = true;
        App.SettingsStore.Save();
        return true;
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        if (!KeepName())
        {
            return;
        }

        var name = GroupNameBox.Text.Trim();
        if (name.Length == 0)
        {
            Say("Give the group a name.");
            GroupNameBox.Focus();
            return;
        }

        var group = App.Groups.Create(name, InviteCode.Generate(), App.Settings.DisplayName);

        App.Peers.Restart();
        _ = App.Finder.PlaceAsync();

        Say(group.Name + " is yours. The invite code is " + group.Code +
            " - give it to the others.");
        Log.Info("Started " + group.Name);
    }

    private async void OnJoin(object sender, RoutedEventArgs e)
    {
        if (!KeepName())
        {
            return;
        }

        var code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            Say("You need the invite code to ask.");
            CodeBox.Focus();
            return;
        }

        // A typed address is asked directly. Without one, try the peer picked
        // in the list, then the addresses the find service gives back, in
        // order until one answers.
        var typed = JoinAddressBox.Text.Trim();
        var addresses = new List<(string Host, int Port)>();

        if (typed.Length > 0)
        {
            if (!PeerService.TryParseAddress(typed, out var host, out var port))
            {
                Say("That address does not look right - it is host:port. Or leave it empty to find the group by its code.");
                JoinAddressBox.Focus();
                return;
            }
            addresses.Add((host, port));
        }
        else if (WhoBox.SelectedItem is string picked)
        {
            var open = picked.LastIndexOf('(');
            if (open >= 0 && PeerService.TryParseAddress(picked[(open + 1)..].TrimEnd(')'), out var host, out var port))
            {
                addresses.Add((host, port));
            }
        }

        JoinButton.IsEnabled = false;
        var outcome = await App.Joiner.JoinAsync(code, addresses, typedOnly: typed.Length > 0, say: Say);
        JoinButton.IsEnabled = true;
        Say(outcome.Message);
    }

    private void Say(string text)
    {
        ResultText.Text = text;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Panels.Close(this);
    }
}
