/*
 * Keeps one pane's folder listing. The derived class loads a folder and calls SetItems, which
 * stores the raw entries, path and parent. Rebuild then sorts these into the bound Items
 * collection, with a leading ".." row, and writes a summary line. Refresh and going up both route
 * through the derived NavigateAsync, and opening an entry either navigates or transfers it. Every
 * rebuild also asks the session to update its comparison of the two panes.
 */
using System.Collections.ObjectModel;
using SelreTra.Models;
using SelreTra.Mvvm;
using SelreTra.Services;

namespace SelreTra.ViewModels;

/// <summary>
/// One side of a session — either the local computer or the remote
/// server. Both panes look the same; the difference is
/// where listing and file operations actually happen.
/// </summary>
public abstract class PaneViewModel : ObservableObject
{
    protected PaneViewModel(SessionViewModel session)
    {
        Session = session;
        Items = new ObservableCollection<FileEntry>();
    }

    public SessionViewModel Session { get; }
    public ObservableCollection<FileEntry> Items { get; }

    public abstract bool IsRemote { get; }

    public string Title => IsRemote ? "Remote site:" : "Local site:";
    public string TransferVerb => IsRemote ? "Download" : "Upload";

    // ----- navigation ---------------------------------------------------

    private List<FileEntry> _entries = new();
    /// <summary>
    /// Null means there is no level above, as at the local drive list.
    /// </summary>
    private string? _parentPath;
    private string _currentPath = "";

    public string CurrentPath
    {
        get => _currentPath;
        private set => Set(ref _currentPath, value);
    }

    private string _pathInput = "";
    public string PathInput
    {
        get => _pathInput;
        set => Set(ref _pathInput, value);
    }

    private string _summary = "";
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public Task RefreshAsync() => NavigateAsync(CurrentPath);

    /// <summary>
    /// With no parent the task completes at once and no navigation happens.
    /// </summary>
    public Task GoUpAsync() => _parentPath is null ? Task.CompletedTask : NavigateAsync(_parentPath);

    public Task OpenAsync(FileEntry entry)
    {
        // && binds before ||, so a link is navigated only in the remote pane. Any other entry,
        // including a local link, is transferred.
        if (entry.IsParent || entry.IsDirectory || entry.IsLink && IsRemote)
            return NavigateAsync(entry.FullPath);

        return TransferAsync(new[] { entry });
    }

    public abstract Task NavigateAsync(string path);

    public abstract Task CreateDirectoryAsync(string name);

    public abstract Task DeleteAsync(IReadOnlyList<FileEntry> entries);

    public abstract Task RenameAsync(FileEntry entry, string newName);

    /// <summary>Uploads from this pane, or downloads, as appropriate.</summary>
    public abstract Task TransferAsync(IReadOnlyList<FileEntry> entries);

    // ----- sorting ------------------------------------------------------

    private string _sortColumn = "Name";
    private bool _sortDescending;

    public void SortBy(string column)
    {
        // Clicking the same column flips the direction, and a new column starts ascending. For
        // example, Size, Size, Name gives ascending, descending, ascending.
        if (_sortColumn == column) _sortDescending = !_sortDescending;
        else { _sortColumn = column; _sortDescending = false; }

        Rebuild();
    }

    protected void SetItems(string path, string? parentPath, IEnumerable<FileEntry> entries)
    {
        CurrentPath = path;
        // This also resets the path box, overwriting any text being typed.
        PathInput = path;
        _parentPath = parentPath;
        _entries = entries.ToList();
        Rebuild();
    }

    public void Clear() => SetItems("", null, Array.Empty<FileEntry>());

    private void Rebuild()
    {
        // Sorting in place keeps _entries in display order.
        _entries.Sort(Compare);

        Items.Clear();
        // The ".." row is added outside the sort, so it stays first in either direction.
        if (_parentPath is not null)
        {
            Items.Add(new FileEntry
            {
                Name = "..",
                FullPath = _parentPath,
                IsDirectory = true,
                IsParent = true,
            });
        }
        foreach (var entry in _entries) Items.Add(entry);

        var files = _entries.Count(e => !e.IsDirectory);
        // For example, 3 files and 2 folders give "3 file(s), 2 folder(s)", with folder sizes
        // included in the total.
        var folders = _entries.Count - files;
        Summary = _entries.Count == 0
            ? "Empty"
            : $"{files} file(s), {folders} folder(s). Total size: {Format.Bytes(_entries.Sum(e => e.Size))}";

        Session.UpdateComparison();
    }

    private int Compare(FileEntry a, FileEntry b)
    {
        // This early return skips the negation at the end, so folders come before files even when
        // sorting descending.
        if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;

        // Unknown columns, including "Name", give 0 and fall through to the name comparison.
        // Nullable.Compare puts a missing time before any value.
        int result = _sortColumn switch
        {
            "Size" => a.Size.CompareTo(b.Size),
            "Type" => string.Compare(a.TypeText, b.TypeText, StringComparison.OrdinalIgnoreCase),
            "Modified" => Nullable.Compare(a.ModifiedUtc, b.ModifiedUtc),
            _ => 0,
        };
        if (result == 0)
            result = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

        // A descending sort also reverses the tie-break by name.
        return _sortDescending ? -result : result;
    }
}
