/*
 * Shows the licence state held by the shared LicenseManager, and lets the user activate a pasted
 * key, remove the stored key, or open the purchase and lost-key pages. After each change,
 * ShowStatus re-reads Status and redraws the title, colour, detail and buttons. Activation errors
 * appear inline in ErrorText.
 */
using System;
using System.IO;
using System.Windows;
using SelreTra.Licensing;

namespace SelreTra.Views;

/// <summary>
/// The licence key dialog, where a key is activated or removed.
/// </summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseManager _license;

    public LicenseWindow(LicenseManager license)
    {
        InitializeComponent();
        _license = license;
        ShowStatus();
        // Focus waits for Loaded so the key box is ready for pasting once the window appears.
        Loaded += (_, _) => KeyBox.Focus();
    }

    private void ShowStatus()
    {
        var status = _license.Status;

        StatusTitle.Text = status.State == LicenseState.Licensed ? "Licensed" : status.Summary;
        // Colour follows CanConnect, not State, so a non-Licensed state can still show in normal
        // text.
        StatusTitle.Foreground = status.CanConnect ? SystemColors.ControlTextBrush
                               : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x18, 0x18));
        StatusDetail.Text = status.Detail;

        // Remove depends on stored Info, while Buy depends only on State, so the two are set
        // independently.
        RemoveButton.Visibility = status.Info is not null ? Visibility.Visible : Visibility.Collapsed;
        BuyButton.Visibility = status.State == LicenseState.Licensed ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Clears the previous attempt's error before validating again.
        ErrorText.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(KeyBox.Text))
        {
            ShowError("Paste your licence key first.");
            return;
        }

        try
        {
            var info = _license.Activate(KeyBox.Text);
            KeyBox.Clear();
            // Refreshes before the thank-you dialog, so the window already shows the new state
            // behind it.
            ShowStatus();
            Dialogs.Info($"Thank you! SelreTra is now licensed to {info.LicensedTo}.", "Licence activated");
        }
        catch (LicenseException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-system and access errors are caught here; any other exception type
            // propagates.
            ShowError("The key is valid but couldn't be saved: " + ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm("Remove the licence key from this PC? You can enter it again later.", "SelreTra"))
            return;
        // The status is then redrawn from whatever the manager reports.
        _license.Deactivate();
        ShowStatus();
    }

    private void Buy_Click(object sender, RoutedEventArgs e) => Dialogs.OpenUrl("https://tools.vendor.example/ftp-client/buy");

    private void LostKey_Click(object sender, RoutedEventArgs e) => Dialogs.OpenUrl("https://tools.vendor.example/ftp-client/lost-key/");
}
