/*
 * Pane operations on the remote side all go through the session, which hands each operation a
 * client and a cancellation token via RunRemoteAsync. Navigation and edits return early when the
 * session is disconnected. Edit outcomes are written to the audit trail and failures to the
 * session log. After each edit attempt the pane refreshes its listing. Transfers queue downloads
 * into the local pane's current directory.
 */
using SelreTra.Models;
using SelreTra.Protocols;
using SelreTra.Services;

namespace SelreTra.ViewModels;

/// <summary>The remote side. The session owns the client; this pane drives it.</summary>
public sealed class RemotePaneViewModel : PaneViewModel
{
    public RemotePaneViewModel(SessionViewModel session) : base(session) { }

    public override bool IsRemote => true;

    public override async Task NavigateAsync(string path)
    {
        if (!Session.IsConnected)
        {
            return;
        }

        // Normalizing first makes the root check below and the logged path consistent.
        path = RemotePath.Normalize(path);
        try
        {
            var items = await Session.RunRemoteAsync(
                (client, ct) => client.ListAsync(path, ct));
            // The root has no parent, so a null parent is passed for it.
            SetItems(path, path == "/" ? null : RemotePath.Parent(path),
                items.Select(FileEntry.FromRemote));
            Session.AddLog(LogKind.Status, $"Directory listing of \"{path}\" successful");
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Session.AddLog(LogKind.Error, $"Failed to list \"{path}\": {e.Message}");
            // Resets the typed path to the directory still shown, since the listing did not
            // change.
            PathInput = CurrentPath;
        }
    }

    public override Task CreateDirectoryAsync(string name)
    {
        var path = RemotePath.Combine(CurrentPath, name);
        return RunAsync((client, ct) =>
            Audited("CreateFolder", path, "", () => client.CreateDirectoryAsync(path, ct)));
    }

    public override Task DeleteAsync(IReadOnlyList<FileEntry> entries) => RunAsync(async (client, ct) =>
    {
        foreach (var entry in entries)
        {
            // Deletes run one at a time, and the first failure ends the loop, so later entries are
            // not tried.
            await Audited("Delete", entry.FullPath, "", () => entry.IsDirectory
                ? client.DeleteDirectoryAsync(entry.FullPath, ct)
                : client.DeleteFileAsync(entry.FullPath, ct));
        }
    });

    public override Task RenameAsync(FileEntry entry, string newName)
    {
        // A rename keeps the entry in its parent folder, joining newName to that parent.
        var target = RemotePath.Combine(RemotePath.Parent(entry.FullPath), newName);
        return RunAsync((client, ct) =>
            Audited("Rename", entry.FullPath, $"to {target}", () => client.RenameAsync(entry.FullPath, target, ct)));
    }

    /// <summary>Runs a user operation and writes it to the audit trail.</summary>
    private async Task Audited(string action, string remotePath, string detail, Func<Task> operation)
    {
        var audit = Session.Main.Audit;
        try
        {
            await operation();
            audit.Write(new AuditEvent("App", action, Session.Site, "", remotePath, 0, "OK", detail));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            audit.Write(new AuditEvent("App", action, Session.Site, "", remotePath, 0, "Failed", e.Message));
            throw;
        }
    }

    public override Task TransferAsync(IReadOnlyList<FileEntry> entries)
        => Session.QueueDownloadsAsync(entries, Session.Local.CurrentPath);

    private async Task RunAsync(Func<IRemoteClient, CancellationToken, Task> operation)
    {
        if (!Session.IsConnected)
        {
            return;
        }

        try
        {
            await Session.RunRemoteAsync(async (client, ct) =>
            {
                await operation(client, ct);
                // The result is discarded.
                return true;
            });
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e) { Session.AddLog(LogKind.Error, e.Message); }

        // Reached after success or a logged failure, not after cancellation, because a failed
        // batch may have partly changed the folder.
        Session.ForgetCreatedDirectories();
        await RefreshAsync();
    }
}
