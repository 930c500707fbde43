/*
 * Lists local folders and drives for the pane base class, and creates, deletes and renames on the
 * local disk. An empty path stands for the drive list. Any other path is resolved to a full path,
 * read on a worker thread and passed to SetItems. Create, delete and rename all go through
 * RunAsync, which runs them off the UI thread, logs expected failures to the session and then
 * reloads the current folder. Transfers from this pane queue uploads into the remote pane's
 * current folder.
 */
using System.IO;
using Microsoft.VisualBasic.FileIO;
using SelreTra.Models;

namespace SelreTra.ViewModels;

public sealed class LocalPaneViewModel : PaneViewModel
{
    public LocalPaneViewModel(SessionViewModel session) : base(session)
    {
    }

    public override bool IsRemote => false;

    public override async Task NavigateAsync(string path)
    {
        // Surrounding spaces from the path box are dropped, so a path of only spaces also opens
        // the drive list.
        path = path.Trim();

        IEnumerable<FileEntry> entries;
        try
        {
            if (path.Length == 0)
            {
                // The root is the list of drives.
                entries = DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .Select(d => new FileEntry { Name = d.Name, FullPath = d.Name, IsDirectory = true });
                // A null parent means no ".." row is shown above the drives.
                SetItems("", null, entries);
                return;
            }

            var dir = new DirectoryInfo(Path.GetFullPath(path));

            // Listing a directory can be slow on a network drive, so it
            // runs off the UI thread — the program stays responsive while
            // it happens.
            var loaded = await Task.Run(() => dir.EnumerateFileSystemInfos().Select(ToEntry).ToList());

            // A drive root such as C:\ has no parent, so "" becomes the parent and ".." leads back
            // to the drive list. For C:\Users the parent is C:\.
            SetItems(dir.FullName, dir.Parent?.FullName ?? "", loaded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Session.AddLog(LogKind.Error, $"Cannot open {path}: {ex.Message}");
            // Puts the path box back to the last folder that opened and leaves the listing as it
            // was. Exceptions of other types reach the caller.
            PathInput = CurrentPath;
        }
    }

    public override async Task CreateDirectoryAsync(string name)
    {
        // At the drive list there is no folder to create in, so nothing happens.
        if (CurrentPath.Length == 0) return;
        await RunAsync(() => Directory.CreateDirectory(Path.Combine(CurrentPath, name)));
    }

    public override async Task DeleteAsync(IReadOnlyList<FileEntry> entries)
    {
        // An exception leaves the loop, so entries after a failing one are not attempted. The
        // refresh in RunAsync then shows which ones were removed.
        await RunAsync(() =>
        {
            // Move to the recycle bin rather than destroying the file.
            foreach (var entry in entries)
            {
                if (entry.IsDirectory)
                    FileSystem.DeleteDirectory(entry.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else
                    FileSystem.DeleteFile(entry.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
        });
    }

    public override async Task RenameAsync(FileEntry entry, string newName)
    {
        var target = Path.Combine(Path.GetDirectoryName(entry.FullPath)!, newName);
        await RunAsync(() =>
        {
            if (entry.IsDirectory) Directory.Move(entry.FullPath, target);
            else File.Move(entry.FullPath, target);
        });
    }

    public override Task TransferAsync(IReadOnlyList<FileEntry> entries) =>
        Session.QueueUploadsAsync(entries.Select(e => e.FullPath).ToList(), Session.Remote.CurrentPath);

    private async Task RunAsync(Action action)
    {
        try
        {
            await Task.Run(action);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or ArgumentException or OperationCanceledException)
        {
            Session.AddLog(LogKind.Error, ex.Message);
        }
        // The refresh runs after success and after a caught failure alike, so partial changes show
        // in the listing.
        await RefreshAsync();
    }

    private static FileEntry ToEntry(FileSystemInfo info) => new()
    {
        Name = info.Name,
        FullPath = info.FullName,
        IsDirectory = info is DirectoryInfo,
        Size = (info as FileInfo)?.Length ?? 0,
        ModifiedUtc = info.LastWriteTimeUtc,
    };
}
