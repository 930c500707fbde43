/*
 * Fills the controls from the view model's settings and queue. On OK it checks the proxy port,
 * writes each value back and saves through the view model. The parallel count and the exists
 * policy go through the queue rather than straight into the settings object.
 */
using System.Windows;
using SelreTra.Models;
using SelreTra.Services;
using SelreTra.ViewModels;

namespace SelreTra.Views;

public partial class SettingsWindow : Window
{
    private readonly MainViewModel _vm;

    public SettingsWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        var proxy = vm.Settings.Proxy;
        VerifyBox.IsChecked = vm.Settings.VerifyTransfers;
        ParallelBox.ItemsSource = vm.Queue.ParallelOptions;
        ParallelBox.SelectedItem = vm.Queue.MaxParallel;
        ExistsBox.ItemsSource = vm.Queue.ExistsOptions;
        ExistsBox.SelectedItem = vm.Queue.ExistsPolicy;
        ProxyKindBox.ItemsSource = Enum.GetValues<ProxyKind>();
        ProxyKindBox.SelectedItem = proxy.Kind;
        ProxyHostBox.Text = proxy.Host;
        // A port of 0 means none and shows as an empty box.
        ProxyPortBox.Text = proxy.Port > 0 ? proxy.Port.ToString() : "";
        ProxyUserBox.Text = proxy.User;
        ProxyPasswordBox.Password = proxy.Password;
        AuditBox.Text = vm.Settings.AuditLogPath;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var kind = ProxyKindBox.SelectedItem as ProxyKind? ?? ProxyKind.None;
        var port = 0;
        // The port is checked when a proxy kind is chosen or any text is typed. With None and an
        // empty box the port stays 0, while Http with an empty box is refused.
        if ((kind != ProxyKind.None || ProxyPortBox.Text.Trim().Length > 0)
            && (!int.TryParse(ProxyPortBox.Text.Trim(), out port) || port is < 1 or > 65535))
        {
            Dialogs.Error("The proxy port must be a number from 1 to 65535.");
            return;
        }

        var settings = _vm.Settings;
        settings.VerifyTransfers = VerifyBox.IsChecked == true;
        // When nothing is selected, the current value is kept.
        _vm.Queue.MaxParallel = ParallelBox.SelectedItem as int? ?? _vm.Queue.MaxParallel;
        _vm.Queue.ExistsPolicy = ExistsBox.SelectedItem as ExistsAction? ?? _vm.Queue.ExistsPolicy;
        settings.Proxy = new ProxySettings
        {
            Kind = kind, Host = ProxyHostBox.Text.Trim(), Port = port, User = ProxyUserBox.Text.Trim(), Password = ProxyPasswordBox.Password,
        };
        settings.AuditLogPath = AuditBox.Text.Trim();
        _vm.SaveSettings();
        DialogResult = true;
    }
}
