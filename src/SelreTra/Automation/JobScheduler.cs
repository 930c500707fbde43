using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using SelreTra.Models;

namespace SelreTra.Automation;

/// <summary>
/// Turns saved jobs into Windows scheduled tasks that run this program headless.
/// Tasks live under our own folder tagged with the job's id, so editing a job
/// can find and remove what it replaced, and so nothing of ours is ever mistaken
/// for someone else's task.
/// </summary>
public static class JobScheduler
{
    public const string TaskFolder = "SelreTra";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "SelreTraWatch";

    /// <summary>
    /// Where the scheduled tasks point. Asked for fresh rather than read once.
    /// </summary>
    private static string Exe
    {
        get
        {
            return Environment.ProcessPath ?? throw new InvalidOperationException("The program's own path is not known.");
        }
    }

    public static string TaskName(TransferJob job)
    {
        // Anything but letters, digits, space, - and _ becomes _. For example "Nightly/backup"
        // gives "SelreTra\Nightly_backup (tag)". The 8-character tag from the id is what ties a
        // task back to its job.
        var safe = new string(job.Name.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' ? c : '_').ToArray()).Trim();
        if (safe.Length > 60) safe = safe[..60].Trim();
        return $@"{TaskFolder}\{(safe.Length == 0 ? "Job" : safe)} ({Tag(job)})";
    }

    private static string Tag(TransferJob job) => job.Id.ToString("N")[..8];

    /// <summary>
    /// The schtasks arguments for one schedule, or null for a job that is only
    /// run by hand. A malformed time throws FormatException.
    /// </summary>
    public static List<string>? CreateArguments(TransferJob job, string exePath)
    {
        var s = job.Schedule;
        if (s.Kind == ScheduleKind.Manual) return null;

        var args = new List<string>
        {
            "/Create", "/F",                       // /F replaces whatever we already made
            "/TN", TaskName(job),
            "/TR", $"\"{exePath}\" run {job.Id}",
        };

        switch (s.Kind)
        {
            case ScheduleKind.EveryMinutes:
                // Windows only accepts whole minutes here; there is no finer grain.
                args.AddRange(["/SC", "MINUTE", "/MO", Math.Clamp(s.Interval, 1, 1439).ToString()]);
                break;
            case ScheduleKind.Hourly:
                args.AddRange(["/SC", "HOURLY", "/MO", Math.Clamp(s.Interval, 1, 23).ToString()]);
                break;
            case ScheduleKind.Daily:
                args.AddRange(["/SC", "DAILY", "/ST", NormaliseTime(s.Time)]);
                break;
            case ScheduleKind.Weekly:
                // No days behaves like the default, Monday. Distinct keeps a repeated day from
                // being passed twice.
                var days = s.Days.Count == 0 ? [DayOfWeek.Monday] : s.Days;
                var order = days.Distinct().OrderBy(d => ((int)d + 6) % 7).ToList();   // week starts on Monday
                args.AddRange(["/SC", "WEEKLY", "/D", string.Join(",",
                    order.Select(d => d.ToString()[..3].ToUpperInvariant())), "/ST", NormaliseTime(s.Time)]);
                break;
        }
        return args;
    }

    /// <summary>
    /// Accepts 24-hour H:m such as 9:5 and 09:05; everything else is an error
    /// rather than something schtasks silently reinterprets.
    /// </summary>
    /// <exception cref="FormatException">The time is not recognisable.</exception>
    public static string NormaliseTime(string time)
    {
        var parts = time.Trim().Split(':');

        if (parts.Length == 2
            && int.TryParse(parts[0], out var hours) && int.TryParse(parts[1], out var minutes)
            && hours is >= 0 and <= 23 && minutes is >= 0 and <= 59)
        {
            // "9:5" becomes "09:05". Values such as "24:00", "9" and "9:05:00" reach the throw.
            return $"{hours:00}:{minutes:00}";
        }

        throw new FormatException($"\"{time}\" is not a time. Use 24-hour HH:mm, for example 02:30.");
    }

    /// <summary>Writes each job's schedule to Windows and removes tasks for jobs that are gone.</summary>
    public static List<string> Apply(IReadOnlyList<TransferJob> jobs)
    {
        var problems = new List<string>();
        // Read once before any change. If the query fails the list is empty, so nothing is treated
        // as an orphan and deleted.
        var existing = ExistingTasks();

        foreach (var job in jobs)
        {
            // A job keeps its id across edits; if the task was renamed, drop the old one itself.
            foreach (var stale in existing.Where(t => t.EndsWith("(" + Tag(job) + ")", StringComparison.OrdinalIgnoreCase)
                                                      && !t.Equals(TaskName(job), StringComparison.OrdinalIgnoreCase)))
            {
                Schtasks(["/Delete", "/F", "/TN", stale]);
            }

            List<string>? args;
            try
            {
                args = CreateArguments(job, Exe);
            }
            catch (FormatException ex)
            {
                problems.Add(job.Name + ": " + ex.Message);
                continue;
            }

            if (args is null)
            {
                // A job switched to manual loses its task.
                if (existing.Contains(TaskName(job), StringComparer.OrdinalIgnoreCase))
                    Schtasks(["/Delete", "/F", "/TN", TaskName(job)]);
                continue;
            }

            var (code, output) = Schtasks(args);
            // One job's failure is reported and the remaining jobs are still applied.
            if (code != 0) problems.Add(job.Name + ": the schedule could not be set. " + output);
        }

        var tags = jobs.Select(j => "(" + Tag(j) + ")").ToList();
        // Tasks in our folder whose tag matches no current job, such as tasks for deleted jobs.
        foreach (var orphan in existing.Where(t => !tags.Any(tag => t.EndsWith(tag, StringComparison.OrdinalIgnoreCase))))
        {
            Schtasks(["/Delete", "/F", "/TN", orphan]);
        }

        try
        {
            SetWatcherAutostart(jobs.Any(j => j.Watch));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            problems.Add("The folder watcher could not be set to start at sign-in: " + ex.Message);
        }

        return problems;
    }

    public static List<string> ExistingTasks()
    {
        var (code, output) = Schtasks(["/Query", "/FO", "CSV", "/NH"]);
        var found = new List<string>();
        if (code != 0) return found;

        foreach (var line in output.Split('\n'))
        {
            // "\TaskName","next run","status" - names never contain quotes.
            var end = line.IndexOf("\",", StringComparison.Ordinal);
            // A line starting "\SelreTra\Nightly (tag)" yields SelreTra\Nightly (tag). Substring
            // drops the opening quote and backslash so the name matches TaskName. A trailing \r
            // lies after the cut.
            if (line.StartsWith("\"\\" + TaskFolder + "\\", StringComparison.OrdinalIgnoreCase) && end > 0)
                found.Add(line.Substring(2, end - 2));
        }
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>A per-user logon entry and an immediate start: no administrator rights needed.</summary>
    private static void SetWatcherAutostart(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (enabled)
        {
            run.SetValue(RunValue, $"\"{Exe}\" watch");
            // Starts the watcher now instead of waiting for the next sign-in. Disposing only
            // releases the process handle; the watcher keeps running.
            using var started = Process.Start(new ProcessStartInfo(Exe, "watch") { UseShellExecute = false, CreateNoWindow = true });
        }
        else
        {
            // Turning autostart off when it was never on is not an error.
            run.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }

    /// <summary>Each argument is passed on its own, so the runtime does the quoting.</summary>
    private static (int Code, string Output) Schtasks(IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(start)!;
            // Stderr is drained in the background while stdout is read. If both were read in turn,
            // a full stderr pipe could leave both processes waiting on each other.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // On failure the message carries stderr first, then stdout.
            return (process.ExitCode, process.ExitCode == 0 ? output : (error.Result + " " + output).Trim());
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return (-1, ex.Message);    // schtasks.exe could not be started
        }
    }
}
