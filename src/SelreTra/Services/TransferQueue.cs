using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using SelreTra.Models;
using SelreTra.Mvvm;
using SelreTra.Protocols;
using SelreTra.ViewModels;

namespace SelreTra.Services;

/// <summary>
/// Drives transfers across every server in the app. Up to <see cref="MaxParallel"/> transfers run at once,
/// each on its own connection drawn from its session's pool, so several directories of one large
/// server are transferred together.
///
/// Everything mutable is touched only on the UI thread: worker tasks do their I/O in the background and
/// report back through awaited continuations, which are marshalled to the UI thread because they are
/// created there. That is why the collections need no locking.
/// </summary>
public sealed class TransferQueue : ObservableObject
{
    private readonly DispatcherTimer _timer;

    public TransferQueue()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _timer.Tick += (_, _) => OnTick();
    }

    private readonly Queue<TransferItem> _pending = new();
    private readonly List<TransferItem> _active = new();
    private readonly HashSet<SessionViewModel> _touched = new();
    private readonly SemaphoreSlim _promptLock = new(1, 1);
    private ExistsAction? _batchAnswer;

    private int _maxParallel = 2;
    private ExistsAction _existsPolicy;
    private string _summary = "Queue: empty";
    private bool _paused;

    public ObservableCollection<TransferItem> Items { get; } = new();

    public IReadOnlyList<int> ParallelOptions { get; } = [1, 2, 3, 4, 5, 6, 8, 10];

    public IReadOnlyList<ExistsAction> ExistsOptions { get; } = Enum.GetValues<ExistsAction>();

    /// <summary>
    /// Asked once per batch when a file already exists at the destination and no policy was chosen
    /// for this batch. Blocking, and therefore set by the host to marshal onto the UI thread.
    /// </summary>
    public Func<TransferItem, long, DateTime?, (ExistsAction Action, bool ApplyToAll)>? PromptExists { get; set; }

    public int MaxParallel
    {
        get => _maxParallel;
        set { if (Set(ref _maxParallel, Math.Clamp(value, 1, 10))) Pump(); }
    }

    public ExistsAction ExistsPolicy
    {
        get => _existsPolicy;
        set => Set(ref _existsPolicy, value);
    }

    public bool Paused
    {
        get => _paused;
        set { if (Set(ref _paused, value)) Pump(); }
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public void Enqueue(TransferItem item)
    {
        Items.Add(item);
        _pending.Enqueue(item);
        Pump();
    }

    public void Cancel(IEnumerable<TransferItem> items)
    {
        foreach (var item in items)
        {
            switch (item.Status)
            {
                case TransferStatus.Queued:
                    item.Status = TransferStatus.Cancelled;
                    break;
                case TransferStatus.Active:
                    item.Cancellation?.Cancel();
                    break;
            }
            // Active ones are reported by their own RunAsync when they unwind.
        }

        UpdateSummary();
    }

    public void CancelAll() => Cancel(Items.ToList());

    public void CancelSession(SessionViewModel session) =>
        Cancel(Items.Where(i => i.Session == session).ToList());

    public void RetryFailed()
    {
        foreach (var item in Items.Where(i => i.Status is TransferStatus.Failed or TransferStatus.Cancelled).ToList())
        {
            if (item.Transferred > 0) item.ExistsOverride = item.Transferred < item.Size ? ExistsAction.Resume : ExistsAction.Overwrite;
            item.Error = "";
            item.Status = TransferStatus.Queued;
            _pending.Enqueue(item);
        }

        Pump();
    }

    /// <summary>Removes finished items, keeping anything still queued or running.</summary>
    public void ClearFinished()
    {
        foreach (var item in Items.Where(i => i.Status is not (TransferStatus.Queued or TransferStatus.Active)).ToList())
            Items.Remove(item);

        UpdateSummary();
    }

    private void Pump()
    {
        while (!Paused && _active.Count < MaxParallel && _pending.TryDequeue(out var item))
        {
            if (item.Status != TransferStatus.Queued) continue;

            item.Status = TransferStatus.Active;
            _active.Add(item);
            _touched.Add(item.Session);
            _ = RunAsync(item);
        }

        if (_active.Count > 0) _timer.Start();
        else
        {
            _timer.Stop();
            if (_pending.Count == 0) OnDrained();
        }

        UpdateSummary();
    }

    /// <summary>
    /// Once the queue empties, forgets the per-batch answer, hands idle worker connections back,
    /// and lets each touched session refresh what it now shows.
    /// </summary>
    private void OnDrained()
    {
        _batchAnswer = null;

        foreach (var session in _touched)
        {
            session.ReleaseIdleWorkers();
            _ = session.RefreshAsync();
        }

        _touched.Clear();
    }

    private async Task RunAsync(TransferItem item)
    {
        using var cts = new CancellationTokenSource();
        item.Cancellation = cts;

        try
        {
            item.Status = await ExecuteAsync(item, cts.Token);
        }
        catch (OperationCanceledException)
        {
            item.Status = TransferStatus.Cancelled;
        }
        catch (Exception ex)
        {
            item.Error = ex.Message;
            item.Status = TransferStatus.Failed;
            item.Session.AddLog(LogKind.Error, $"{item.DirectionText} of {Path.GetFileName(item.LocalPath)} failed: {ex.Message}");
        }
        finally
        {
            item.Cancellation = null;
            item.Session.Main.Audit.Write(new AuditEvent(
                "App",
                item.DirectionText,
                item.Session.Site,
                item.LocalPath,
                item.RemotePath,
                item.Status == TransferStatus.Completed ? item.Size : 0,
                item.Status switch
                {
                    TransferStatus.Completed => "OK",
                    TransferStatus.Skipped => "Skipped",
                    TransferStatus.Cancelled => "Cancelled",
                    _ => "Failed",
                },
                item.Status == TransferStatus.Failed ? item.Error : item.Note));

            item.Tick();
            _active.Remove(item);
            Pump();
        }
    }

    private async Task<TransferStatus> ExecuteAsync(TransferItem item, CancellationToken ct)
    {
        var session = item.Session;
        var client = await session.RentWorkerAsync(ct);
        var healthy = false;
        try
        {
            var status = item.Direction == TransferDirection.Download
                ? await DownloadAsync(item, client, ct)
                : await UploadAsync(item, client, ct);
            healthy = true;
            return status;
        }
        finally
        {
            // A connection that just reported a transport error is in an unknown protocol state and
            // must not go back to the pool: it would fail the next transfer that took it. Dispose it
            // off the UI thread, since some protocols make that a network round trip.
            if (healthy) session.ReturnWorker(client);
            else _ = Task.Run(async () => await client.DisposeAsync());
        }
    }

    private async Task<TransferStatus> DownloadAsync(TransferItem item, IRemoteClient client, CancellationToken ct)
    {
        var resume = false;

        var local = new FileInfo(item.LocalPath);
        if (local.Exists)
        {
            var action = await ResolveExistsAsync(item, local.Length, local.LastWriteTimeUtc, ct);
            if (action == ExistsAction.Skip) return TransferStatus.Skipped;
            resume = action == ExistsAction.Resume;
        }

        Directory.CreateDirectory(local.DirectoryName!);

        var progress = new DirectProgress<long>(item.Report);
        await Task.Run(() => client.DownloadAsync(item.RemotePath, item.LocalPath, resume, progress, ct), ct);

        if (item.SourceModifiedUtc is { } modified)
        {
            // Stamping is best effort: a filesystem that rejects the timestamp still holds the data.
            try { File.SetLastWriteTimeUtc(item.LocalPath, modified); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException) { }
        }

        await VerifyAsync(item, client, ct);
        item.Report(new FileInfo(item.LocalPath).Length);
        return TransferStatus.Completed;
    }

    private async Task<TransferStatus> UploadAsync(TransferItem item, IRemoteClient client, CancellationToken ct)
    {
        var resume = false;

        if ((item.ExistsOverride ?? (ExistsPolicy == ExistsAction.Ask ? _batchAnswer : null) ?? ExistsPolicy) != ExistsAction.Overwrite)
        {
            var existing = await Task.Run(() => client.StatFileAsync(item.RemotePath, ct), ct);
            if (existing is not null)
            {
                var action = await ResolveExistsAsync(item, existing.Size, existing.ModifiedUtc, ct);
                if (action == ExistsAction.Skip) return TransferStatus.Skipped;
                resume = action == ExistsAction.Resume;
            }
        }

        await item.Session.EnsureRemoteDirectoryAsync(client, RemotePath.Parent(item.RemotePath), ct);

        var progress = new DirectProgress<long>(item.Report);
        await Task.Run(() => client.UploadAsync(item.LocalPath, item.RemotePath, resume, progress, ct), ct);

        try
        {
            // Carry the local modification time over, so an upload stays recognisable for whatever
            // synchronises later.
            var modified = File.GetLastWriteTimeUtc(item.LocalPath);
            await Task.Run(() => client.SetModifiedTimeAsync(item.RemotePath, modified, ct), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Not every protocol (or server) supports it; the file itself is already there.
        }

        await VerifyAsync(item, client, ct);
        item.Report(item.Size);
        return TransferStatus.Completed;
    }

    private static async Task VerifyAsync(TransferItem item, IRemoteClient client, CancellationToken ct)
    {
        if (!item.Session.Main.VerifyTransfers) return;

        var result = await Task.Run(() => client.VerifyAsync(item.LocalPath, item.RemotePath, ct), ct);
        if (!result.Matches)
            throw new VerificationException($"{result.Describe()}: the two copies are not the same. Retry to send it again.");

        item.Note = result.Describe();
    }

    /// <summary>
    /// The per-item answer wins (a retried transfer resumes, or starts again once it was all sent), then
    /// the configured policy. Only when that says Ask does the batch answer chosen by a previous prompt
    /// apply, or else the user get asked — and then once for the whole batch.
    /// </summary>
    private async Task<ExistsAction> ResolveExistsAsync(
        TransferItem item, long existingSize, DateTime? existingModifiedUtc, CancellationToken ct)
    {
        if ((item.ExistsOverride ?? ExistsPolicy) is var policy && policy != ExistsAction.Ask) return policy;

        await _promptLock.WaitAsync(ct);
        try
        {
            if (_batchAnswer is { } answer) return answer;

            if (PromptExists is null) return ExistsAction.Skip;

            var (action, applyToAll) = PromptExists(item, existingSize, existingModifiedUtc);
            if (applyToAll) _batchAnswer = action;
            return action;
        }
        finally
        {
            _promptLock.Release();
        }
    }

    private void OnTick()
    {
        foreach (var item in _active) item.Tick();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        var queued = 0;
        var failed = 0;
        var done = 0;
        foreach (var item in Items)
        {
            switch (item.Status)
            {
                case TransferStatus.Queued: queued++; break;
                case TransferStatus.Failed: failed++; break;
                case TransferStatus.Completed: done++; break;
            }
        }

        Summary = Items.Count == 0
            ? "Queue: empty"
            : $"Queue: {_active.Count} active, {queued} queued, {done} completed, {failed} failed{(Paused ? " (paused)" : "")}";
    }
}
