/*
 * Runs transfer jobs from a command line and returns a process exit code instead of opening a
 * window. IsCommand checks the first argument, and Run attaches to the caller's console, drives
 * RunAsync to completion and flushes both writers. RunAsync answers help and version first, parses
 * the remaining options, lists jobs without a licence check, then builds the settings, sites,
 * audit log and a trust store shaped by --trust-new. The run, upload and download commands share
 * one local helper that logs to the console and the job log and yields the exit code, while watch
 * holds a per-data-folder mutex and follows edits to the jobs file.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using SelreTra.Licensing;
using SelreTra.Models;
using SelreTra.Services;

namespace SelreTra.Automation;

/// <summary>
/// Runs a job from the command line, so it can be scheduled from the Windows Task Scheduler:
/// <code>SelreTra.exe run "Nightly upload"</code>
/// </summary>
public static class Cli
{
    public const string Usage = """
        SelreTra - command line

          SelreTra.exe run <job>                 Run a saved job (name or id; see Transfer > Jobs in the app)
          SelreTra.exe jobs                      List the saved jobs
          SelreTra.exe upload   --site <name> --local <folder> --remote <folder> [options]
          SelreTra.exe download --site <name> --local <folder> --remote <folder> [options]
          SelreTra.exe watch                     Run upload jobs as files arrive in their folders (until stopped)

        Options for upload and download:
          --all                    Copy every file, not only new and changed ones
          --if-exists <action>     With --all: overwrite (default), skip or resume
          --mask "*.csv;*.txt"     Only files with these names
          --no-subfolders          Leave subfolders out
          --parallel <1-10>        Transfers at once (default 2)
          --verify                 Check each file against the server's copy afterwards
          --move                   Delete each source file once it has been transferred

        Options for run, upload and download:
          --trust-new              Accept and remember a server's key or certificate the first time it is seen
                                   (a key that has CHANGED is always refused)

        The site is a saved site from the Site Manager; its password comes from there.
        From a batch file use "start /wait SelreTra.exe ..." so the script waits for the exit code:
          0 done   1 some files failed   2 bad command   3 could not start   4 no licence
        Everything is also written to the job log and the audit log in the data folder.
        """;

    /// <summary>
    /// Matching is case-insensitive here, and RunAsync lowercases the first argument, so "RUN" and
    /// "Help" are accepted too.
    /// </summary>
    private static readonly string[] Verbs = ["run", "upload", "download", "jobs", "watch", "help", "--help", "-h", "/?", "version", "--version"];

    public static bool IsCommand(string[] args) =>
        args.Length > 0 && Verbs.Contains(args[0], StringComparer.OrdinalIgnoreCase);

    /// <summary>Runs a command line and returns its exit code. No window is opened.</summary>
    public static int Run(string[] args)
    {
        // Must happen before anything is written, because it swaps Console.Out and Console.Error
        // for writers on the attached console.
        AttachToParentConsole();
        try
        {
            // Task.Run starts the async work on a pool thread with no synchronization context, so
            // its awaits do not need to resume on the thread that is blocked waiting here.
            return Task.Run(() => RunAsync(args, Console.Out, Console.Error)).GetAwaiter().GetResult();
        }
        finally
        {
            // The writers are flushed in finally so buffered text still reaches the console when
            // RunAsync throws.
            Console.Out.Flush();
            Console.Error.Flush();
        }
    }

    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error)
    {
        // Assumes at least one argument, which IsCommand guarantees for callers that check it
        // first.
        var command = args[0].ToLowerInvariant();
        if (command is "help" or "--help" or "-h" or "/?")
        {
            output.WriteLine(Usage);
            return 0;
        }
        if (command is "version" or "--version")
        {
            output.WriteLine("SelreTra " + ProductInfo.VersionText);
            return 0;
        }

        CliOptions options;
        try
        {
            // With only the command given, args[1..] is empty and Parse returns options with
            // nothing set; an unknown option or a value-less option ends with exit code 2.
            options = CliOptions.Parse(args[1..]);
        }
        catch (ArgumentException ex)
        {
            error.WriteLine("Error: " + ex.Message);
            error.WriteLine("Run \"SelreTra.exe help\" for the options.");
            return 2;
        }

        // Jobs are loaded before the licence check, so "jobs" works even without a licence.
        var jobs = JobStore.Load();

        if (command == "jobs")
        {
            if (jobs.Jobs.Count == 0) output.WriteLine("No saved jobs. Create one in the app under Transfer > Jobs.");
            foreach (var job in jobs.Jobs)
                output.WriteLine($"{job.Name}\t{job.Direction}\t{job.LocalPath}\t{job.RemotePath}\t{job.Schedule.Describe()}{(job.Watch ? ", watched" : "")}");
            return 0;
        }

        var licence = new LicenseManager(AppPaths.DataDirectory, !AppPaths.IsCustomDataDirectory);
        if (!licence.Status.CanConnect)
        {
            error.WriteLine(licence.Status.Summary + ". " + licence.Status.Detail);
            return 4;
        }

        var settings = AppSettings.Load();
        var sites = new SiteStore();
        sites.Load();
        var audit = AuditLog.Create(settings);
        // A first-seen key is accepted only with --trust-new; a changed key is rejected either
        // way, so --trust-new against a changed host still gives Reject.
        var trust = new TrustStore { Prompt = request => options.TrustNew && !request.Changed ? TrustDecision.Always : TrustDecision.Reject };
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the process alive after Ctrl+C, so the running job sees
            // the token cancelled and can finish logging and return its own exit code.
            e.Cancel = true;
            cts.Cancel();
        };

        void Log(LogKind kind, string text)
        {
            // Errors get an "ERROR " prefix and go to the error writer; every line, whatever its
            // kind, is also appended to the job log file.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {(kind == LogKind.Error ? "ERROR " : "")}{text}";
            (kind == LogKind.Error ? error : output).WriteLine(line);
            JobLog.Append(line);
        }

        async Task<int> RunAndLog(TransferJob job, CancellationToken ct)
        {
            // The job refers to its site by Id, so a site deleted from the Site Manager gives exit
            // code 3 rather than a failed connection.
            var site = sites.Sites.FirstOrDefault(s => s.Id == job.SiteId);
            if (site is null)
            {
                Log(LogKind.Error, $"{job.Name}: its site is no longer in the Site Manager.");
                return 3;
            }

            Log(LogKind.Status, $"--- {job.Name}: {job.Direction} {job.LocalPath} {(job.Direction == TransferDirection.Upload ? "->" : "<-")} {site.DisplayName}:{job.RemotePath}");
            var result = await JobHost.CreateRunner(site.Clone(), settings, trust, audit, Log).RunAsync(job, site, ct);
            // The advice is added only when the run failed and the trust store recorded a
            // rejection; text containing "has changed" selects the advice that leaves out
            // --trust-new.
            if (result.Error is not null && trust.LastRejection is { } why)
                Log(LogKind.Error, why + (why.Contains("has changed") ? " If the server really was changed, connect to it once in the app and choose \"Always trust\"." : " Connect to it once in the app and choose \"Always trust\", or add --trust-new."));
            return result.ExitCode;
        }

        void Notice(string text) => Log(LogKind.Status, text);

        switch (command)
        {
            case "run":
                // Exactly one positional argument is required; none or two both give exit code 2.
                if (options.Positional.Count != 1)
                {
                    error.WriteLine("Error: say which job to run, e.g. SelreTra.exe run \"Nightly upload\".");
                    return 2;
                }
                var job = jobs.Find(options.Positional[0]);
                if (job is null)
                {
                    error.WriteLine($"Error: there is no job called \"{options.Positional[0]}\". \"SelreTra.exe jobs\" lists them.");
                    return 2;
                }
                return await RunAndLog(job, cts.Token);

            case "upload":
            case "download":
                TransferJob adhoc;
                try
                {
                    // ToJob throws ArgumentException for a missing or unknown site, a missing
                    // folder, a bad --parallel or --if-exists value, which is reported as exit
                    // code 2.
                    adhoc = options.ToJob(command == "upload" ? TransferDirection.Upload : TransferDirection.Download, sites);
                }
                catch (ArgumentException ex)
                {
                    error.WriteLine("Error: " + ex.Message);
                    return 2;
                }
                return await RunAndLog(adhoc, cts.Token);

            case "watch":
            // Any command not matched above also lands here and starts watching.
            default:
                return await WatchAsync(jobs, RunAndLog, Notice, cts.Token);
        }
    }

    /// <summary>
    /// Runs the upload jobs that have "watch this folder" switched on, as their folders fill, until stopped. Only one watch may run at a time.
    /// When the job list is edited in the app, the watches are rebuilt; once none of the jobs asks to be watched any more, the command ends.
    /// </summary>
    private static async Task<int> WatchAsync(JobStore jobs, Func<TransferJob, CancellationToken, Task<int>> runJob, Action<string> log, CancellationToken ct)
    {
        // Only one watch may run against a data folder at a time.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(AppPaths.DataDirectory.ToLowerInvariant()))).Substring(0, 16);
        // The name comes from the first 16 hex characters of a SHA-256 of the lowercased data
        // folder path, so different casings of one path share a mutex; the Local prefix scopes it
        // to the current session.
        using var singleton = new Mutex(true, "Local\\SelreTra-Watch-" + key, out var first);
        // A second watch against the same folder ends at once with exit code 0 and never enters
        // the try, so ReleaseMutex runs only for the owner.
        if (!first) return 0;
        try
        {
            using var watcher = new FolderWatcher(runJob, log);
            watcher.SetJobs(jobs.Jobs);

            using var jobsFile = new FileSystemWatcher(AppPaths.DataDirectory, Path.GetFileName(JobStore.FilePath));
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

            void Reload()
            {
                watcher.SetJobs(JobStore.Load().Jobs);
                // Cancelling the linked source ends RunAsync below, which is how the command
                // finishes once no job asks to be watched.
                if (watcher.Count == 0) stop.Cancel();
            }

            jobsFile.Changed += (_, _) => Reload();
            jobsFile.Created += (_, _) => Reload();
            jobsFile.Renamed += (_, _) => Reload();
            // Events are enabled only after all handlers are attached, so an edit cannot be raised
            // before Reload is wired up.
            jobsFile.EnableRaisingEvents = true;

            // This early return still passes through finally, releasing the mutex.
            if (watcher.Count == 0) { log("No jobs have \"watch this folder\" switched on."); return 0; }
            watcher.RunAsync(stop.Token).GetAwaiter().GetResult();     // on this thread: the mutex is released by the thread that owns it
            return 0;
        }
        finally
        {
            singleton.ReleaseMutex();
        }
    }

    /// <summary>A windowed program has no console of its own; attach to the caller's so output is visible when run from cmd.</summary>
    private static void AttachToParentConsole()
    {
        // The && binds before ||: the attach is skipped off Windows or when both output and error
        // are already redirected, such as to a file.
        if (!OperatingSystem.IsWindows() || Console.IsOutputRedirected && Console.IsErrorRedirected) return;
        // -1 asks for the parent process's console; this fails when the parent has none, and
        // output then reaches only the job log.
        if (!AttachConsole(-1)) return;
        // New writers are opened on the standard handles because the Console writers in place
        // predate the attach; AutoFlush makes each line appear at once.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
