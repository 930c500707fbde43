using System.IO;
using SelreTra.Services;

namespace SelreTra.Automation;

/// <summary>
/// Job output written to a file, so scheduled runs leave something behind to read.
/// </summary>
public static class JobLog
{
    public static string Folder => AppPaths.PathFor("logs");
    private static readonly object Gate = new();

    /// <summary>Appends the line to today's file.</summary>
    public static void Append(string line)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, $"{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
        }
    }
}
