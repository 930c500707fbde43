/*
 * Dialog that compares the local and remote folders a session had open when the dialog was
 * created, and queues the transfers needed to bring one side in line with the other. Compare
 * builds a plan with SyncPlanner, listing the remote side through the session, and Start enqueues
 * every planned item and closes the dialog. Changing an option, starting a new comparison or
 * closing the window cancels a running comparison through the current token source.
 */
using System.ComponentModel;
using System.Windows;
using SelreTra.Models;
using SelreTra.Services;
using SelreTra.ViewModels;

namespace SelreTra.Views;

public partial class SyncWindow : Window
{
    private readonly SessionViewModel _session;
    private readonly string _localRoot;
    private readonly string _remoteRoot;

    private List<SyncAction> _plan = new();
    private CancellationTokenSource? _cts;

    public SyncWindow(SessionViewModel session)
    {
        InitializeComponent();
        _session = session;
        // The roots are fixed when the dialog opens, so later navigation in the panes does not
        // change them.
        _localRoot = session.Local.CurrentPath;
        _remoteRoot = session.Remote.CurrentPath;
        LocalText.Text = _localRoot;
        RemoteText.Text = _remoteRoot;
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;   // fires once during InitializeComponent
        _cts?.Cancel();
        // Dropping the plan stops Start from queuing a plan built with the old options.
        _plan = new List<SyncAction>();
        PlanList.ItemsSource = null;
        StartButton.IsEnabled = false;
        StatusText.Text = "Press Compare to see what would be transferred.";
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        // The local copy lets this run tell later on whether _cts has since been replaced.
        var cts = _cts = new CancellationTokenSource();

        var direction = UploadRadio.IsChecked == true
            ? TransferDirection.Upload : TransferDirection.Download;

        var options = new SyncOptions(SizeOnly: SizeOnlyBox.IsChecked == true);

        var progress = new Progress<string>(text =>
        {
            // Progress reports are posted to the UI thread and may arrive after cancellation, so a
            // cancelled run stops updating the status.
            if (!cts.IsCancellationRequested)
                StatusText.Text = text;
        });

        CompareButton.IsEnabled = StartButton.IsEnabled = false;
        try
        {
            var plan = await SyncPlanner.BuildAsync(
                (path, _) => _session.RunRemoteAsync(
                    (client, ct) => client.ListAsync(path, ct)),
                _localRoot, _remoteRoot, direction,
                options, progress, cts.Token);
            // A plan that finishes after cancellation is thrown away rather than shown.
            cts.Token.ThrowIfCancellationRequested();

            _plan = plan;
            PlanList.ItemsSource = plan;
            StartButton.IsEnabled = plan.Count > 0;
            StatusText.Text = plan.Count == 0
                ? "The folders are already in sync."
                : $"{plan.Count} file(s) to transfer, {Format.Bytes(plan.Sum(a => a.Size))} in total.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText.Text = "Comparison failed: " + ex.Message;
        }
        finally
        {
            // If a newer run has replaced _cts, the button is left for that run to re-enable.
            if (_cts == cts) CompareButton.IsEnabled = true;
        }
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        foreach (var action in _plan)
        {
            // Overwrite takes the place of the queue's usual policy for these items, so each
            // planned file replaces any existing target.
            _session.Main.Queue.Enqueue(new TransferItem
            {
                Session = _session,
                Direction = action.Direction,
                LocalPath = action.LocalPath,
                RemotePath = action.RemotePath,
                Size = action.Size,
                SourceModifiedUtc = action.SourceModifiedUtc,
                ExistsOverride = ExistsAction.Overwrite,
            });
        }
        // Setting DialogResult closes the dialog and returns true from ShowDialog.
        DialogResult = true;
    }

    private void Window_Closing(object? sender, CancelEventArgs e) => _cts?.Cancel();
}
