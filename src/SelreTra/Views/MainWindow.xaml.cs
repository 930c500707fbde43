/*
 * Code-behind for the main window of a file-transfer client. It connects the view model's trust,
 * file-exists and login callbacks to modal dialogs, and turns menu, toolbar, tab, queue and
 * keyboard events into view-model calls. The trust and login callbacks are wrapped in
 * Dispatcher.Invoke, so their dialogs run on the UI thread whatever thread calls them; the
 * file-exists callback is assigned as is. All state lives in the one MainViewModel field, and the
 * window reads the selected session, queue and licence from it. Closing asks first if transfers
 * are pending, then saves settings, cancels the queue and starts disconnecting every session
 * without waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelreTra.Models;
using SelreTra.Protocols;
using SelreTra.Licensing;
using SelreTra.Services;
using SelreTra.ViewModels;

namespace SelreTra.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The single view model for sessions, queue, sites, licence and update state; it is also the
    /// DataContext, so XAML bindings and these handlers share the same object.
    /// </summary>
    private readonly MainViewModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // Dispatcher.Invoke blocks the caller until the user answers, so the trust request gets
        // its TrustDecision back synchronously.
        _vm.Trust.Prompt = request => Dispatcher.Invoke(() => AskTrust(request));
        // Assigned directly, without Dispatcher.Invoke; the queue receives the chosen action and
        // the apply-to-all flag as a tuple.
        _vm.Queue.PromptExists = AskFileExists;
        // The last argument is !question.Echo, so a question whose answer should not be echoed
        // gets masked input; the text is prefixed with the site's display name.
        _vm.Interact = question => Dispatcher.Invoke(() =>
            Dialogs.Prompt("Login", question.Site.DisplayName + " asks:\n\n" + question.Text, "", !question.Echo));
        // Starts the window with one empty session tab.
        _vm.NewSession();

        // Once the window is up, check for updates quietly.
        Loaded += async (_, _) =>
        {
            // The four-second wait keeps the check off the startup path; false marks it as not
            // user-initiated.
            await Task.Delay(TimeSpan.FromSeconds(4));
            await _vm.CheckForUpdatesAsync(false);
        };
    }

    /// <summary>Brings this window to the front.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// An activation link arrived from outside the application: validate it, then ask
    /// the user before activating, mentioning any licence it replaces.
    /// </summary>
    public void ActivateFromLink(string key)
    {
        LicenseManager manager = _vm.License;

        LicenseInfo link;
        try
        {
            // Check runs before anything is changed, so the user is shown who the key is for
            // before Activate is called; a LicenseException ends the method with its message
            // shown.
            link = manager.Check(key);
        }
        catch (LicenseException ex)
        {
            Dialogs.Error("That activation link doesn't contain a valid licence key.\n\n" + ex.Message);
            return;
        }

        LicenseStatus current = manager.Status;
        // Comparing serials means opening the same link again gives a notice instead of a second
        // activation; a different key still goes on to the confirmation.
        if (current?.State == LicenseState.Licensed && current.Info?.Serial == link.Serial)
        {
            Dialogs.Info(
                $"SelreTra is already licensed to {link.LicensedTo}.",
                "Activate licence");
            return;
        }

        // Any existing licence info, even when the state is not Licensed, adds a sentence naming
        // its holder to the question.
        string replacing = manager.Status.Info is { } previous
            ? $"\n\nThis replaces the current licence for {previous.LicensedTo}."
            : "";
        // Seats are pluralised: 1 gives "(1 user)", 5 gives "(5 users)".
        bool confirmed = Dialogs.Confirm(
            $"Activate SelreTra for {link.LicensedTo} " +
            $"({link.Seats} user{(link.Seats == 1 ? "" : "s")})?{replacing}",
            "Activate licence");
        if (!confirmed) return;

        try
        {
            // Activate gets the original key string, not the checked LicenseInfo; licence, I/O and
            // access errors are shown, and any other exception propagates.
            manager.Activate(key);
            Dialogs.Info(
                $"Thank you! SelreTra is now licensed to {link.LicensedTo}.",
                "Licence activated");
        }
        catch (Exception ex) when (ex is LicenseException or IOException or UnauthorizedAccessException)
        {
            Dialogs.Error("The licence couldn't be activated:\n\n" + ex.Message);
        }
    }

    // ---- Menus -------------------------------------------------------------

    private void License_Click(object sender, RoutedEventArgs e)
    {
        new LicenseWindow(_vm.License) { Owner = this }.ShowDialog();
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        Dialogs.OpenUrl("https://tools.vendor.example/ftp-client/buy");
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only HTTP, cancellation (HttpClient timeouts surface as TaskCanceledException) and
            // JSON errors are caught; the "latest version" message appears only when no update was
            // found.
            await _vm.CheckForUpdatesAsync(userInitiated: true);
            if (!_vm.HasUpdate)
                Dialogs.Info("You have the latest version (" + ProductInfo.VersionText + ").",
                             "Check for updates");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Dialogs.Error("Couldn't check for updates:\n\n" + ex.Message);
        }
    }

    private void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the product page when the update carries an empty download URL.
        if (_vm.AvailableUpdate is { } update)
            Dialogs.OpenUrl(update.DownloadUrl.Length > 0 ? update.DownloadUrl : "https://tools.vendor.example/ftp-client/");
    }

    private void DismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        _vm.AvailableUpdate = null;
    }

    private static TrustDecision AskTrust(TrustRequest request)
    {
        // A changed key or certificate gets the strong warning whatever its kind; an unchanged one
        // counts as an unknown host key only when Kind is exactly "SSH host key", otherwise as an
        // unverifiable TLS certificate.
        string change = request.Changed
            ? $"WARNING: the {request.Kind} of {request.Endpoint} has CHANGED since you last trusted it.\n\n" +
              "This can mean the server was reinstalled, or that someone is intercepting the connection. " +
              "Only continue if you know why it changed."
            : request.Kind == "SSH host key"
                ? $"The host key of {request.Endpoint} is not known yet. Check the fingerprint with the server's administrator if you can."
                : $"The TLS certificate of {request.Endpoint} could not be verified.";

        string message = $"{change}\n\n{request.Details}\nFingerprint: {request.Fingerprint}\n\nTrust this server and continue connecting?";

        int answer = Dialogs.Choice(
            "Unknown " + request.Kind,
            message,
            new[] { "Trust once", "Always trust", "Cancel" },
            null,
            out _);

        // Index 0 is Trust once, 1 Always trust; Cancel or any other index becomes Reject, so an
        // unclear answer never trusts the server.
        return answer switch
        {
            0 => TrustDecision.Once,
            1 => TrustDecision.Always,
            _ => TrustDecision.Reject
        };
    }

    private static (ExistsAction Action, bool ApplyToAll) AskFileExists(
        TransferItem item, long existingSize, DateTime? existingModifiedUtc)
    {
        // The timestamp is converted from UTC to local time and left out entirely when unknown.
        string Describe(long size, DateTime? utc)
            => Format.Bytes(size) + (utc is null ? "" : $", modified {utc.Value.ToLocalTime():yyyy-MM-dd HH:mm}");

        bool download = item.Direction == TransferDirection.Download;
        // The path shown is the target: the local path for downloads, the remote path otherwise.
        string message = $"The target file already exists:\n{(download ? item.LocalPath : item.RemotePath)}\n\n" +
                         $"Source: {Describe(item.Size, item.SourceModifiedUtc)}\n" +
                         $"Target: {Describe(existingSize, existingModifiedUtc)}\n\n" +
                         "Resume continues a partial transfer by appending the missing part.";

        int answer = Dialogs.Choice(
            "Target file already exists",
            message,
            new[] { "Overwrite", "Resume", "Skip" },
            "Do the same for the rest of this queue",
            out bool applyToAll);

        // Index 0 is Overwrite, 1 Resume, anything else Skip; applyToAll is the state of the
        // checkbox labelled for the rest of the queue.
        var action = answer switch
        {
            0 => ExistsAction.Overwrite,
            1 => ExistsAction.Resume,
            _ => ExistsAction.Skip
        };
        return (action, applyToAll);
    }

    // ---- Quick connect -----------------------------------------------------

    private async void Quickconnect_Click(object sender, RoutedEventArgs e)
    {
        await QuickconnectAsync();
    }

    private async void Quick_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking the key handled stops the Enter from routing further once it starts a
        // connection.
        e.Handled = true;
        await QuickconnectAsync();
    }

    private async Task QuickconnectAsync()
    {
        // A null site comes with an error message describing the bad input.
        var site = _vm.BuildQuickSite(QuickPassword.Password, out string error);
        if (site is null)
        {
            Dialogs.Error(error);
            return;
        }
        // Writes back the password the built site carries, so the box shows the value actually
        // used to connect.
        QuickPassword.Password = site.Password;
        await _vm.ConnectAsync(site);
    }

    // ---- Toolbar buttons ---------------------------------------------------

    private async void SiteManager_Click(object sender, RoutedEventArgs e)
    {
        var window = new SiteManagerWindow(_vm.Sites) { Owner = this };
        // Connects only when the dialog returned true and a site was chosen, using a clone rather
        // than the object held by the site manager.
        if (window.ShowDialog() == true && window.SiteToConnect is { } site)
            await _vm.ConnectAsync(site.Clone());
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedSession is { } session)
            await session.DisconnectAsync();
    }

    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        // Reconnect reuses the session's own Site; when Site is null nothing happens.
        if (_vm.SelectedSession is { } session && session.Site is { } site)
            await session.ConnectAsync(site);
    }

    private void NewTab_Click(object sender, RoutedEventArgs e) => _vm.NewSession();

    /// <summary>The close button in a tab header.</summary>
    private async void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        // The close button's DataContext is its tab's session, so the clicked tab closes, not
        // necessarily the selected one.
        if ((sender as FrameworkElement)?.DataContext is SessionViewModel session)
            await CloseTabAsync(session);
    }

    private async void CloseCurrentTab_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedSession is { } session)
            await CloseTabAsync(session);
    }

    /// <summary>Closes a tab after checking the user really wants to drop its transfers.</summary>
    private async Task CloseTabAsync(SessionViewModel session)
    {
        // Only this session's Queued or Active items count; finished or failed ones close without
        // asking.
        bool hasTransfers = _vm.Queue.Items.Any(i => i.Session == session &&
            i.Status is TransferStatus.Queued or TransferStatus.Active);
        if (hasTransfers && !Dialogs.Confirm(
                $"\"{session.Title}\" still has transfers in the queue. Close the tab and cancel them?",
                "SelreTra"))
            return;

        await _vm.CloseSessionAsync(session);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedSession is { } session)
            await session.RefreshAsync();
    }

    private void Sync_Click(object sender, RoutedEventArgs e)
    {
        // Sync needs both a connected session and a non-empty local path before its window opens.
        if (_vm.SelectedSession is not { } session || !session.IsConnected)
        {
            Dialogs.Error("Connect to a server first.");
            return;
        }
        if (session.Local.CurrentPath.Length == 0)
        {
            Dialogs.Error("Open a local folder first.");
            return;
        }
        new SyncWindow(session) { Owner = this }.ShowDialog();
    }

    private void Jobs_Click(object sender, RoutedEventArgs e)
    {
        new JobsWindow(_vm) { Owner = this }.ShowDialog();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow(_vm) { Owner = this }.ShowDialog();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow(_vm.LicenseSummary) { Owner = this }.ShowDialog();
    }

    // ---- Queue tools -------------------------------------------------------

    private void CancelSelected_Click(object sender, RoutedEventArgs e)
    {
        // SelectedItems is copied to a list first, so cancelling works on a snapshot even if the
        // selection changes while items update.
        _vm.Queue.Cancel(QueueList.SelectedItems.Cast<TransferItem>().ToList());
    }

    private void RetryFailed_Click(object sender, RoutedEventArgs e) => _vm.Queue.RetryFailed();

    private void ClearFinished_Click(object sender, RoutedEventArgs e) => _vm.Queue.ClearFinished();

    private void CancelAll_Click(object sender, RoutedEventArgs e) => _vm.Queue.CancelAll();

    private void QueueList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        e.Handled = true;
        _vm.Queue.Cancel(QueueList.SelectedItems.Cast<TransferItem>().ToList());
    }

    // ---- Keyboard shortcuts ------------------------------------------------

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The exact comparison means Ctrl alone; Ctrl+Shift and other combinations fall through
        // untouched.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;

        switch (e.Key)
        {
            case Key.S:
                // Async handlers are called directly; each starts its work and returns at its
                // first await, so the switch does not wait for them.
                SiteManager_Click(sender, e);
                break;
            case Key.T:
                NewTab_Click(sender, e);
                break;
            case Key.W:
                CloseCurrentTab_Click(sender, e);
                break;
            case Key.R:
                Reconnect_Click(sender, e);
                break;
            case Key.D:
                Disconnect_Click(sender, e);
                break;
            case Key.J:
                Jobs_Click(sender, e);
                break;
            // Ctrl+U and Ctrl+V return before e.Handled is set, so they still reach the focused
            // control, for example for paste in a text box.
            case Key.U:
            case Key.V:
                return;
            // This is Ctrl+F5, since Ctrl is required above; plain F5 is not handled here.
            case Key.F5:
                Refresh_Click(sender, e);
                break;
            default:
                return;
        }
        // Reached only by cases that ran a handler, so those shortcuts do not reach controls as
        // well.
        e.Handled = true;
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Counts pending transfers across every session, not just the selected one.
        bool busy = _vm.Queue.Items.Any(i => i.Status is TransferStatus.Queued or TransferStatus.Active);
        if (busy && !Dialogs.Confirm(
                "Transfers are still in progress. Quit and cancel them?", "SelreTra"))
        {
            e.Cancel = true;
            return;
        }

        // Settings are saved before the queue is cancelled; each disconnect's task is discarded,
        // so closing does not wait for them.
        _vm.SaveSettings();
        _vm.Queue.CancelAll();
        foreach (var session in _vm.Sessions)
            _ = session.DisconnectAsync();
    }
}
