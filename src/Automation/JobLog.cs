using SelreTra.Services;

namespace SelreTra.Automation;

/// <summary>
/// Job output written to a file, so scheduled runs leave something behind to read.
/// </summary>
public static class JobLog
{
    public static string Folder => AppPaths.PathFor("logs");
    private static readonly object Gate = new();
}
