using SelreTra.Automation;
using SelreTra.Models;
using SelreTra.Services;

namespace SelreTra.Tests;

public class CliTests
{
    [Fact]
    public void HelpVersionAndJobsPrintWhatCliSays()
    {
        using var cli = new CliHost();
        var help = cli.Run("help");
        Assert.Equal(0, help.Code);
        // The spacing between the command and its options is checked exactly.
        Assert.Contains("SelreTra.exe upload   --site <name>", help.Out);
        Assert.Equal("SelreTra " + ProductInfo.VersionText, cli.Run("--version").Out.Trim());

        // A fresh home has no jobs.json at all.
        Assert.Contains("No saved jobs", cli.Run("jobs").Out);
        cli.Write("jobs.json", """
            { "Jobs": [ { "Name": "Nightly", "Direction": "Upload", "LocalPath": "/exports", "RemotePath": "/in",
                          "Schedule": { "Kind": "Daily", "Time": "02:30" }, "Watch": true } ] }
            """);
        var jobs = cli.Run("jobs");
        Assert.Equal(0, jobs.Code);
        // Tab-separated columns: name, direction, local path, remote path, then the schedule in
        // words.
        Assert.Equal("Nightly\tUpload\t/exports\t/in\tEvery day at 02:30, watched", jobs.Out.Trim());
    }

    [Fact]
    public void BadCommandsExitWithTwo()
    {
        using var cli = new CliHost();
        var bad = cli.Run("upload", "--speed", "9");
        Assert.Equal(2, bad.Code);
        Assert.Contains("Unknown option --speed", bad.Err);

        // A fresh home is in its trial, so this fails on the missing job, with the usage code 2.
        var missing = cli.Run("run", "Nightly");
        Assert.Equal(2, missing.Code);
        Assert.Contains("there is no job called \"Nightly\"", missing.Err);

        var noSite = cli.Run("upload", "--site", "x", "--local", ".", "--remote", "/");
        Assert.Equal(2, noSite.Code);
        Assert.Contains("There is no saved site called \"x\"", noSite.Err);
    }

    [Fact]
    public void NoLicenceExitsWithFour()
    {
        using var cli = new CliHost();
        // The trial started 31 days ago, one day past its 30 days.
        cli.Write("trial.dat", DateTime.UtcNow.AddDays(-31).ToString("o"));
        // Same command as in BadCommandsExitWithTwo, but now exit code 4: the licence is checked
        // before the job is looked up.
        var expired = cli.Run("run", "Nightly");
        Assert.Equal(4, expired.Code);
        Assert.Contains("The trial has expired", expired.Err);

        using var custom = new CliHost();
        // A data folder other than the standard one gets no trial, and site "x" is never looked
        // up.
        custom.Environment["SELRETRA_DATA"] = Path.Combine(custom.Home, "data");
        var notLicensed = custom.Run("upload", "--site", "x");
        Assert.Equal(4, notLicensed.Code);
        Assert.Contains("Not licensed", notLicensed.Err);
        Assert.Contains("standard data folder", notLicensed.Err);
    }

    [Fact]
    public void OptionsBuildTheJobTheyDescribe()
    {
        // The site name is matched regardless of case, and so is "RESUME".
        var sites = new SiteStore { Sites = [new SiteProfile { Name = "Customer (EU)", Host = "h" }] };
        var job = CliOptions.Parse(["--site", "customer (eu)", "--local", "exports", "--remote", "/IN", "--all", "--if-exists", "RESUME",
            "--mask", "*.csv", "--no-subfolders", "--parallel", "3", "--verify", "--move"]).ToJob(TransferDirection.Upload, sites);
        Assert.Equal((sites.Sites[0].Id, JobMode.AllFiles, ExistsAction.Resume, 3), (job.SiteId, job.Mode, job.IfExists, job.Parallel));
        // A relative --local is made absolute against the current folder.
        Assert.Equal(Path.GetFullPath("exports"), job.LocalPath);
        // --move sets DeleteSourceAfterTransfer, and --all sets both the mode and
        // Options.AllFiles.
        Assert.True(job.Verify && job.DeleteSourceAfterTransfer && !job.IncludeSubfolders && job.Options.AllFiles);

        var plain = CliOptions.Parse(["--site", "Customer (EU)", "--local", ".", "--remote", "/"]).ToJob(TransferDirection.Download, sites);
        // Defaults: new and changed files, overwrite, 2 in parallel, subfolders included.
        Assert.Equal((JobMode.NewAndChanged, ExistsAction.Overwrite, 2, true), (plain.Mode, plain.IfExists, plain.Parallel, plain.IncludeSubfolders));

        foreach (var (args, message) in new[]
                 {
                     (new[] { "--local", "." }, "--site is required"),
                     (["--site", "Customer (EU)", "--local", ".", "--remote", "/", "--parallel", "11"], "--parallel must be"),
                     (["--site", "Customer (EU)", "--local", ".", "--remote", "/", "--if-exists", "ask"], "--if-exists must be"),
                     (["--site", "Customer (EU)", "--local", "."], "--remote is required"),
                 })
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => CliOptions.Parse(args).ToJob(TransferDirection.Upload, sites)).Message);
        // An option with no value fails in Parse itself, before ToJob.
        Assert.Throws<ArgumentException>(() => CliOptions.Parse(["--mask"]));
    }
}
