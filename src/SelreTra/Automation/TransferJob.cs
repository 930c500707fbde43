using SelreTra.Models;
using SelreTra.Services;

namespace SelreTra.Automation;

public enum JobMode { NewAndChanged, AllFiles }

/// <summary>A saved transfer between a site's folder and a local folder, run by hand, on a schedule or as its folder fills.</summary>
public sealed class TransferJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid SiteId { get; set; }
    public TransferDirection Direction { get; set; }
    public JobMode Mode { get; set; }
    public string LocalPath { get; set; } = "";
    public string RemotePath { get; set; } = "";
    public bool IncludeSubfolders { get; set; } = true;
    public string Mask { get; set; } = "";

    /// <summary>With all files: what to do with a file the target already has.</summary>
    public ExistsAction IfExists { get; set; } = ExistsAction.Overwrite;

    public bool DeleteSourceAfterTransfer { get; set; }
    public bool Verify { get; set; }
    public int Parallel { get; set; } = 2;
    public JobSchedule Schedule { get; set; } = new();
    public bool Watch { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public SyncOptions Options => new(false, IncludeSubfolders, Mask, Mode == JobMode.AllFiles);

    public TransferJob Clone()
    {
        var copy = (TransferJob)MemberwiseClone();
        copy.Schedule = new JobSchedule { Kind = Schedule.Kind, Interval = Schedule.Interval, Time = Schedule.Time, Days = [.. Schedule.Days] };
        return copy;
    }
}
