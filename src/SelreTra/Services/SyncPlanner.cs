/*
 * Builds a list of files to copy by walking a local folder and a remote folder side by side in the
 * chosen direction. BuildAsync runs a recursive local scan that lists both sides of each directory
 * level and matches entries by name, ignoring case. Each source file that passes the mask goes to
 * NeedsSync, and every file needing a copy is added to one shared plan that is returned at the
 * end. The caller supplies remote listing as a delegate, so the planner makes no remote calls of
 * its own.
 */
using System.IO;
using System.Text.RegularExpressions;
using SelreTra.Models;
using SelreTra.Protocols;

namespace SelreTra.Services;

public sealed record SyncOptions(bool SizeOnly = false, bool Recursive = true, string Mask = "", bool AllFiles = false);
/// <summary>
/// Size and SourceModifiedUtc come from the source side: the local file for uploads and the remote
/// item for downloads.
/// </summary>
public sealed record SyncAction(TransferDirection Direction, string LocalPath, string RemotePath,
    string RelativePath, string Reason, long Size, DateTime? SourceModifiedUtc)
{
    // Column-ready values.
    public string DirectionText => Direction == TransferDirection.Upload ? "Upload" : "Download";
    public string SizeText => Format.Bytes(Size);
}

/// <summary>
/// Differencing rules: a file needs syncing when the target is missing,
/// sizes differ, or the source is newer — by more than a minute, to tolerate
/// coarse server timestamps. <c>SizeOnly</c> drops
/// the time test; <c>AllFiles</c> forces content copy.
/// </summary>
public static class SyncPlanner
{
    /// <summary>
    /// With 61 seconds, a source stamped 12:01:10 against a target stamped 12:00:00 (70 s) counts
    /// as newer, but a 60 s gap does not.
    /// </summary>
    public const double TimeToleranceSeconds = 61;

    /// <summary>
    /// Scan both sides and emit one <see cref="SyncAction"/> per file that needs
    /// syncing. Subfolders are scanned when <c>Recursive</c> is set.
    /// </summary>
    public static async Task<List<SyncAction>> BuildAsync(
        Func<string, CancellationToken, Task<IReadOnlyList<RemoteItem>>> listRemote,
        string localRoot, string remoteRoot, TransferDirection direction,
        SyncOptions options, IProgress<string> progress, CancellationToken ct)
    {
        // Every recursion level appends to this one list, so actions appear depth-first in
        // enumeration order.
        var plan = new List<SyncAction>();
        var mask = new FileMask(options.Mask);

        async Task ScanAsync(string localDir, bool localExists, string remoteDir, bool remoteExists, string relative)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(relative.Length == 0 ? "Comparing..." : $"Comparing {relative}");

            // Reparse points are dropped, so linked or junctioned folders are never followed or
            // uploaded.
            var locals = localExists
                ? await Task.Run(() => new DirectoryInfo(localDir).EnumerateFileSystemInfos()
                    .Where(i => !i.Attributes.HasFlag(FileAttributes.ReparsePoint)).ToList(), ct)
                : new List<FileSystemInfo>();
            // A missing side yields an empty listing, so every source file under it is reported as
            // "New".
            var remotes = remoteExists ? await listRemote(remoteDir, ct) : Array.Empty<RemoteItem>();

            if (direction == TransferDirection.Upload)
            {
                var targets = new Dictionary<string, RemoteItem>(StringComparer.OrdinalIgnoreCase);
                // TryAdd keeps the first entry when two remote names differ only by case.
                foreach (var r in remotes) targets.TryAdd(r.Name, r);

                foreach (var info in locals)
                {
                    targets.TryGetValue(info.Name, out var peer);
                    // Reusing an existing peer's path keeps the remote name's existing casing.
                    var remotePath = peer?.FullPath ?? RemotePath.Combine(remoteDir, info.Name);
                    var rel = relative.Length == 0 ? info.Name : relative + "/" + info.Name;
                    if (info is DirectoryInfo)
                    {
                        // If the peer is missing or is a file, the subfolder is scanned with the
                        // remote side marked absent, and no remote listing is requested.
                        if (options.Recursive) await ScanAsync(info.FullName, true, remotePath, peer is { IsDirectory: true }, rel);
                    }
                    else if (info is FileInfo file && mask.Matches(file.Name) &&
                             NeedsSync(peer is { IsDirectory: false }, file.Length, file.LastWriteTimeUtc,
                                       peer?.Size ?? 0, peer?.ModifiedUtc) is { } reason)
                    {
                        plan.Add(new SyncAction(direction, file.FullName, remotePath, rel, reason, file.Length, file.LastWriteTimeUtc));
                    }
                }
            }
            else
            {
                var targets = new Dictionary<string, FileSystemInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var l in locals) targets.TryAdd(l.Name, l);

                foreach (var item in remotes)
                {
                    if (item.IsLink) continue;
                    // The sanitized name is used only for the local lookup and path, while rel
                    // keeps the remote spelling.
                    var name = LocalNames.Sanitize(item.Name);
                    targets.TryGetValue(name, out var peer);
                    var localPath = peer?.FullName ?? Path.Combine(localDir, name);
                    var rel = relative.Length == 0 ? item.Name : relative + "/" + item.Name;
                    if (item.IsDirectory)
                    {
                        // A local folder that does not exist yet is passed with localExists false,
                        // so it is never enumerated.
                        if (options.Recursive) await ScanAsync(localPath, peer is DirectoryInfo, item.FullPath, true, rel);
                    }
                    else if (mask.Matches(item.Name) &&
                             NeedsSync(peer is FileInfo, item.Size, item.ModifiedUtc,
                                       (peer as FileInfo)?.Length ?? 0, (peer as FileInfo)?.LastWriteTimeUtc) is { } reason)
                    {
                        plan.Add(new SyncAction(direction, localPath, item.FullPath, rel, reason, item.Size, item.ModifiedUtc));
                    }
                }
            }
        }

        /// <summary>Why this file needs syncing, or null when it doesn't.</summary>
        string? NeedsSync(bool targetExists, long sourceSize, DateTime? sourceTime,
            long targetSize, DateTime? targetTime)
        {
            // The existence check comes before AllFiles, so missing targets are still labelled
            // "New" rather than "Copy".
            if (!targetExists) return "New";
            if (options.AllFiles) return "Copy";
            if (sourceSize != targetSize) return "Size differs";
            // If either timestamp is missing, the time test is skipped, and an older source with
            // an equal size needs no action.
            if (!options.SizeOnly && sourceTime is { } s && targetTime is { } t &&
                (s - t).TotalSeconds > TimeToleranceSeconds)
                return "Newer";
            return null;
        }

        // The remote root is assumed to exist, while the local root is checked first.
        await ScanAsync(localRoot, Directory.Exists(localRoot), remoteRoot, true, "");
        return plan;
    }
}

/// <summary>File masks: patterns separated by <c>;</c> or <c>,</c>.</summary>
public sealed class FileMask
{
    private readonly Regex[] _patterns;

    /// <summary>
    /// For example, "*.txt" escapes to "\*\.txt" and becomes the anchored pattern "^.*\.txt$".
    /// </summary>
    public FileMask(string? mask) =>
        _patterns = (mask ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", "."))
            .Select(p => new Regex("^" + p + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToArray();

    /// <summary>
    /// An empty or blank mask has no patterns, so every name matches.
    /// </summary>
    public bool Matches(string fileName) => _patterns.Length == 0 || _patterns.Any(p => p.IsMatch(fileName));
}
