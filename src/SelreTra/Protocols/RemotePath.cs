/*
 * Provides pure string helpers for server paths that never contact a server. Every result starts
 * with "/", uses forward slashes only and has no ".", ".." or empty segments.
 */
namespace SelreTra.Protocols;

/// <summary>Server paths: always absolute, with forward slashes.</summary>
public static class RemotePath
{
    /// <summary>
    /// Backslashes become slashes, and empty or "." segments drop out. ".." removes the previous
    /// segment but never climbs above the root: "a\b/../c/" gives "/a/c", and "" or "/.." gives
    /// "/".
    /// </summary>
    public static string Normalize(string path)
    {
        var parts = new List<string>();
        foreach (var part in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
            parts.Add(part);
        }
        return "/" + string.Join("/", parts);
    }

    public static string Parent(string path)
    {
        var normal = Normalize(path);
        var cut = normal.LastIndexOf('/');
        // "/a/c" gives "/a"; "/a" and "/" both give "/".
        return cut <= 0 ? "/" : normal[..cut];
    }

    /// <summary>
    /// The name is resolved too, so Combine("/a", "../b") gives "/b".
    /// </summary>
    public static string Combine(string directory, string name) => Normalize(directory + "/" + name);
}
