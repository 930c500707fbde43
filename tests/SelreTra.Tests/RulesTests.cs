/*
 * Tests the sync planner's choice of files, the scheduler's conversion of job schedules into
 * schtasks arguments, the trust store's prompting for and saving of host keys and certificates,
 * and the folder watcher's handling of a burst of file changes. The planner reads an in-memory
 * remote listing, while the other tests use temp folders and real time.
 */
using SelreTra.Automation;
using SelreTra.Models;
using SelreTra.Protocols;
using SelreTra.Services;

namespace SelreTra.Tests;

public class RulesTests
{
    /// <summary>
    /// A fixed UTC instant, so local and remote times compare exactly and the offsets from it
    /// decide each Newer case.
    /// </summary>
    private static readonly DateTime Time = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Plans against the remote root "/r" and answers each listing request with the given items
    /// whose parent equals the requested path, so a folder is only listed if it appears in remote.
    /// Returns each action's relative path mapped to its reason; a repeated path would make
    /// ToDictionary throw.
    /// </summary>
    private static async Task<Dictionary<string, string>> PlanAsync(string local, TransferDirection direction, SyncOptions options,
        params RemoteItem[] remote)
    {
        var plan = await SyncPlanner.BuildAsync(
            (path, _) => Task.FromResult<IReadOnlyList<RemoteItem>>(remote.Where(r => RemotePath.Parent(r.FullPath) == path).ToList()),
            local, "/r", direction, options, new DirectProgress<string>(_ => { }), CancellationToken.None);
        return plan.ToDictionary(a => a.RelativePath, a => a.Reason);
    }

    /// <summary>
    /// Writes a zero-filled file of the given size with the given UTC write time, creating its
    /// folders first.
    /// </summary>
    private static void LocalFile(string path, int size, DateTime modified)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        File.SetLastWriteTimeUtc(path, modified);
    }

    [Fact]
    public async Task PlannerPicksNewChangedAndNewerFiles()
    {
        var local = Directory.CreateTempSubdirectory().FullName;
        LocalFile(Path.Combine(local, "new.txt"), 1, Time);
        LocalFile(Path.Combine(local, "size.txt"), 2, Time);
        LocalFile(Path.Combine(local, "newer.txt"), 3, Time);
        LocalFile(Path.Combine(local, "close.txt"), 4, Time);
        LocalFile(Path.Combine(local, "skip.dat"), 5, Time);
        LocalFile(Path.Combine(local, "sub", "deep.txt"), 6, Time);
        RemoteItem[] remote =
        [
            new("size.txt", "/r/size.txt", false, false, 9, Time),
            new("newer.txt", "/r/newer.txt", false, false, 3, Time.AddMinutes(-2)),
            new("close.txt", "/r/close.txt", false, false, 4, Time.AddSeconds(-30)),
            new("sub", "/r/sub", true, false, 0, Time),
        ];

        // With mask *.txt, skip.dat is left out. new.txt is absent remotely, so New. size.txt has
        // 2 bytes locally and 9 remotely, so Size differs. newer.txt is two minutes newer locally,
        // so Newer. close.txt is only 30 seconds newer at the same size and is not picked.
        // sub/deep.txt is New and uses '/'.
        var plan = await PlanAsync(local, TransferDirection.Upload, new SyncOptions(Mask: "*.txt"), remote);
        Assert.Equal(new Dictionary<string, string> { ["new.txt"] = "New", ["size.txt"] = "Size differs", ["newer.txt"] = "Newer", ["sub/deep.txt"] = "New" }, plan);

        // SizeOnly ignores times, which drops newer.txt; Recursive false drops sub/deep.txt; with
        // no mask, skip.dat now counts.
        plan = await PlanAsync(local, TransferDirection.Upload, new SyncOptions(SizeOnly: true, Recursive: false), remote);
        Assert.Equal(["new.txt", "size.txt", "skip.dat"], plan.Keys.Order());

        // AllFiles sends every file: those already on the server get Copy whatever their size or
        // time, and missing ones stay New.
        plan = await PlanAsync(local, TransferDirection.Upload, new SyncOptions(AllFiles: true), remote);
        Assert.Equal(("Copy", "Copy", "New"), (plan["close.txt"], plan["newer.txt"], plan["skip.dat"]));

        // In a download, only.txt exists only remotely and is New, and size.txt differs. The older
        // remote copies of newer.txt and close.txt are skipped, and files that exist only locally
        // are ignored.
        plan = await PlanAsync(local, TransferDirection.Download, new SyncOptions(), remote.Append(new("only.txt", "/r/only.txt", false, false, 1, Time)).ToArray());
        Assert.Equal(new Dictionary<string, string> { ["size.txt"] = "Size differs", ["only.txt"] = "New" }, plan);
    }

    [Fact]
    public void SchedulesBecomeSchtasksArguments()
    {
        var job = new TransferJob { Name = "Nightly: EU/upload" };
        // A job without a schedule produces null rather than arguments.
        Assert.Null(JobScheduler.CreateArguments(job, "C:\\SelreTra.exe"));

        // Sunday appears twice and Monday once, yet the days come out once each with MON first;
        // "9:5" becomes 09:05. The ':' and '/' in the job name turn into '_', and the task name
        // carries the first eight hex digits of the job id.
        job.Schedule = new JobSchedule { Kind = ScheduleKind.Weekly, Time = "9:5", Days = [DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Sunday] };
        var args = JobScheduler.CreateArguments(job, "C:\\SelreTra.exe");
        Assert.Equal(["/Create", "/F", "/TN", $"SelreTra\\Nightly_ EU_upload ({job.Id.ToString("N")[..8]})", "/TR", $"\"C:\\SelreTra.exe\" run {job.Id}",
            "/SC", "WEEKLY", "/D", "MON,SUN", "/ST", "09:05"], args);

        job.Schedule = new JobSchedule { Kind = ScheduleKind.EveryMinutes, Interval = 5000 };
        // 5000 minutes is clamped to 1439, one less than the minutes in a day.
        Assert.Equal(["/SC", "MINUTE", "/MO", "1439"], JobScheduler.CreateArguments(job, "x")![^4..]);
        job.Schedule = new JobSchedule { Kind = ScheduleKind.Daily, Time = "24:00" };
        // Hour 24 is refused even at minute zero.
        Assert.Throws<FormatException>(() => JobScheduler.CreateArguments(job, "x"));

        // Surrounding spaces are trimmed and single digits padded.
        Assert.Equal("00:00", JobScheduler.NormaliseTime(" 0:0 "));
        // Refused: no minutes, minute 60, a negative hour, words, and a third part.
        foreach (var bad in new[] { "12", "12:60", "-1:00", "noon", "1:2:3" })
            Assert.Throws<FormatException>(() => JobScheduler.NormaliseTime(bad));
    }

    [Fact]
    public void TrustStoreAsksSavesAndRefuses()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(folder, "trusted.json");
        var approved = Path.Combine(folder, "approved.txt");
        // Each approved line holds host:port and a fingerprint, and '#' starts a comment; "AABBcc"
        // matches "aa:bb:CC", so case and colons do not matter.
        File.WriteAllText(approved, "# approved servers\nsftp.example:22  SHA256:pinned\nftp.example:21 aa:bb:CC\n");

        var asked = new List<TrustRequest>();
        var answer = TrustDecision.Once;
        // The prompt records each request and returns the current value of answer, so later steps
        // change the decision by assigning it.
        var trust = new TrustStore(file, new Policy { KnownServersFile = approved }) { Prompt = r => { asked.Add(r); return answer; } };
        Assert.True(trust.Check("SSH host key", "sftp.example:22", "SHA256:pinned", ""));
        Assert.True(trust.Check("TLS certificate", "ftp.example:21", "AABBcc", ""));
        // Fingerprints listed in the approved file pass without a prompt.
        Assert.Empty(asked);

        Assert.True(trust.Check("SSH host key", "new.example:22", "SHA256:one", ""));
        Assert.True(trust.Check("SSH host key", "new.example:22", "SHA256:one", ""));
        // Once lasts for this instance: the second identical check is not asked again.
        Assert.Single(asked);
        // A store on the same file with no prompt refuses a key it does not know.
        Assert.False(new TrustStore(file, new Policy()).Check("SSH host key", "new.example:22", "SHA256:one", ""));    // once is not saved

        answer = TrustDecision.Always;
        Assert.True(trust.Check("SSH host key", "other.example:22", "SHA256:two", ""));
        // Always writes to trusted.json, so a fresh store on the same file accepts the key without
        // a prompt.
        Assert.True(new TrustStore(file, new Policy()).Check("SSH host key", "other.example:22", "SHA256:two", ""));

        answer = TrustDecision.Reject;
        // A new key for a host already saved is flagged as changed, and the rejection message says
        // so.
        Assert.False(trust.Check("SSH host key", "other.example:22", "SHA256:three", ""));
        Assert.True(asked[^1].Changed);
        Assert.Contains("has changed", trust.LastRejection);
        // A key that differs from an approved one is flagged as changed too.
        Assert.False(trust.Check("SSH host key", "sftp.example:22", "SHA256:other", ""));
        Assert.True(asked[^1].Changed);

        // RequireKnownServers accepts only the approved file: both an unknown host and a host the
        // user saved are refused, even though this prompt would answer Always.
        var knownOnly = new TrustStore(file, new Policy { RequireKnownServers = true, KnownServersFile = approved }) { Prompt = r => TrustDecision.Always };
        Assert.True(knownOnly.Check("SSH host key", "sftp.example:22", "SHA256:pinned", ""));
        Assert.False(knownOnly.Check("SSH host key", "third.example:22", "SHA256:x", ""));
        Assert.False(knownOnly.Check("SSH host key", "other.example:22", "SHA256:two", ""));    // saved by the user, not approved
        Assert.Contains("approved servers", knownOnly.LastRejection);
    }

    [Fact]
    public async Task WatcherRunsABurstOnceAfterTheQuietPeriod()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var runs = new List<DateTime>();
        // Each run's UTC time is added under a lock, since runs may come from another thread.
        using var watcher = new FolderWatcher((_, _) => { lock (runs) runs.Add(DateTime.UtcNow); return Task.CompletedTask; }, _ => { })
        {
            QuietPeriod = TimeSpan.FromMilliseconds(800),
            Poll = TimeSpan.FromMilliseconds(100),
        };
        watcher.SetJobs([new TransferJob { Watch = true, LocalPath = folder }, new TransferJob { Watch = true, Direction = TransferDirection.Download, LocalPath = folder }]);
        // Two watched jobs on the same folder, one of them a download, give a Count of one.
        Assert.Equal(1, watcher.Count);

        using var stop = new CancellationTokenSource();
        var running = watcher.RunAsync(stop.Token);
        await Until(() => runs.Count > 0);          // the first run picks up what is there already
        Assert.Single(runs);

        var lastWrite = DateTime.UtcNow;
        // Five writes 200 ms apart, each within the 800 ms quiet period of the one before, make
        // one burst.
        for (var i = 0; i < 5; i++)
        {
            File.WriteAllText(Path.Combine(folder, $"f{i}.txt"), "x");
            lastWrite = DateTime.UtcNow;
            Thread.Sleep(200);                      // not at the mercy of a busy thread pool, as an await is
        }
        await Until(() => runs.Count > 1);
        await Task.Delay(1500);                     // and no second run for the same burst
        stop.Cancel();
        await running;
        Assert.Equal(2, runs.Count);
        // The run waits at least 700 ms after the last write, allowing one 100 ms poll below the
        // 800 ms quiet period.
        Assert.True(runs[1] - lastWrite >= TimeSpan.FromMilliseconds(700));
    }

    /// <summary>The watcher's timings stretch while other tests keep the machine busy, so wait for the run, up to a limit.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Checks every 50 ms and returns after 15 seconds even if not done, so the caller's
        // asserts report the failure.
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); !done() && clock.Elapsed < TimeSpan.FromSeconds(15);)
            await Task.Delay(50);
    }
}
