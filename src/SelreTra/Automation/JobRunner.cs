using System.Collections.Concurrent;
using System.IO;
using SelreTra.Models;
using SelreTra.Protocols;
using SelreTra.Services;

namespace SelreTra.Automation;

/// <summary>
/// Runs a saved job for real: connect, walk both sides, move what is missing,
/// then say what happened.
/// </summary>
public sealed class JobRunner
{
    /// <summary>
    /// Skipped means nothing was moved and the file counts as skipped, not failed; Text goes into
    /// the log and the audit entry either way.
    /// </summary>
    private sealed record Outcome(bool Skipped, string Text);

    private readonly Func<IRemoteClient> _connect;
    private readonly AuditLog _audit;
    private readonly Action<LogKind, string> _log;

    public JobRunner(Func<IRemoteClient> connect, AuditLog audit, Action<LogKind, string> log)
    {
        _connect = connect;
        _audit = audit;
        _log = log;
    }

    /// <summary>How long a failed transfer waits before it is tried again.</summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>How many times one file is attempted before it is recorded as failed.</summary>
    public const int MaxAttempts = 3;

    // Connections let only one command travel at a time, so with more than one
    // connection going two workers can reach a folder together. Both decide
    // "the folder is missing", both create it, and the loser fails with
    // "can't create: file exists". Serialising the creation,
    // and remembering which folders already exist, removes the race.
    private readonly SemaphoreSlim _mkdirLock = new(1, 1);
    private readonly HashSet<string> _createdDirectories = new();

    /// <summary>
    /// Several workers update these at once, so they change only through Interlocked; the totals
    /// are read once the workers have finished.
    /// </summary>
    private int _transferred, _skipped, _failed;
    private long _bytes;

    public async Task<JobResult> RunAsync(TransferJob job, SiteProfile site, CancellationToken ct)
    {
        var source = "Job: " + job.Name;
        var upload = job.Direction == TransferDirection.Upload;
        var localRoot = job.LocalPath.Trim();

        // Checked before connecting, so a job that cannot run opens no connection and writes no
        // audit entry.
        if (localRoot.Length == 0)
            return Fail("The job has no local folder.");
        // Only an upload needs the folder to exist already; a download creates it below.
        if (upload && !Directory.Exists(localRoot))
            return Fail("The local folder " + localRoot + " does not exist.");

        IRemoteClient? control = null;
        var connected = false;
        try
        {
            _log(LogKind.Status, $"Connecting to {site.Endpoint} using {ProtocolInfo.For(site.Protocol).Label}...");
            control = _connect();
            await control.ConnectAsync(ct);
            _audit.Write(new AuditEvent(source, "Connect", site, "", "", 0, "OK", ""));
            connected = true;

            var remoteRoot = job.RemotePath.Trim().Length == 0
                ? await control.GetHomeDirectoryAsync(ct)                  // the folder you land in when you sign in
                : RemotePath.Normalize(job.RemotePath);

            if (upload)
            {
                // Nothing inside may exist yet; make the top level up front so
                // the listing of it can succeed on the very first run.
                await control.CreateDirectoryAsync(remoteRoot, ct);
            }
            else
            {
                Directory.CreateDirectory(localRoot);
            }

            // A separate local, because control is set to null further down and the listing must
            // not see that change.
            var listing = control;
            var plan = await SyncPlanner.BuildAsync(
                (path, t) => listing.ListAsync(path, t),
                localRoot, remoteRoot, job.Direction, job.Options, new DirectProgress<string>(_ => { }), ct);

            _log(LogKind.Status, plan.Count == 0
                ? "Nothing to transfer: the target is already up to date."
                : $"{plan.Count} file(s) to transfer, {Format.Bytes(plan.Sum(a => a.Size))} in total.");

            // Work is shared through a queue rather than split up front, so a
            // few slow files cannot stall a whole connection while the others idle.
            var queue = new ConcurrentQueue<SyncAction>(plan);
            // Never more than 10 workers, and never more than there are files. Parallel 4 with 2
            // files gives 2, and Parallel 15 with 50 files gives 10. With an empty plan the upper
            // bound stays 1, so Clamp cannot throw and one worker finds the queue empty.
            var workers = Math.Clamp(job.Parallel, 1, Math.Max(1, Math.Min(10, plan.Count)));

            var firstClient = control;
            // Worker 0 takes over the connection and disposes it. Clearing it here keeps the
            // finally below from disposing it a second time.
            control = null;             // the loop below now owns it
            var tasks = Enumerable.Range(0, workers)
                .Select(i => Task.Run(() => WorkAsync(i == 0 ? firstClient : null, queue, job, site, source, ct),
                    CancellationToken.None));

            // Workers swallow cancellation, so it does not surface here. It is read from ct
            // afterwards.
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
            _log(LogKind.Status, "Cancelled.");
            return Result(cancelled: true);
        }
        catch (Exception ex)
        {
            // Failures inside a worker never get this far. An error after connecting comes from
            // the remote root or the planning step, so it is audited as Compare.
            _audit.Write(new AuditEvent(source, connected ? "Compare" : "Connect", site,
                "", "", 0, "Failed", ex.Message));
            return Fail(ex.Message);
        }
        finally
        {
            if (control is not null) await control.DisposeAsync();
        }

        // Counts include whatever finished before a cancellation.
        var result = Result(ct.IsCancellationRequested);
        _log(result.Failed > 0 ? LogKind.Error : LogKind.Status, result.Summary);
        return result;
    }

    /// <summary>
    /// Read through Interlocked so a 64-bit value cannot be read half-written while a worker is
    /// adding to it.
    /// </summary>
    private JobResult Result(bool cancelled)
        => new(_transferred, _skipped, _failed, Interlocked.Read(ref _bytes), cancelled);

    private JobResult Fail(string message)
    {
        _log(LogKind.Error, message);
        // Carries the counts reached so far, which are zero when the failure comes before any
        // transfer.
        return Result(cancelled: false) with { Error = message };
    }

    /// <summary>
    /// One long-lived connection taking files off the shared queue until it is empty.
    /// It is only ever closed or replaced here, never borrowed.
    /// </summary>
    private async Task WorkAsync(IRemoteClient? client, ConcurrentQueue<SyncAction> queue,
        TransferJob job, SiteProfile site, string source, CancellationToken ct)
    {
        try
        {
            // Cancellation stops before the next file. Files still queued are neither counted nor
            // audited.
            while (!ct.IsCancellationRequested && queue.TryDequeue(out var action))
            {
                var verb = action.Direction == TransferDirection.Upload ? "Upload" : "Download";

                var startOver = false;      // a transfer proven wrong is started on a fresh client
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        // Workers other than the first start without a connection. After any
                        // failure the connection is discarded, so the next attempt reconnects.
                        if (client is null || !client.IsConnected)
                        {
                            if (client is not null) await client.DisposeAsync();
                            client = _connect();
                            await client.ConnectAsync(ct);
                        }

                        // A retry resumes its own partial file unless verification proved it
                        // wrong. The first attempt never passes true here.
                        var outcome = await TransferAsync(client, action, job, attempt > 1 && !startOver, ct);
                        if (outcome.Skipped)
                        {
                            Interlocked.Increment(ref _skipped);
                            _log(LogKind.Status, "Skipped " + action.RelativePath + ": " + outcome.Text);
                            _audit.Write(new AuditEvent(source, verb, site, action.LocalPath,
                                action.RemotePath, 0, "Skipped", outcome.Text));
                        }
                        else
                        {
                            Interlocked.Increment(ref _transferred);
                            Interlocked.Add(ref _bytes, action.Size);
                            _log(LogKind.Status, $"{verb}ed {action.RelativePath} ({action.SizeText})");
                            _audit.Write(new AuditEvent(source, verb, site, action.LocalPath,
                                action.RemotePath, action.Size, "OK", outcome.Text));
                        }
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        _audit.Write(new AuditEvent(source, verb, site, action.LocalPath,
                            action.RemotePath, 0, "Cancelled", ""));
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Whatever failed, the connection is not trusted again.
                        if (client is not null) await client.DisposeAsync();
                        client = null;

                        if (attempt < MaxAttempts)
                        {
                            // A file that verified wrong may hold bytes from a resume
                            // that did not line up, so the next attempt begins from
                            // zero instead of resuming.
                            startOver = ex is VerificationException;
                            _log(LogKind.Error, $"{verb} of {action.RelativePath} failed ({ex.Message}); trying again...");
                            // The wait grows with each attempt. With the default 3 seconds, it
                            // waits 3 s after the first failure and 6 s after the second.
                            // Cancellation interrupts it.
                            await Task.Delay(RetryDelay * attempt, ct);
                            continue;
                        }

                        // Reached on the third failed attempt (MaxAttempts). The file is counted
                        // as failed and the worker moves on to the next file.
                        Interlocked.Increment(ref _failed);
                        _log(LogKind.Error, $"{verb} of {action.RelativePath} failed: {ex.Message}");
                        _audit.Write(new AuditEvent(source, verb, site, action.LocalPath,
                            action.RemotePath, 0, "Failed", ex.Message));
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // honoured above; nothing to clean up
        }
        finally
        {
            if (client is not null) await client.DisposeAsync();
        }
    }

    private async Task<Outcome> TransferAsync(IRemoteClient client, SyncAction action,
        TransferJob job, bool resumeOwnPartial, CancellationToken ct)
    {
        var upload = action.Direction == TransferDirection.Upload;
        var resume = resumeOwnPartial;

        // IfExists applies only on a first try or a fresh start. A retry must not be skipped just
        // because its own partial copy now exists.
        if (action.Reason == "Copy" && !resumeOwnPartial)
        {
            if (job.IfExists == ExistsAction.Skip)
                return new Outcome(true, "already exists");
            resume = job.IfExists == ExistsAction.Resume;
        }

        var progress = new DirectProgress<long>(_ => { });

        if (upload)
        {
            // A locked file is skipped rather than failed, so it is not retried three times.
            if (IsInUse(action.LocalPath))
                return new Outcome(true, "file is in use");

            // Runs for every file, but the cache makes each folder cost one call per run.
            await EnsureRemoteDirectoryAsync(client, RemotePath.Parent(action.RemotePath), ct);
            await client.UploadAsync(action.LocalPath, action.RemotePath, resume, progress, ct);

            try
            {
                await client.SetModifiedTimeAsync(action.RemotePath,
                    File.GetLastWriteTimeUtc(action.LocalPath), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // timestamps are a convenience; not every server will set one
            }
        }
        else
        {
            // LocalPath is a file path, so it always has a directory part.
            var localDirectory = Path.GetDirectoryName(action.LocalPath)!;
            Directory.CreateDirectory(localDirectory);
            await client.DownloadAsync(action.RemotePath, action.LocalPath, resume, progress, ct);
            try
            {
                // Written after the stream closes, so nothing later clobbers it.
                if (action.SourceModifiedUtc is { } sourceModified)
                    File.SetLastWriteTimeUtc(action.LocalPath, sourceModified);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
            {
                // The bytes are already there; a timestamp we could not restore
                // must not turn a finished transfer into a failed one, or it gets
                // fetched again on the spot and the file never stops moving.
            }
        }

        var note = "";
        // The policy's RequireVerification forces the check on regardless of what the
        // job asked for, so an administrator can guarantee that no file lands half-written.
        if (job.Verify || Policy.Current.RequireVerification)
        {
            // Verification comes before any source deletion. A mismatch throws, so the source is
            // never deleted for a copy proven wrong.
            var check = await client.VerifyAsync(action.LocalPath, action.RemotePath, ct);
            if (!check.Matches)
            {
                // A transfer we proved wrong must not be resumed from its bad
                // bytes, so it gets an exception of its own.
                throw new VerificationException(
                    check.Describe() + ": the two copies of " + action.RelativePath + " are not the same.");
            }
            note = check.Describe();
        }

        if (job.DeleteSourceAfterTransfer)
        {
            if (upload) File.Delete(action.LocalPath);
            else await client.DeleteFileAsync(action.RemotePath, ct);
            note = note.Length == 0 ? "Source deleted" : note + "; source deleted";
        }

        return new Outcome(false, note);
    }

    /// <summary>
    /// FileShare.Read fails the open whenever another process holds the file for writing, and that
    /// is treated as in use.
    /// </summary>
    private static bool IsInUse(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return false;
        }
        catch (FileNotFoundException)
        {
            return false;               // vanished after listing; the transfer will say so
        }
        catch (IOException)
        {
            return true;                // held open exclusively by another process
        }
    }

    private async Task EnsureRemoteDirectoryAsync(IRemoteClient client, string directory, CancellationToken ct)
    {
        if (directory is "/" or "") return;

        // Acquired before the try, so Release runs only after a successful wait.
        await _mkdirLock.WaitAsync(ct);
        try
        {
            if (_createdDirectories.Contains(directory)) return;

            // Only a successful create is remembered. A failure throws and is tried again by the
            // next file that needs the folder.
            await client.CreateDirectoryAsync(directory, ct);
            _createdDirectories.Add(directory);
        }
        finally
        {
            _mkdirLock.Release();
        }
    }
}
