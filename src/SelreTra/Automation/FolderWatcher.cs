using System.IO;
using SelreTra.Models;

namespace SelreTra.Automation;

/// <summary>
/// Watches the local folders of upload jobs and runs each job when something in it changes.
/// A burst of events only runs the job once, after the folder has been quiet for a few seconds, so a data export that is
/// still being written out is not picked up half finished.
/// A watch is no substitute for the job: it misses a share that loses its connection, a change made while the watch was not
/// running, and files moved in from somewhere that does not raise events.
/// So each watched folder is also re-run on a slow safety sweep.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    private readonly Func<TransferJob, CancellationToken, Task> _run;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private List<Watch> _watches = new();

    public FolderWatcher(Func<TransferJob, CancellationToken, Task> run, Action<string> log)
    {
        _run = run;
        _log = log;
    }

    /// <summary>How long a folder has to stay quiet before its job is run.</summary>
    public TimeSpan QuietPeriod { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Between runs, even without an event, so nothing is missed should one be dropped.</summary>
    public TimeSpan SafetySweep { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>How often the quiet periods are checked.</summary>
    public TimeSpan Poll { get; init; } = TimeSpan.FromSeconds(1);

    public int Count
    {
        get { lock (_gate) return _watches.Count; }
    }

    /// <summary>
    /// Builds the watches from the jobs: the upload jobs that are "watched". The watches there were before are stopped.
    /// </summary>
    public void SetJobs(IEnumerable<TransferJob> jobs)
    {
        // Only upload jobs are watched; a download job with Watch set is left out.
        var watched = jobs.Where(j => j.Watch && j.Direction == TransferDirection.Upload).ToList();
        var next = new List<Watch>();
        foreach (var job in watched)
        {
            FileSystemWatcher? watcher = null;
            try
            {
                watcher = new FileSystemWatcher(job.LocalPath) { IncludeSubdirectories = job.IncludeSubfolders, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
            }
            catch (ArgumentException)
            {
                _log($"{job.Name}: the folder {job.LocalPath} can't be watched right now.");
            }
            var watch = new Watch(job, watcher);
            if (watcher is not null)
            {
                watcher.Created += (_, _) => Touch(watch);
                watcher.Changed += (_, _) => Touch(watch);
                watcher.Renamed += (_, _) => Touch(watch);
                // An error can mean events were lost, so it counts as a change and a run follows.
                watcher.Error += (_, _) => Touch(watch);
                watcher.EnableRaisingEvents = true;
                _log(job.Name + ": watching " + job.LocalPath);
            }
            next.Add(watch);

            // Each event restarts the quiet period; events come on other threads, hence the lock.
            void Touch(Watch watch)
            {
                lock (_gate) watch.ChangedUtc = DateTime.UtcNow;
            }
        }

        List<Watch> previous;
        lock (_gate)
        {
            previous = _watches;
            _watches = next;
        }
        // Disposed outside the lock; a run already going for an old watch still finishes and only
        // updates the dropped Watch.
        foreach (var watch in previous)
        {
            watch.Watcher?.Dispose();
        }
    }

    /// <summary>Runs job runs that are due until a token is cancelled. A run already going is not started again.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(Poll, ct);

                List<Watch> due;
                lock (_gate)
                {
                    var now = DateTime.UtcNow;
                    // With changes, QuietPeriod counts from the last event: events at 0, 3 and 4 s
                    // give a run at 9 to 10 s with a 1 s Poll. Without changes, SafetySweep counts
                    // from the end of the last run.
                    due = _watches
                        .Where(w => !w.Running && (w.ChangedUtc is { } t ? now - t >= QuietPeriod : now - w.LastRunUtc >= SafetySweep))
                        .ToList();
                    // Cleared before the run starts, so an event during the run sets it again and
                    // brings another run afterwards.
                    foreach (var watch in due) { watch.Running = true; watch.ChangedUtc = null; }
                }

                foreach (var watch in due)
                    _ = RunOneAsync(watch, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
    }

    private async Task RunOneAsync(Watch watch, CancellationToken ct)
    {
        try
        {
            await _run(watch.Job, ct);
        }
        catch (OperationCanceledException)
        {
            // The watcher is being stopped; not worth a message.
        }
        catch (Exception ex)
        {
            _log($"{watch.Job.Name}: {ex.Message}");
        }
        finally
        {
            lock (_gate) { watch.Running = false; watch.LastRunUtc = DateTime.UtcNow; }
        }
    }

    /// <summary>
    /// Stops all watchers; RunAsync must still be cancelled through its token.
    /// </summary>
    public void Dispose() => SetJobs(Array.Empty<TransferJob>());

    private sealed class Watch
    {
        public Watch(TransferJob job, FileSystemWatcher? watcher)
        {
            Job = job;
            Watcher = watcher;
            LastRunUtc = DateTime.UtcNow;
            // Counted as changed, so the job runs once at the start and picks up what is already there.
            ChangedUtc = DateTime.UtcNow;
        }

        public TransferJob Job { get; }
        public FileSystemWatcher? Watcher { get; }
        public DateTime? ChangedUtc { get; set; }
        public DateTime LastRunUtc { get; set; }
        public bool Running { get; set; }
    }
}
