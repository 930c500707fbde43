using SelreTra.Services;

namespace SelreTra.Automation;

/// <summary>The saved jobs, in jobs.json.</summary>
public sealed class JobStore
{
    public static string FilePath => AppPaths.PathFor("jobs.json");

    public List<TransferJob> Jobs { get; set; } = new();

    public static JobStore Load() => JsonFile.Load<JobStore>(FilePath);

    public void Save() => JsonFile.Save(FilePath, this);

    /// <summary>A job by its name, or by its id as the scheduled tasks give it.</summary>
    public TransferJob? Find(string nameOrId) =>
        Jobs.FirstOrDefault(j => j.Name.Equals(nameOrId.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? (Guid.TryParse(nameOrId, out var id) ? Jobs.FirstOrDefault(j => j.Id == id) : null);
}
