/*
 * Edits a working copy of the saved transfer jobs: clones of the store's jobs fill an observable
 * list, and one form shows whichever job is selected. ShowJob copies a job into the controls with
 * _loading set, and StoreJob writes the controls back into the job last shown. Selection changes,
 * adding and saving all call StoreJob first, so edits in the form reach the job before it is left.
 * Save checks every job, hands the store a fresh list of clones, writes it and applies the
 * schedules. Run saves first, then runs a clone of the selected job with a clone of its site.
 */
using SelreTra.Automation;
using SelreTra.Models;
using SelreTra.ViewModels;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace SelreTra.Views;

/// <summary>Edits the scheduled transfer jobs. Each job is a complete site ⇄ folder transfer, run by the
/// scheduler — in the running client or unattended from the command line.</summary>
public partial class JobsWindow : Window
{
    /// <summary>
    /// The order must match ExistsBox's entries, because the combo's index and this array's index
    /// are used as one; for example, Skip at index 1 is "Skip it".
    /// </summary>
    private static readonly ExistsAction[] ExistsChoices =
        [ExistsAction.Overwrite, ExistsAction.Skip, ExistsAction.Resume];

    private readonly MainViewModel _vm;
    private readonly ObservableCollection<TransferJob> _jobs;
    private readonly List<SiteProfile> _sites;
    /// <summary>
    /// The store is loaded once, and its Jobs list is replaced only in Save.
    /// </summary>
    private readonly JobStore _store = JobStore.Load();
    private readonly CheckBox[] _dayBoxes;
    /// <summary>
    /// This is the job whose values the form holds; after a selection change it still names the
    /// previous job, so StoreJob writes there before ShowJob moves on.
    /// </summary>
    private TransferJob? _shown;
    /// <summary>
    /// While set, the change handlers ignore the changes ShowJob makes to the controls.
    /// </summary>
    private bool _loading;

    public JobsWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        _sites = vm.Sites.Sites.ToList();
        // Index i stands for DayOfWeek (i + 1) % 7, so Mon at 0 gives 1 (Monday) and Sun at 6
        // gives 0 (Sunday).
        _dayBoxes = [Mon, Tue, Wed, Thu, Fri, Sat, Sun];

        SiteBox.ItemsSource = _sites;
        DirectionBox.ItemsSource = new[] { "Upload to the site", "Download from the site" };
        ModeBox.ItemsSource = new[] { "Only new and changed files", "All files" };
        ExistsBox.ItemsSource = new[] { "Overwrite it", "Skip it", "Resume (continue a partial file)" };
        ParallelBox.ItemsSource = vm.Queue.ParallelOptions;
        ScheduleBox.ItemsSource = new[] { "Not scheduled", "Every few minutes", "Every few hours", "Every day",
                                          "On chosen days of the week" };

        // The window edits Clone results, so closing without saving leaves the store's list as it
        // was.
        _jobs = new ObservableCollection<TransferJob>(_store.Jobs.Select(j => j.Clone()));
        JobList.ItemsSource = _jobs;
        if (_jobs.Count > 0) JobList.SelectedIndex = 0;
        // Called directly as well, so an empty list still disables the form and clears the fields.
        ShowJob();
    }

    private TransferJob? Current => JobList.SelectedItem as TransferJob;

    // -- showing and reading back the editor -------------------------------------------------

    private void ShowJob()
    {
        var job = _shown = Current;
        Form.IsEnabled = RunButton.IsEnabled = job is not null;
        _loading = true;
        try
        {
            NameBox.Text = job?.Name ?? "";
            // A SiteId that matches no listed site leaves nothing selected, which Save then
            // reports.
            SiteBox.SelectedItem = _sites.FirstOrDefault(s => s.Id == job?.SiteId);
            DirectionBox.SelectedIndex = job?.Direction == TransferDirection.Download ? 1 : 0;
            ModeBox.SelectedIndex = job?.Mode == JobMode.AllFiles ? 1 : 0;
            LocalBox.Text = job?.LocalPath ?? "";
            RemoteBox.Text = job?.RemotePath ?? "";
            MaskBox.Text = job?.Mask ?? "";

            // IndexOf gives -1 for a value not in ExistsChoices, and Math.Max turns that into
            // Overwrite.
            ExistsBox.SelectedIndex = Math.Max(0, Array.IndexOf(ExistsChoices, job?.IfExists ?? ExistsAction.Overwrite));
            // A Parallel value the box doesn't offer, say 7, is shown as 2.
            ParallelBox.SelectedItem = ParallelBox.Items.Contains(job?.Parallel ?? 2) ? job?.Parallel ?? 2 : 2;
            SubfoldersBox.IsChecked = job?.IncludeSubfolders ?? true;
            VerifyBox.IsChecked = job?.Verify ?? false;
            MoveBox.IsChecked = job?.DeleteSourceAfterTransfer ?? false;

            // The cast relies on ScheduleKind's numeric values following the order of
            // ScheduleBox's entries.
            ScheduleBox.SelectedIndex = (int)(job?.Schedule.Kind ?? ScheduleKind.Manual);
            IntervalBox.Text = (job?.Schedule.Interval ?? 15).ToString();
            TimeBox.Text = job?.Schedule.Time ?? "02:00";
            for (var i = 0; i < _dayBoxes.Length; i++)
                _dayBoxes[i].IsChecked = job?.Schedule.Days.Contains((DayOfWeek)((i + 1) % 7)) ?? false;

            WatchBox.IsChecked = job?.Watch ?? false;
        }
        finally { _loading = false; }
        // Runs after _loading is cleared, since Option_Changed skipped every change made during
        // loading.
        UpdateFields();
    }

    /// <summary>Writes what the editor shows back into the job being shown.</summary>
    private void StoreJob()
    {
        if (_shown is not { } job) return;
        job.Name = NameBox.Text.Trim();
        // No chosen site is stored as Guid.Empty.
        job.SiteId = (SiteBox.SelectedItem as SiteProfile)?.Id ?? Guid.Empty;
        job.Direction = DirectionBox.SelectedIndex == 1 ? TransferDirection.Download : TransferDirection.Upload;
        job.Mode = ModeBox.SelectedIndex == 1 ? JobMode.AllFiles : JobMode.NewAndChanged;
        job.LocalPath = LocalBox.Text.Trim();
        job.RemotePath = RemoteBox.Text.Trim();
        job.Mask = MaskBox.Text.Trim();

        // With nothing selected, index -1 becomes 0, which is Overwrite.
        job.IfExists = ExistsChoices[Math.Max(0, ExistsBox.SelectedIndex)];
        job.Parallel = ParallelBox.SelectedItem as int? ?? 2;
        job.IncludeSubfolders = SubfoldersBox.IsChecked ?? false;
        job.Verify = VerifyBox.IsChecked ?? false;
        job.DeleteSourceAfterTransfer = MoveBox.IsChecked ?? false;

        job.Schedule.Kind = (ScheduleKind)Math.Max(0, ScheduleBox.SelectedIndex);
        // Text that doesn't parse keeps the previous interval; no range is checked here.
        if (int.TryParse(IntervalBox.Text.Trim(), out var interval)) job.Schedule.Interval = interval;
        job.Schedule.Time = TimeBox.Text.Trim();
        // The days are rebuilt from the boxes; with Mon and Sun ticked this gives [Monday,
        // Sunday].
        job.Schedule.Days = _dayBoxes.Select((box, i) => (box, day: (DayOfWeek)((i + 1) % 7)))
                                     .Where(d => d.box.IsChecked == true).Select(d => d.day).ToList();
        // Watching is kept only for uploads, whatever the box shows.
        job.Watch = (WatchBox.IsChecked ?? false) && job.Direction == TransferDirection.Upload;
    }

    /// <summary>Enables and labels the fields that matter for the chosen options.</summary>
    private void UpdateFields()
    {
        var upload = DirectionBox.SelectedIndex != 1;
        var kind = (ScheduleKind)Math.Max(0, ScheduleBox.SelectedIndex);

        // The exists choice applies only to "All files" (index 1).
        ExistsLabel.IsEnabled = ExistsBox.IsEnabled = ModeBox.SelectedIndex == 1;
        var hasInterval = kind is ScheduleKind.EveryMinutes or ScheduleKind.Hourly;
        IntervalLabel.Visibility = IntervalBox.Visibility = IntervalUnit.Visibility =
            hasInterval ? Visibility.Visible : Visibility.Collapsed;
        IntervalUnit.Text = kind == ScheduleKind.Hourly ? "hours" : "minutes";
        var dailyAt = kind is ScheduleKind.Daily or ScheduleKind.Weekly;
        TimeLabel.Visibility = TimeBox.Visibility = dailyAt ? Visibility.Visible : Visibility.Collapsed;
        DaysPanel.Visibility = kind == ScheduleKind.Weekly ? Visibility.Visible : Visibility.Collapsed;

        WatchBox.IsEnabled = upload;
        // Clearing it here matches StoreJob, which drops Watch for downloads.
        if (!upload) WatchBox.IsChecked = false;
        // Shows only the short form; CopyCommand_Click builds the full command with the
        // executable's path.
        CommandBox.Text = _shown is null ? "" : $"SelreTra.exe run \"{NameBox.Text.Trim()}\"";
    }

    // -- the list ----------------------------------------------------------------------------

    private void JobList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Writes the form into the previously shown job before the newly selected one is shown.
        StoreJob();
        ShowJob();
    }

    /// <summary>
    /// Ignored until the window has loaded and while ShowJob fills the form; ShowJob calls
    /// UpdateFields itself.
    /// </summary>
    private void Option_Changed(object sender, SelectionChangedEventArgs e) { if (!_loading && IsLoaded) UpdateFields(); }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || _shown is null) return;
        // Written into the job straight away, untrimmed; StoreJob trims it later.
        _shown.Name = NameBox.Text;
        CommandBox.Text = $"SelreTra.exe run \"{NameBox.Text.Trim()}\"";
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (_sites.Count == 0)
        {
            Dialogs.Error("Save a site in the Site Manager first: a job transfers to or from a saved site.");
            return;
        }
        // Uses the selected session's site when it is one of the saved sites, otherwise the first
        // site; the remote path is filled in only from a connected session.
        var job = new TransferJob
        {
            Name = UniqueName("New job"),
            SiteId = (_vm.SelectedSession?.Site is { } open
                ? _sites.FirstOrDefault(s => s.Id == open.Id) : null)?.Id ?? _sites[0].Id,
            LocalPath = _vm.SelectedSession?.Local.CurrentPath ?? "",
            RemotePath = _vm.SelectedSession is { IsConnected: true } s ? s.Remote.CurrentPath : "",
            Parallel = _vm.Queue.MaxParallel,
        };
        Add(job);
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } job) return;
        StoreJob();
        // StoreJob runs first so the copy includes edits still only in the form.
        var copy = job.Clone();
        copy.Id = Guid.NewGuid();
        copy.Name = UniqueName(job.Name + " (copy)");
        copy.Schedule.Kind = ScheduleKind.Manual;     // a copy doesn't inherit the schedule or the watch
        copy.Watch = false;
        Add(copy);
    }

    private string UniqueName(string wanted)
    {
        var name = wanted;
        // If "New job" and "New job 2" exist, this gives "New job 3"; the comparison ignores case,
        // like Save's duplicate check.
        for (var n = 2; _jobs.Any(j => j.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++)
            name = $"{wanted} {n}";
        return name;
    }

    private void Add(TransferJob job)
    {
        StoreJob();
        _jobs.Add(job);
        JobList.SelectedItem = job;
        JobList.ScrollIntoView(job);
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } job) return;
        if (!Dialogs.Confirm($"Delete the job \"{job.Name}\"? Its schedule is removed too.", "Jobs")) return;
        var at = JobList.SelectedIndex;
        _shown = null;                              // its editor values must not be written back
        _jobs.Remove(job);
        // Selects the job now at the same position, or the last one; deleting index 4 of 5 jobs
        // selects index 3.
        if (_jobs.Count > 0) JobList.SelectedIndex = Math.Min(at, _jobs.Count - 1);
        ShowJob();
    }

    private void BrowseLocal_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose the local folder" };
        // Only an existing folder is used as the starting point.
        if (Directory.Exists(LocalBox.Text.Trim())) dialog.InitialDirectory = LocalBox.Text.Trim();
        if (dialog.ShowDialog(this) == true) LocalBox.Text = dialog.FolderName;
    }

    private void CopyCommand_Click(object sender, RoutedEventArgs e)
    {
        if (_shown is null) return;
        var exe = Environment.ProcessPath ?? "SelreTra.exe";
        // "start /wait" waits for the program to exit, and its empty "" is the window title, so
        // the quoted path isn't taken as one. Failing to open the clipboard throws
        // ExternalException, which is ignored.
        try { Clipboard.SetText($"start /wait \"\" \"{exe}\" run \"{NameBox.Text.Trim()}\""); }
        catch (ExternalException) { }
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        // Created first so that opening a folder not made yet doesn't fail.
        Directory.CreateDirectory(JobLog.Folder);
        Dialogs.OpenUrl(JobLog.Folder);
    }

    /// <summary>
    /// Stores the editor, refuses a job that can't run (with the job selected), then writes jobs.json and the schedules.
    /// </summary>
    private bool Save()
    {
        StoreJob();
        foreach (var job in _jobs)
        {
            // The checks run in this order, and only the first failing one is reported.
            var problem =
                job.Name.Length == 0 ? "Give the job a name." :
                _jobs.Any(j => j != job && j.Name.Equals(job.Name, StringComparison.OrdinalIgnoreCase)) ? $"There is another job called \"{job.Name}\"." :
                _sites.All(s => s.Id != job.SiteId) ? $"Choose the site for \"{job.Name}\"." :
                job.LocalPath.Length == 0 ? $"Choose the local folder for \"{job.Name}\"." : null;
            // The time is checked only for daily and weekly schedules; NormaliseTime's result is
            // not kept, and its FormatException message becomes the error.
            if (problem is null && job.Schedule.Kind is ScheduleKind.Daily or ScheduleKind.Weekly)
            {
                try { JobScheduler.NormaliseTime(job.Schedule.Time); }
                catch (FormatException ex) { problem = ex.Message; }
            }
            if (problem is null) continue;
            // Selects the failing job so its values are in the form when the error appears.
            JobList.SelectedItem = job;
            Dialogs.Error(problem);
            return false;
        }

        // The store gets clones, so later edits in the window don't change what was saved.
        _store.Jobs = _jobs.Select(j => j.Clone()).ToList();
        _store.Save();
        // Scheduling problems are shown, but the save still counts as done.
        var problems = JobScheduler.Apply(_store.Jobs);
        if (problems.Count > 0) Dialogs.Error("The jobs were saved, but:\n\n" + string.Join("\n", problems));
        return true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (Save()) DialogResult = true;
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } job || !Save()) return;
        // First can't fail here, because Save has checked that every job's site exists.
        var site = _sites.First(s => s.Id == job.SiteId);
        // Clones keep the run from sharing objects with the editor.
        new JobRunWindow(_vm, job.Clone(), site.Clone()) { Owner = this }.ShowDialog();
    }
}
