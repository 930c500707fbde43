/*
 * Appends one CSV row per event to the file that the settings choose. Each row gets the local time
 * and the current user name, and fields are quoted as CSV needs. The header is written only when
 * the file does not exist yet.
 */
using System.IO;
using SelreTra.Models;

namespace SelreTra.Services;

public sealed record AuditEvent(string Source, string Action, SiteProfile? Site, string LocalPath, string RemotePath,
    long Bytes, string Result, string Detail);

/// <summary>A CSV line for every connection, transfer and change, with the time and the user who made it.</summary>
public sealed class AuditLog
{
    private const string Header = "Time,User,Source,Action,Site,Endpoint,Local path,Remote path,Bytes,Result,Detail";
    private readonly object _gate = new();

    private AuditLog(string path) => FilePath = path;

    public string FilePath { get; }

    /// <summary>Writes to the settings' audit file, else audit.csv in the data folder.</summary>
    public static AuditLog Create(AppSettings settings) =>
        new(settings.AuditLogPath.Trim().Length > 0 ? settings.AuditLogPath.Trim() : AppPaths.PathFor("audit.csv"));

    public void Write(AuditEvent e)
    {
        var fields = new object[]
        {
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.UserName, e.Source, e.Action,
            e.Site?.DisplayName ?? "", e.Site?.Endpoint ?? "", e.LocalPath, e.RemotePath, e.Bytes, e.Result, e.Detail,
        };
        var line = string.Join(",", fields.Select(f => Quote(f.ToString() ?? "")));
        // The lock keeps rows from concurrent Write calls on this instance whole, and it stops two
        // of them from both writing the header.
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            var header = File.Exists(FilePath) ? "" : Header + Environment.NewLine;
            File.AppendAllText(FilePath, header + line + Environment.NewLine);
        }
    }

    /// <summary>
    /// A field is quoted only when it holds a comma, a quote or a line break, and inner quotes are
    /// doubled: a,"b" becomes "a,""b""".
    /// </summary>
    private static string Quote(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
