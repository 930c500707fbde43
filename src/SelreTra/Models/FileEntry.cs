/*
 * Models one row of a file pane, built from a local or a remote listing. All data is set once at
 * creation, and the display texts are derived from it on each read. CompareState is the only
 * property that raises a change notice, so a later comparison can mark rows the view already
 * shows. LogLine is a timestamped log entry with its kind.
 */
using System.IO;
using SelreTra.Mvvm;
using SelreTra.Protocols;
using SelreTra.Services;

namespace SelreTra.Models;

/// <summary>How a file compares with the one of the same name on the other side.</summary>
public enum CompareState { None, OnlyHere, Different, Newer }

/// <summary>A line of a pane: a file, a folder, or the way up.</summary>
public sealed class FileEntry : ObservableObject
{
    public string Name { get; init; } = "";
    public string FullPath { get; init; } = "";
    public bool IsDirectory { get; init; }
    public bool IsParent { get; init; }
    public bool IsLink { get; init; }
    public long Size { get; init; }
    public DateTime? ModifiedUtc { get; init; }

    /// <summary>
    /// An extension is upper-cased and labelled, so "report.pdf" becomes "PDF file" and
    /// "archive.tar.gz" becomes "GZ file", while a name with no extension, such as "Makefile",
    /// gives "File".
    /// </summary>
    public string TypeText => IsParent ? "" : IsDirectory ? "Folder" : Path.GetExtension(Name).TrimStart('.').ToUpperInvariant() is { Length: > 0 } ext ? ext + " file" : "File";
    /// <summary>
    /// Folders show no size, whatever Size holds.
    /// </summary>
    public string SizeText => IsDirectory ? "" : Format.Bytes(Size);
    /// <summary>
    /// The stored time is UTC and is shown in local time; an unknown time shows as blank.
    /// </summary>
    public string ModifiedText => ModifiedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";

    private CompareState _compareState;
    public CompareState CompareState
    {
        get => _compareState;
        // Set raises PropertyChanged only when the state really changes, so re-marking a row with
        // the same state does not redraw it.
        set => Set(ref _compareState, value);
    }

    /// <summary>
    /// Copies every RemoteItem field; IsParent stays false, so the way-up row is never made here.
    /// </summary>
    public static FileEntry FromRemote(RemoteItem item) => new()
    {
        Name = item.Name,
        FullPath = item.FullPath,
        IsDirectory = item.IsDirectory,
        IsLink = item.IsLink,
        Size = item.Size,
        ModifiedUtc = item.ModifiedUtc,
    };
}

public sealed record LogLine(DateTime Time, LogKind Kind, string Text);
