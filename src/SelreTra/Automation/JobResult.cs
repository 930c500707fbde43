using SelreTra.Services;

namespace SelreTra.Automation;

/// <summary>What a job run came to: for the command line, and for reading the job log back.</summary>
public sealed record JobResult(int Transferred, int Skipped, int Failed, long Bytes, bool Cancelled = false, string? Error = null)
{
    /// <summary>0 done and none failed. 1 some files failed. 2 the command line was wrong. 3 the run stopped. 4 no licence. 130 stopped with Ctrl+C.</summary>
    public int ExitCode => Cancelled ? 130 : Error is not null ? 3 : Failed > 0 ? 1 : 0;

    /// <summary>
    /// When Error is set it stands alone in place of the counts; Cancelled only adds a suffix to
    /// them.
    /// </summary>
    public string Summary =>
        Error is not null ? Error :
        $"{Transferred} transferred ({Format.Bytes(Bytes)}), {Skipped} skipped, {Failed} failed{(Cancelled ? " - cancelled" : "")}";
}
