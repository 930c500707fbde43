/*
 * Runs one job in a window. On load it checks the licence, builds a runner and awaits it on a
 * thread-pool thread, streaming each log line to the list and to the job log. Cancel stops the run
 * through a shared token and turns into Close once the run ends. Closing the window also cancels.
 */
using System.ComponentModel;
using System.Windows;
using SelreTra.Automation;
using SelreTra.Models;
using SelreTra.ViewModels;

namespace SelreTra.Views;

/// <summary>Runs a job now, showing its log as it comes. A new server key is asked about here, as when browsing.</summary>
public partial class JobRunWindow : Window
{
    private readonly CancellationTokenSource _cts = new();
    private bool _finished;

    public JobRunWindow(MainViewModel vm, TransferJob job, SiteProfile site)
    {
        InitializeComponent();
        Title = "Run " + job.Name;
        Loaded += async (_, _) =>
        {
            Log(LogKind.Status, $"--- {job.Name}: {job.Direction} {job.LocalPath} {(job.Direction == TransferDirection.Upload ? "->" : "<-")} {site.DisplayName}:{job.RemotePath}");
            // Without a licence that allows connecting, the job is not started, but the window
            // still ends in the finished state so it can be closed.
            if (!vm.License.Status.CanConnect)
            {
                StatusText.Text = $"{vm.License.Status.Summary}. Use Help > Licence to enter a licence key.";
                Log(LogKind.Error, StatusText.Text);
            }
            else
            {
                var runner = JobHost.CreateRunner(site, vm.Settings, vm.Trust, vm.Audit, Log);
                // Task.Run keeps the transfer off the UI thread, and Log brings its output back to
                // the UI thread.
                var result = await Task.Run(() => runner.RunAsync(job, site, _cts.Token));
                StatusText.Text = result.Summary;
            }
            _finished = true;
            CancelButton.Content = "Close";
            CancelButton.IsEnabled = true;
        };
        Closing += Window_Closing;
    }

    /// <summary>From any thread: shown in the window and written to the job log, as the command line does.</summary>
    private void Log(LogKind kind, string text)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {(kind == LogKind.Error ? "ERROR " : "")}{text}";
        JobLog.Append(line);
        // BeginInvoke does not wait, so a worker thread that logs is not held up by the UI.
        Dispatcher.BeginInvoke(() =>
        {
            LogList.Items.Add(line);
            LogList.ScrollIntoView(line);
        });
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_finished)
        {
            Close();
            return;
        }
        _cts.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = "Cancelling...";
    }

    private void Window_Closing(object? sender, CancelEventArgs e) => _cts.Cancel();
}
