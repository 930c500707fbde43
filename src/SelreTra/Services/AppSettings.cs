/*
 * User preferences kept in settings.json: Load reads them through JsonFile and gives the defaults
 * below when the file is missing, and Save writes the whole object back.
 */
using SelreTra.Models;

namespace SelreTra.Services;

public enum ProxyKind { None, Http, Socks5 }

public sealed class ProxySettings
{
    public ProxyKind Kind { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>settings.json in the data folder.</summary>
public sealed class AppSettings
{
    public int MaxParallelTransfers { get; set; } = 2;
    public ExistsAction ExistsPolicy { get; set; } = ExistsAction.Ask;
    public bool VerifyTransfers { get; set; }
    /// <summary>
    /// The default is an empty proxy of kind None.
    /// </summary>
    public ProxySettings Proxy { get; set; } = new();

    /// <summary>Empty for audit.csv in the data folder.</summary>
    public string AuditLogPath { get; set; } = "";

    public string UpdateFeedUrl { get; set; } = "https://tools.vendor.example/ftp-client/update.json";

    /// <summary>
    /// Resolved on each use, so the data folder is looked up again every time.
    /// </summary>
    private static string FilePath => AppPaths.PathFor("settings.json");

    public static AppSettings Load() => JsonFile.Load<AppSettings>(FilePath);

    public void Save() => JsonFile.Save(FilePath, this);
}
