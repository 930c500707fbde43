/*
 * Load replaces Sites with the list from the file, or with an empty list when the file is missing;
 * Save writes the store back.
 */
using SelreTra.Models;

namespace SelreTra.Services;

/// <summary>The Site Manager's sites, in sites.json.</summary>
public sealed class SiteStore
{
    private static string FilePath => AppPaths.PathFor("sites.json");

    public List<SiteProfile> Sites { get; set; } = new();

    public void Load() => Sites = JsonFile.Load<SiteStore>(FilePath).Sites;

    public void Save() => JsonFile.Save(FilePath, this);

    /// <summary>
    /// Only the argument is trimmed, so stored names must match exactly apart from case.
    /// </summary>
    public SiteProfile? Find(string name) =>
        Sites.FirstOrDefault(s => s.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
}
