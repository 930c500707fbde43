/*
 * Manages one server session for a two-pane file manager, covering connecting, browsing, transfer
 * connections, queuing transfers and comparing the panes. ConnectAsync always calls
 * DisconnectAsync first, so each session holds one browse connection and one cancellation source
 * at a time. RunRemoteAsync serialises every browse operation through _browseLock, and
 * DisconnectAsync takes the same lock before disposing the client. Queued transfers rent extra
 * connections from a locked stack of idle workers, then return them, and they share a set of
 * directories already created. Folders are expanded into one TransferItem per file.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using SelreTra.Models;
using SelreTra.Mvvm;
using SelreTra.Protocols;
using SelreTra.Services;
using SelreTra.Views;

namespace SelreTra.ViewModels;

/// <summary>One open connection: its two panes, control-message log, and its remote client.</summary>
public sealed class SessionViewModel : ObservableObject
{
    /// <summary>
    /// When a new line makes the count exceed this, the oldest lines are removed from the front, so
    /// Log never holds more than 2000 entries.
    /// </summary>
    private const int MaxLogLines = 2000;

    // Captured at construction (UI thread) so Log can be appended from other threads.
    private readonly System.Windows.Threading.Dispatcher _ui = Application.Current.Dispatcher;

    /// <summary>The connection used for browsing. Guarded by <see cref="_browseLock"/>.</summary>
    private IRemoteClient? _browse;

    /// <summary>
    /// Lets one browse operation run at a time, and DisconnectAsync also waits on it so an
    /// operation in flight ends before its client is disposed.
    /// </summary>
    private readonly SemaphoreSlim _browseLock = new(1, 1);
    /// <summary>
    /// Makes the check, the create and the record in EnsureRemoteDirectoryAsync one step, so two
    /// workers asking for the same folder create it only once.
    /// </summary>
    private readonly SemaphoreSlim _mkdirLock = new(1, 1);
    /// <summary>
    /// Remote paths created since the last disconnect, compared ordinally so "/A" and "/a" count as
    /// different entries.
    /// </summary>
    private readonly HashSet<string> _createdDirectories = new(StringComparer.Ordinal);

    /// <summary>Idle transfer connections, reused across files.</summary>
    private readonly Stack<IRemoteClient> _idleWorkers = new();

    /// <summary>
    /// DisconnectAsync cancels this source and ConnectAsync replaces it, so each connection starts
    /// with an uncancelled token.
    /// </summary>
    private CancellationTokenSource _cts = new();

    /// <summary>
    /// Both panes receive this session so they can reach its connection and logging.
    /// </summary>
    public SessionViewModel(MainViewModel main)
    {
        Main = main;
        Local = new LocalPaneViewModel(this);
        Remote = new RemotePaneViewModel(this);
    }

    public MainViewModel Main { get; }

    public LocalPaneViewModel Local { get; }

    public RemotePaneViewModel Remote { get; }

    public ObservableCollection<LogLine> Log { get; } = [];

    public SiteProfile? Site { get; private set; }

    private string _title = "Not connected";

    public string Title
    {
        get => _title;
        private set => Set(ref _title, value);
    }

    private bool _isConnected;

    public bool IsConnected
    {
        get => _isConnected;
        private set => Set(ref _isConnected, value);
    }

    private bool _isConnecting;

    public bool IsConnecting
    {
        get => _isConnecting;
        private set => Set(ref _isConnecting, value);
    }

    private bool _compareEnabled;

    /// <summary>Highlight files that differ between the two sides.</summary>
    public bool CompareEnabled
    {
        get => _compareEnabled;
        set
        {
            // Marks are recomputed only when Set reports a change; turning the option off clears
            // them because UpdateComparison resets every entry before returning.
            if (Set(ref _compareEnabled, value))
            {
                UpdateComparison();
            }
        }
    }

    public async Task ConnectAsync(SiteProfile site)
    {
        // A second call while a connect is in progress is ignored instead of starting a parallel
        // attempt.
        if (IsConnecting)
        {
            return;
        }

        // A licence refusal returns before the current connection is touched, so an existing
        // session stays as it was.
        if (!Main.License.Status.CanConnect)
        {
            AddLog(LogKind.Error, $"{Main.License.Status.Summary}. Use Help > Licence to enter a licence key.");
            return;
        }

        // Tearing down first also cancels the previous _cts, which is why a fresh source is
        // created just below.
        await DisconnectAsync();
        IsConnecting = true;
        Site = site;
        Title = site.DisplayName;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        IRemoteClient? client = null;
        try
        {
            // Returning here still runs finally, which clears IsConnecting, but Site and Title
            // already name the new site.
            if (!PromptForMissingPassword(site))
            {
                return;
            }

            AddLog(LogKind.Status, $"Connecting to {site.Endpoint} using {ProtocolInfo.For(site.Protocol).Label}...");
            if (site.Protocol == Protocol.Ftp)
            {
                AddLog(LogKind.Status, "Plain FTP is not encrypted: the password and files are sent in clear text.");
            }

            // Returns null when the user declines the key passphrase prompt.
            client = CreateClient(site, logProtocol: true);
            if (client is null)
            {
                return;
            }

            // The lambda captures this copy and not client, which is set to null once ownership
            // passes to _browse.
            var connecting = client;
            // Connecting and reading the home directory run off the UI thread, and the home path
            // is used only when the profile has no remote directory.
            var home = await Task.Run(async () =>
            {
                await connecting.ConnectAsync(ct);
                return await connecting.GetHomeDirectoryAsync(ct);
            }, ct);

            // From here _browse owns the client, and clearing client stops finally from disposing
            // it; any failure before this point leaves client set, so finally disposes the
            // half-open connection.
            _browse = client;
            client = null;
            IsConnected = true;
            AddLog(LogKind.Status, "Connected");
            Main.Audit.Write(new AuditEvent("App", "Connect", site, "", "", 0, "OK", ""));

            // An empty profile folder leaves the local pane where it is.
            if (site.LocalDirectory.Length > 0)
            {
                await Local.NavigateAsync(site.LocalDirectory);
            }

            await Remote.NavigateAsync(site.RemoteDirectory.Length > 0 ? site.RemoteDirectory : home);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged but not audited, while any other failure is audited as
            // "Failed".
            AddLog(LogKind.Status, "Connection attempt cancelled");
        }
        catch (Exception e)
        {
            AddLog(LogKind.Error, $"Could not connect to server: {e.Message}");
            Main.Audit.Write(new AuditEvent("App", "Connect", site, "", "", 0, "Failed", e.Message));
        }
        finally
        {
            if (client is not null)
            {
                await client.DisposeAsync();
            }

            IsConnecting = false;
        }
    }

    public async Task DisconnectAsync()
    {
        // Cancelling ends token waits in RunRemoteAsync and any operation that is running with the
        // old token.
        _cts.Cancel();
        Main.Queue.CancelSession(this);

        var wasConnected = IsConnected;
        // Cleared before disposal, so a ReturnWorker call made meanwhile disposes its client
        // instead of pooling it.
        IsConnected = false;

        // _browse is cleared before the lock is taken, so new RunRemoteAsync calls fail with "Not
        // connected", and waiting for the lock lets the running call finish first.
        var browse = _browse;
        _browse = null;
        if (browse is not null)
        {
            await _browseLock.WaitAsync();
            try
            {
                await Task.Run(() => browse.DisposeAsync().AsTask());
            }
            finally
            {
                _browseLock.Release();
            }
        }

        ReleaseIdleWorkers();
        ForgetCreatedDirectories();
        Remote.Clear();

        // Logs only when a live connection ended, so the call made from ConnectAsync on a fresh
        // session writes nothing.
        if (wasConnected)
        {
            AddLog(LogKind.Status, "Disconnected from server");
        }
    }

    private IRemoteClient? CreateClient(SiteProfile site, bool logProtocol)
    {
        // Retries creation after each passphrase, so if the factory throws
        // PassphraseRequiredException again the user is asked again until creation succeeds or the
        // prompt is cancelled.
        while (true)
        {
            try
            {
                // Only the browse connection passes AddLog into the context; RentWorkerAsync
                // passes null.
                return RemoteClientFactory.Create(site, Main.CreateContext(logProtocol ? AddLog : null));
            }
            catch (PassphraseRequiredException e)
            {
                var passphrase = Dialogs.Prompt("Private key passphrase",
                    $"{e.Message}\n\nPassphrase for {site.PrivateKeyPath}:", "", isSecret: true);
                if (passphrase is null)
                {
                    AddLog(LogKind.Error, "Connection cancelled: no passphrase given");
                    return null;
                }

                // Stored on the profile object, which RentWorkerAsync later hands to the factory
                // for worker connections.
                site.KeyPassphrase = passphrase;
            }
        }
    }

    /// <summary>Asks for a password when none was supplied. Returns false to cancel.</summary>
    private bool PromptForMissingPassword(SiteProfile site)
    {
        // Prompts only when a user name is set and neither a password nor a private key file is
        // given, so an empty user or key authentication skips the dialog.
        if (site.User.Length <= 0 || site.Password.Length > 0 || site.PrivateKeyPath.Length > 0)
        {
            return true;
        }

        var password = Dialogs.Prompt("Password", $"Password for {site.User}@{site.Host}:", "", isSecret: true);
        if (password is null)
        {
            return false;
        }

        site.Password = password;
        return true;
    }

    /// <summary>
    /// Runs an operation against the browsing connection on a background thread,
    /// one operation at a time, reconnecting first if the server timed us out.
    /// </summary>
    public async Task<T> RunRemoteAsync<T>(Func<IRemoteClient, CancellationToken, Task<T>> operation)
    {
        // Read before waiting, so a disconnect during the wait makes WaitAsync throw
        // OperationCanceledException instead of proceeding.
        var ct = _cts.Token;
        await _browseLock.WaitAsync(ct);
        try
        {
            // Checked after the lock is acquired, because DisconnectAsync may have cleared _browse
            // while this call was waiting.
            var client = _browse ?? throw new InvalidOperationException("Not connected to a server.");
            return await Task.Run(async () =>
            {
                // A connection the server dropped is reconnected on the same client object before
                // the operation runs.
                if (!client.IsConnected)
                {
                    AddLog(LogKind.Status, "Connection lost, reconnecting...");
                    await client.ConnectAsync(ct);
                }

                return await operation(client, ct);
            }, ct);
        }
        finally
        {
            _browseLock.Release();
        }
    }

    /// <summary>Takes a transfer connection, connecting a new one if none is idle.</summary>
    public async Task<IRemoteClient> RentWorkerAsync(CancellationToken ct)
    {
        // Pops idle workers until one is still connected; dead ones are disposed and discarded,
        // and when the stack is empty a new connection is made.
        while (true)
        {
            IRemoteClient? idle;
            // Transfers rent and return workers concurrently, so every access to the stack goes
            // through this lock.
            lock (_idleWorkers)
            {
                _idleWorkers.TryPop(out idle);
            }

            if (idle is null)
            {
                break;
            }

            if (idle.IsConnected)
            {
                return idle;
            }

            await idle.DisposeAsync();
        }

        var site = Site ?? throw new InvalidOperationException("Not connected to a server.");
        // Site stays set after a disconnect, so this check is what refuses new workers once the
        // session is closed.
        if (!IsConnected)
        {
            throw new InvalidOperationException("Not connected to a server.");
        }

        // No passphrase or password prompt happens here; the worker relies on credentials already
        // stored on the profile by ConnectAsync.
        var client = RemoteClientFactory.Create(site, Main.CreateContext(null));
        try
        {
            await Task.Run(() => client.ConnectAsync(ct), ct);
            return client;
        }
        catch
        {
            // A worker that fails to connect is disposed before the exception is rethrown, because
            // the caller never receives it.
            await client.DisposeAsync();
            throw;
        }
    }

    public void ReturnWorker(IRemoteClient client)
    {
        // Workers are pooled only while the session is connected; otherwise they are disposed in
        // the background without waiting.
        if (IsConnected)
        {
            lock (_idleWorkers)
            {
                _idleWorkers.Push(client);
            }
        }
        else
        {
            _ = Task.Run(() => client.DisposeAsync().AsTask());
        }
    }

    public void ReleaseIdleWorkers()
    {
        IRemoteClient[] idle;
        lock (_idleWorkers)
        {
            // Takes a snapshot under the lock and disposes outside it, so slow disposals do not
            // block renters.
            idle = [.. _idleWorkers];
            _idleWorkers.Clear();
        }

        foreach (var client in idle)
        {
            _ = Task.Run(() => client.DisposeAsync().AsTask());
        }
    }

    /// <summary>
    /// Creates a remote directory, deduplicating creation of the same path across
    /// the concurrent transfer connections.
    /// </summary>
    public async Task EnsureRemoteDirectoryAsync(IRemoteClient client, string directory, CancellationToken ct)
    {
        // An empty path or the root is treated as already present.
        if (directory is "" or "/")
        {
            return;
        }

        await _mkdirLock.WaitAsync(ct);
        try
        {
            // The set is also locked here because ForgetCreatedDirectories clears it without
            // holding the semaphore.
            lock (_createdDirectories)
            {
                if (_createdDirectories.Contains(directory))
                {
                    return;
                }
            }

            // The path is recorded only after the create succeeds; a failure throws past the Add,
            // so a later call tries again.
            await Task.Run(() => client.CreateDirectoryAsync(directory, ct), ct);

            lock (_createdDirectories)
            {
                _createdDirectories.Add(directory);
            }
        }
        finally
        {
            _mkdirLock.Release();
        }
    }

    public void ForgetCreatedDirectories()
    {
        lock (_createdDirectories)
        {
            _createdDirectories.Clear();
        }
    }

    /// <summary>Queues local files/folders for upload into <paramref name="remoteDirectory"/>.</summary>
    public async Task QueueUploadsAsync(IReadOnlyList<string> localPaths, string remoteDirectory)
    {
        if (!IsConnected)
        {
            AddLog(LogKind.Error, "Cannot upload: not connected to a server.");
            return;
        }

        try
        {
            foreach (var path in localPaths)
            {
                // Trimming the trailing separator makes "C:\Data\" yield "Data"; a drive root such
                // as "C:\" yields an empty name and is skipped.
                var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
                if (name.Length == 0)
                {
                    continue;
                }

                var remotePath = RemotePath.Combine(remoteDirectory, name);
                // Paths that are neither an existing folder nor an existing file are skipped
                // without a message.
                if (Directory.Exists(path))
                {
                    await QueueUploadDirectoryAsync(path, remotePath);
                }
                else if (File.Exists(path))
                {
                    EnqueueUpload(new FileInfo(path), remotePath);
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure stops queuing the remaining paths, but items already enqueued stay
            // queued; cancellation is swallowed silently by the next handler.
            AddLog(LogKind.Error, $"Could not queue upload: {e.Message}");
        }
        catch (OperationCanceledException) { }
    }

    private async Task QueueUploadDirectoryAsync(string localDirectory, string remoteDirectory)
    {
        // Recurses, skips folders it cannot read, and does not enter reparse points, so links and
        // junctions are not followed.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        // Maps a local path under the folder to its remote path: with localDirectory C:\src and a
        // file C:\src\a\b.txt, the relative path a\b.txt becomes a/b.txt, which is joined to
        // remoteDirectory.
        string Relative(string localPath) => RemotePath.Combine(
            remoteDirectory,
            Path.GetRelativePath(localDirectory, localPath).Replace('\\', '/'));

        var (files, emptyDirectories) = await Task.Run(() =>
        {
            var root = new DirectoryInfo(localDirectory);
            var allFiles = root.EnumerateFiles("*", options).ToList();
            // A folder with no entries produces no transfer item, so such folders, including the
            // root itself through Append, are collected here and created directly.
            var empty = root.EnumerateDirectories("*", options)
                .Append(root)
                .Where(d => !d.EnumerateFileSystemInfos().Any())
                .Select(d => d.FullName)
                .ToList();
            return (allFiles, empty);
        });

        foreach (var file in files)
        {
            EnqueueUpload(file, Relative(file.FullName));
        }

        foreach (var directory in emptyDirectories)
        {
            // The root is mapped straight to remoteDirectory, because GetRelativePath of a folder
            // to itself is "." and would append "." to the remote path.
            var remote = directory == localDirectory ? remoteDirectory : Relative(directory);
            // Empty folders are created one at a time on the browse connection, after all files
            // have been enqueued.
            await RunRemoteAsync(async (client, ct) =>
            {
                await client.CreateDirectoryAsync(remote, ct);
                return true;
            });
        }

        // Refreshes the remote pane only when nothing was queued, so that newly created empty
        // folders appear.
        if (emptyDirectories.Count > 0 && files.Count == 0)
        {
            await Remote.RefreshAsync();
        }
    }

    private void EnqueueUpload(FileInfo file, string remotePath)
        => Main.Queue.Enqueue(new TransferItem
        {
            Session = this,
            Direction = TransferDirection.Upload,
            LocalPath = file.FullName,
            RemotePath = remotePath,
            Size = file.Length,
            SourceModifiedUtc = file.LastWriteTimeUtc,
        });

    /// <summary>Queues remote entries for download into <paramref name="localDirectory"/>.</summary>
    public async Task QueueDownloadsAsync(IReadOnlyList<FileEntry> entries, string localDirectory)
    {
        if (!IsConnected)
        {
            AddLog(LogKind.Error, "Cannot download: not connected to a server.");
            return;
        }

        // An empty path means no local folder is open in the pane.
        if (localDirectory.Length == 0)
        {
            AddLog(LogKind.Error, "Cannot download: open a local folder first.");
            return;
        }

        try
        {
            foreach (var entry in entries)
            {
                if (entry.IsParent)
                {
                    continue;
                }

                // Remote names are sanitised before they are used as local file names.
                var localPath = Path.Combine(localDirectory, LocalNames.Sanitize(entry.Name));
                if (entry.IsDirectory)
                {
                    await QueueDownloadDirectoryAsync(entry.FullPath, localPath);
                }
                else
                {
                    EnqueueDownload(entry.FullPath, localPath, entry.Size, entry.ModifiedUtc);
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AddLog(LogKind.Error, $"Could not queue download: {e.Message}");
        }
        catch (OperationCanceledException) { }
    }

    private async Task QueueDownloadDirectoryAsync(string remoteDirectory, string localDirectory)
    {
        // Lists through the browse connection and recurses depth first; the local folder is
        // created before its children, so an empty remote folder still appears locally.
        var items = await RunRemoteAsync((client, ct) => client.ListAsync(remoteDirectory, ct));
        Directory.CreateDirectory(localDirectory);

        foreach (var item in items)
        {
            var localPath = Path.Combine(localDirectory, LocalNames.Sanitize(item.Name));
            if (item.IsDirectory)
            {
                // Linked directories are not descended into, and they are not queued either.
                if (!item.IsLink)
                {
                    await QueueDownloadDirectoryAsync(item.FullPath, localPath);
                }
            }
            else
            {
                EnqueueDownload(item.FullPath, localPath, item.Size, item.ModifiedUtc);
            }
        }
    }

    private void EnqueueDownload(string remotePath, string localPath, long size, DateTime? modifiedUtc)
        => Main.Queue.Enqueue(new TransferItem
        {
            Session = this,
            Direction = TransferDirection.Download,
            LocalPath = localPath,
            RemotePath = remotePath,
            Size = size,
            SourceModifiedUtc = modifiedUtc,
        });

    public async Task RefreshAsync()
    {
        await Local.RefreshAsync();
        if (IsConnected)
        {
            await Remote.RefreshAsync();
        }
    }

    /// <summary>
    /// Marks files that are missing or differ on the other side (size, then modification time).
    /// Folders are only marked when missing or when the other side has a file of that name.
    /// </summary>
    public void UpdateComparison()
    {
        // All marks are reset first, so switching compare off or disconnecting leaves both panes
        // unmarked.
        foreach (var entry in Local.Items)
        {
            entry.CompareState = CompareState.None;
        }

        foreach (var entry in Remote.Items)
        {
            entry.CompareState = CompareState.None;
        }

        if (!CompareEnabled || !IsConnected)
        {
            return;
        }

        // Names match case-insensitively, and TryAdd keeps the first of any remote names that
        // differ only by case.
        var remote = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Remote.Items)
        {
            if (!entry.IsParent)
            {
                remote.TryAdd(entry.Name, entry);
            }
        }

        foreach (var local in Local.Items)
        {
            if (local.IsParent)
            {
                continue;
            }

            // Matched remote entries are removed, so after the loop the dictionary holds only the
            // entries that exist just on the remote side.
            if (!remote.Remove(local.Name, out var opposite))
            {
                local.CompareState = CompareState.OnlyHere;
                continue;
            }

            // A file on one side and a folder on the other marks both as Different; two folders of
            // the same name stay unmarked.
            if (local.IsDirectory != opposite.IsDirectory)
            {
                local.CompareState = opposite.CompareState = CompareState.Different;
            }
            else if (!local.IsDirectory)
            {
                // Size is checked first; with equal sizes, only the side whose time is later by
                // more than SyncPlanner.TimeToleranceSeconds is marked Newer, and a missing time
                // on either side leaves both unmarked.
                if (local.Size != opposite.Size)
                {
                    local.CompareState = opposite.CompareState = CompareState.Different;
                }
                else if (local.ModifiedUtc is { } localTime && opposite.ModifiedUtc is { } remoteTime
                         && Math.Abs((localTime - remoteTime).TotalSeconds) > SyncPlanner.TimeToleranceSeconds)
                {
                    (localTime > remoteTime ? local : opposite).CompareState = CompareState.Newer;
                }
            }
        }

        foreach (var entry in remote.Values)
        {
            entry.CompareState = CompareState.OnlyHere;
        }
    }

    /// <summary>Appends to the control-message log. Safe from any thread.</summary>
    public void AddLog(LogKind kind, string text)
    {
        // A call from another thread is posted to the UI dispatcher and returns before the line is
        // added.
        if (!_ui.CheckAccess())
        {
            _ui.BeginInvoke(() => AddLog(kind, text));
            return;
        }

        Log.Add(new LogLine(DateTime.Now, kind, text));
        // Trims from the front, so the oldest lines are dropped first.
        while (Log.Count > MaxLogLines)
        {
            Log.RemoveAt(0);
        }
    }
}
