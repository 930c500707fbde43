/*
 * Edits copies of the stored sites in a list, with one form for the selected site. Moving to
 * another site, adding one or saving first writes the form back into the shown copy, and stops if
 * the port is not valid. Only Save replaces the store's list with the copies and writes
 * sites.json. _loading silences the selection and name handlers while the form is filled or the
 * selection is reset.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SelreTra.Models;
using SelreTra.Services;

namespace SelreTra.Views;

/// <summary>The saved sites. Edits are made on copies, so Cancel leaves sites.json as it was.</summary>
public partial class SiteManagerWindow : Window
{
    private readonly SiteStore _store;
    private readonly ObservableCollection<SiteProfile> _sites;
    private SiteProfile? _shown;
    /// <summary>
    /// True while code fills the form or changes the selection, so the handlers do not treat that
    /// as the user's edits.
    /// </summary>
    private bool _loading;

    public SiteManagerWindow(SiteStore sites)
    {
        InitializeComponent();
        _store = sites;
        _sites = new ObservableCollection<SiteProfile>(sites.Sites.Select(s => s.Clone()));
        ProtocolBox.ItemsSource = Enum.GetValues<Protocol>();
        SiteList.ItemsSource = _sites;
        // Selecting here already shows the site through SelectionChanged; the ShowSite after it
        // covers an empty list, where no selection event fires.
        if (_sites.Count > 0) SiteList.SelectedIndex = 0;
        ShowSite();
    }

    /// <summary>The site to connect to, when the window was closed with Connect.</summary>
    public SiteProfile? SiteToConnect { get; private set; }

    private void ShowSite()
    {
        // _shown records which copy the form belongs to, so a later StoreSite writes into it even
        // after the list selection has moved.
        var site = _shown = SiteList.SelectedItem as SiteProfile;
        Form.IsEnabled = site is not null;
        _loading = true;
        NameBox.Text = site?.Name ?? "";
        ProtocolBox.SelectedItem = site?.Protocol ?? Protocol.Sftp;
        HostBox.Text = site?.Host ?? "";
        PortBox.Text = site is { Port: > 0 } ? site.Port.ToString() : "";
        UserBox.Text = site?.User ?? "";
        PasswordBox.Password = site?.Password ?? "";
        KeyBox.Text = site?.PrivateKeyPath ?? "";
        LocalBox.Text = site?.LocalDirectory ?? "";
        RemoteBox.Text = site?.RemoteDirectory ?? "";
        _loading = false;
    }

    /// <summary>Writes the fields back into the site shown; false, with the reason shown, when they are not valid.</summary>
    private bool StoreSite()
    {
        // When no site is shown there is nothing to check, so callers may go on.
        if (_shown is not { } site) return true;
        site.Name = NameBox.Text.Trim();
        site.Protocol = ProtocolBox.SelectedItem as Protocol? ?? Protocol.Sftp;
        site.Host = HostBox.Text.Trim();
        site.User = UserBox.Text.Trim();
        site.Password = PasswordBox.Password;
        site.PrivateKeyPath = KeyBox.Text.Trim();
        site.LocalDirectory = LocalBox.Text.Trim();
        site.RemoteDirectory = RemoteBox.Text.Trim();
        // Every other field is already written when the port is refused, so only the port keeps
        // its old value.
        var port = 0;
        if (PortBox.Text.Trim().Length > 0 && (!int.TryParse(PortBox.Text.Trim(), out port) || port is < 1 or > 65535))
        {
            Dialogs.Error("The port must be a number from 1 to 65535, or empty for the protocol's default.");
            return false;
        }
        site.Port = port;
        return true;
    }

    private void SiteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (!StoreSite())
        {
            // Back to the site with the wrong field, so what was typed is not lost.
            _loading = true;
            // Reselecting fires SelectionChanged again, and _loading makes it return at once.
            SiteList.SelectedItem = _shown;
            _loading = false;
            return;
        }
        ShowSite();
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || _shown is null) return;
        // The list shows the name as typed, untrimmed, until StoreSite trims it.
        _shown.Name = NameBox.Text;
        SiteList.Items.Refresh();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!StoreSite()) return;
        var site = new SiteProfile { Name = "New site" };
        _sites.Add(site);
        SiteList.SelectedItem = site;
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_shown is not { } site || !Dialogs.Confirm($"Delete the site \"{site.DisplayName}\"?", "Site Manager")) return;
        // Cleared first, so the selection change caused by the removal does not store the form
        // into the deleted site.
        _shown = null;
        _sites.Remove(site);
        if (_sites.Count > 0) SiteList.SelectedIndex = 0;
        ShowSite();
    }

    private void BrowseKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Choose the private key file", Filter = "All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) == true) KeyBox.Text = dialog.FileName;
    }

    /// <summary>Stores the fields, refuses a site with no host, then saves sites.json.</summary>
    private bool Save()
    {
        if (!StoreSite()) return false;
        // Selecting the site that has no host also shows it in the form, so the user can fill in
        // the host.
        if (_sites.FirstOrDefault(s => s.Host.Length == 0) is { } hostless)
        {
            SiteList.SelectedItem = hostless;
            Dialogs.Error($"Enter the host of \"{hostless.DisplayName}\".");
            return false;
        }
        // The store takes the edited copies themselves, so SiteToConnect later refers to an entry
        // of the saved list.
        _store.Sites = _sites.ToList();
        _store.Save();
        return true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (Save()) DialogResult = true;
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_shown is not { } site || !Save()) return;
        SiteToConnect = site;
        DialogResult = true;
    }
}
