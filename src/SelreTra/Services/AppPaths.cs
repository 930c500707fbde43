using System.IO;

namespace SelreTra.Services;

/// <summary>Where the program keeps its files: settings.json, sites.json, jobs.json, trusted.json, audit.csv and logs.</summary>
public static class AppPaths
{
    private const string DataVariable = "SELRETRA_DATA";

    /// <summary>The folder that SELRETRA_DATA names, else SelreTra in the user's application data.</summary>
    public static string DataDirectory
    {
        get
        {
            var folder = IsCustomDataDirectory
                ? Path.GetFullPath(Environment.GetEnvironmentVariable(DataVariable)!)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "SelreTra");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static bool IsCustomDataDirectory => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(DataVariable));

    public static string PathFor(string name) => Path.Combine(DataDirectory, name);
}
