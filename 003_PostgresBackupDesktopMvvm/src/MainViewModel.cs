/*
 * Runs the main window: it copies the stored servers, jobs and backup history into observable
 * collections, builds the commands that edit them, and runs connection tests, backups, restores,
 * clones and service actions. Every edit changes both the model list in the shared context and the
 * matching observable collection, then calls Save. Long operations are wrapped in
 * BeginWork/EndWork, which set IsBusy, a cancellation token and an elapsed clock; the command
 * guards and CancelWorkAsync both rely on these. Two UI timers do the rest. One polls every four
 * seconds to merge history, job run times, service log lines, license state and notices from the
 * settings on disk; the other runs update checks.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using PostgresBackup.Core;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;
using PostgresBackup.Desktop;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// The constructor wires every command, event subscription and timer before it returns; field and
/// property initializers such as LogCategories and the option lists are already set when its body
/// starts.
/// </summary>
public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Shared application context: the model, logger, scheduler, database service, license and
    /// settings are all reached through it.
    /// </summary>
    private readonly AppContext _ctx;

    public MainViewModel(AppContext ctx)
    {
        _ctx = ctx;
        // These are copies of the model lists, so every later add or remove here is made to both
        // the model list and the collection, or the saved settings and the screen drift apart.
        Connections = new ObservableCollection<DatabaseConnection>(ctx.Model.Connections);
        Jobs = new ObservableCollection<BackupJob>(ctx.Model.Jobs);
        BackupHistory = new ObservableCollection<BackupRecord>(ctx.Model.BackupHistory);
        // Reversed so the loaded entries follow the newest-first layout that the live handler
        // below keeps by inserting at index 0; at most 500 are loaded.
        LogEntries = new ObservableCollection<LogEntry>(ctx.Logger.ReadRecentFromFiles(MaxLogEntries).Reverse());

        // The logger event is handed to UiThread.Post so the collection is changed through the UI
        // dispatcher. The newest entry goes to the top, the oldest fall off the bottom once there
        // are more than 500, and an unseen category is added to the filter list.
        ctx.Logger.EntryWritten += entry => UiServices.UiThread.Post(() =>
        {
            LogEntries.Insert(0, entry);
            while (LogEntries.Count > MaxLogEntries) LogEntries.RemoveAt(LogEntries.Count - 1);
            if (!LogCategories.Contains(entry.Category)) LogCategories.Add(entry.Category);
        });
        // Seeds the category filter, after the fixed 'All categories' item, with each distinct
        // loaded category in alphabetical order; categories seen later are appended as they
        // appear, unsorted.
        foreach (string category in LogEntries.Select(e => e.Category).Distinct().OrderBy(c => c)) LogCategories.Add(category);

        // The predicate reads the four filter properties whenever it runs, so a filter change only
        // shows once RefreshLogView calls Refresh.
        _logView = UiServices.Views.CreateFilteredView(LogEntries, o => o is LogEntry e && MatchesLogFilter(e));
        // The count text and the no-matches flag depend on the collection, so they are raised
        // again on every insert or removal, trimming included.
        LogEntries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(LogCountText));
            OnPropertyChanged(nameof(HasNoLogMatches));
        };
        // Writes the backing fields directly rather than through the setters, so the view is
        // refreshed once at the end instead of once per filter.
        ClearLogFiltersCommand = new AsyncRelayCommand(async () =>
        {
            _logSearch = string.Empty;
            _logLevelFilter = LogLevelOptions[0];
            _logCategoryFilter = AllCategories;
            _logPeriodFilter = LogPeriodOptions[0];
            OnPropertyChanged(nameof(LogSearch));
            OnPropertyChanged(nameof(LogLevelFilter));
            OnPropertyChanged(nameof(LogCategoryFilter));
            OnPropertyChanged(nameof(LogPeriodFilter));
            RefreshLogView();
        });
        OpenLogFolderCommand = new AsyncRelayCommand(async () =>
        {
            // Creating the folder first lets the shell open it before any log file exists;
            // CreateDirectory does nothing when the folder is already there.
            Directory.CreateDirectory(ctx.Logger.LogDirectory);
            // With UseShellExecute the directory path goes to the operating system shell, which
            // opens it in the file manager.
            Process.Start(new ProcessStartInfo
            {
                FileName = ctx.Logger.LogDirectory,
                UseShellExecute = true
            });
        });

        // The connection AddServer returns is not needed here, because AddServer has already added
        // and saved it.
        AddConnectionCommand = new AsyncRelayCommand(async () => AddServer());
        EditConnectionCommand = new AsyncRelayCommand(async o =>
        {
            if (o is DatabaseConnection c) EditServer(c);
        });
        DeleteConnectionCommand = new AsyncRelayCommand(async o =>
        {
            if (o is not DatabaseConnection conn) return;
            // Jobs that point at this server by ConnectionId are only listed in the warning; they
            // are not changed or removed and keep the deleted server's Id. For example, two such
            // jobs give a warning that starts "2 backup job(s) use this server".
            var referencing = Jobs.Where(j => j.ConnectionId == conn.Id).Select(j => j.Name).ToList();
            string warning = referencing.Count == 0 ? ""
                : $"\n\n{referencing.Count} backup job(s) use this server and will stop working until edited:\n• {string.Join("\n• ", referencing)}";
            if (!Confirm($"Delete server '{conn.Name}'? This does not delete any data on the server.{warning}",
                    "Delete Server")) return;
            // The model entry is removed first and then the displayed one, and Save writes the
            // result.
            ctx.Model.Connections.Remove(conn);
            Connections.Remove(conn);
            ctx.Save();
        });
        TestConnectionCommand = new AsyncRelayCommand(async o =>
        {
            if (o is not DatabaseConnection conn) return;
            // BeginWork provides the token that the Cancel button cancels; the command's guard
            // keeps a test from starting while another operation is busy.
            BeginWork($"Testing '{conn.Name}'", "Connecting…");
            try
            {
                OperationResult result = await _ctx.Service.TestConnectionAsync(conn, WorkToken);
                var databases = new List<string>();
                // Listing databases is only attempted after a successful test and is best-effort:
                // a failure leaves the list empty, and the success message then leaves out the
                // database section.
                if (result.Succeeded)
                {
                    BusyDetail = "Listing databases…";
                    try { databases = await _ctx.Service.ListDatabasesAsync(conn, WorkToken); }
                    catch
                    {
                        // Hosted databases often expose no list; the connection itself still works.
                    }
                }
                // IsValidated is set again on every test, but LastSuccessfulTest only moves on
                // success, so after a failure it still holds the last good time.
                if (result.Succeeded)
                {
                    conn.IsValidated = true;
                    conn.LastSuccessfulTest = DateTime.Now;
                }
                else
                {
                    conn.IsValidated = false;
                }
                ctx.Save();
                // Busy state is cleared before the modal dialog so the banner and disabled buttons
                // are not left up while the user reads it. The finally calls EndWork again, and
                // every step of EndWork is harmless when repeated.
                EndWork();
                string title = result.Succeeded ? "Connection test successful" : "Connection test failed";
                // For example, a 42 ms success with two databases reads "'Prod' is reachable (42
                // ms)." followed by a bulleted list of the two names; a failure shows the result
                // message instead.
                string text = result.Succeeded
                    ? $"'{conn.Name}' is reachable ({result.ElapsedMilliseconds} ms)."
                      + (databases.Count > 0 ? $"\n\n{databases.Count} database(s) available:\n• {string.Join("\n• ", databases)}" : "")
                    : $"'{conn.Name}' could not be reached:\n\n{result.Message}";
                UiServices.Dialogs.Show(text, title, result.Succeeded ? DialogIcon.Information : DialogIcon.Warning, DialogOwner.MainWindow);
                Status = result.Succeeded
                    ? $"{conn.Name}: OK ({result.ElapsedMilliseconds} ms)"
                    : $"{conn.Name}: {result.Message}";
            }
            finally { EndWork(); }
        }, _ => !IsBusy);
        CloneCommand = new AsyncRelayCommand(async () =>
        {
            // Cloning starts from the first server in the list; with no servers only a status hint
            // is shown and no window opens.
            DatabaseConnection? server = Connections.FirstOrDefault();
            if (server is null) { Status = "Add a server before cloning."; return; }
            UiServices.Windows.ShowClone(new CloneViewModel(_ctx, server));
        }, () => !IsBusy);
        // The `as` cast passes null to RestoreViewModel when the parameter is not a BackupRecord.
        RestoreBackupCommand = new AsyncRelayCommand(async o =>
            UiServices.Windows.ShowRestore(new RestoreViewModel(_ctx, o as BackupRecord)), _ => !IsBusy);

        RunBackupNowCommand = new AsyncRelayCommand(async o =>
        {
            if (o is not BackupJob job) return;
            BeginWork($"Backing up '{job.Name}'", "Starting…");
            try
            {
                // Because UpdateHistoryAndLog checks for duplicates, it does no harm if the same
                // record also arrives through the JobCompleted subscription.
                BackupRecord record = await _ctx.Scheduler.RunNowAsync(job, WorkProgress, WorkToken);
                UpdateHistoryAndLog(record);
                Status = record.Succeeded ? $"Backup '{record.JobName}' saved: {record.FilePath}" : $"Backup failed: {record.Message}";
            }
            finally { EndWork(); }
        }, _ => !IsBusy);
        RunAllBackupsCommand = new AsyncRelayCommand(async () =>
        {
            // A snapshot, so jobs added or removed while the run is in progress do not change the
            // loop.
            var jobs = Jobs.ToList();
            if (!Confirm($"Run all {jobs.Count} backup job(s) now?", "Run All Backups")) return;
            var failed = new List<string>();
            var i = 0;
            BeginWork($"Running {jobs.Count} backups", "Starting…");
            try
            {
                // The loop checks for cancellation before each job, so after it ends i counts the
                // jobs that were started. A job cancelled mid-run still counts as started, and as
                // failed if its record says so.
                for (; i < jobs.Count && !WorkToken.IsCancellationRequested; i++)
                {
                    BusyTitle = $"Backing up {i + 1} of {jobs.Count}: '{jobs[i].Name}'";
                    BackupRecord record = await _ctx.Scheduler.RunNowAsync(jobs[i], WorkProgress, WorkToken);
                    UpdateHistoryAndLog(record);
                    if (!record.Succeeded) failed.Add(jobs[i].Name);
                }
                // Example with 5 jobs, cancelled after the third with one failure: i = 3, so the
                // status reads "2 of 5 backups succeeded, 2 not started". If the last job is the
                // one cancelled, i equals the count and the failure branches apply instead.
                Status = i < jobs.Count
                    ? $"Run All cancelled: {i - failed.Count} of {jobs.Count} backups succeeded, {jobs.Count - i} not started."
                    : failed.Count == 0
                    ? $"All {jobs.Count} backups completed successfully."
                    : $"{jobs.Count - failed.Count} of {jobs.Count} backups succeeded. Failed: {string.Join(", ", failed)}";
            }
            finally { EndWork(); }
            // The warning comes after the finally, so the busy banner is already gone. It also
            // appears after a cancelled run that had failures.
            if (failed.Count > 0)
                UiServices.Dialogs.Warn($"{failed.Count} of {jobs.Count} backups failed:\n\n• {string.Join("\n• ", failed)}\n\nSee Backup History or the Activity Log for details.",
                    "Run All Backups");
        }, () => Jobs.Count > 0 && !IsBusy);

        // A new job starts on the first server, which is null when no servers exist.
        AddBackupJobCommand = new AsyncRelayCommand(async () => AddJob(Connections.FirstOrDefault(), false));
        DeleteBackupJobCommand = new AsyncRelayCommand(async o =>
        {
            if (o is not BackupJob job) return;
            if (!Confirm($"Delete backup job '{job.Name}'?", "Delete Job")) return;
            // Removed from the model and the displayed list, then saved; backup files and history
            // entries of the job are left as they are.
            ctx.Model.Jobs.Remove(job);
            Jobs.Remove(job);
            ctx.Save();
        });
        EditBackupJobCommand = new AsyncRelayCommand(async o =>
        {
            if (o is not BackupJob job) return;
            // Edits go into a separate edit model and are copied onto the job only when the dialog
            // returns true, so cancelling leaves the job untouched.
            var m = new BackupJobEditModel(_ctx) { RequestUnlock = OpenUnlock };
            m.LoadFrom(job);
            if (!UiServices.Windows.ShowBackupJobEdit(m)) return;
            m.ApplyTo(job);
            ctx.Save();
            // Refresh in list
            int idx = Jobs.IndexOf(job);
            // Removing and reinserting the same instance at its own index raises a change
            // notification, so the row redraws with the edited values.
            if (idx >= 0)
            {
                Jobs.RemoveAt(idx);
                Jobs.Insert(idx, job);
            }
        });
        RelocateBackupCommand = new RelayCommand(o =>
        {
            // The same test as the command's CanExecute, repeated because Execute can be called
            // directly.
            if (o is not BackupRecord record || !record.Succeeded || string.IsNullOrWhiteSpace(record.FilePath)) return;
            string oldPath = record.FilePath;
            BackupRelocator.Result? result = UiServices.Windows.ShowRelocateBackup(new RelocateBackupViewModel(record));
            // Nothing changes unless the dialog returned a new path and the outcome is not Failed;
            // Moved and every other outcome both update the history.
            if (result?.NewPath is not { } newPath || result.Outcome == BackupRelocator.Outcome.Failed) return;

            // The context is told about the move first. The loop then patches each displayed row
            // whose path is the old or the new path (compared case-insensitively), or which is
            // this record itself.
            ctx.RelocateHistory(oldPath, newPath);
            for (int i = 0; i < BackupHistory.Count; i++)
            {
                BackupRecord r = BackupHistory[i];
                if (!string.Equals(r.FilePath, oldPath, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(r.FilePath, newPath, StringComparison.OrdinalIgnoreCase)
                    && !ReferenceEquals(r, record)) continue;
                r.FilePath = newPath;
                // RemoveAt followed by Insert at the same index redraws the row in place and keeps
                // i valid, because the count stays the same.
                BackupHistory.RemoveAt(i);
                BackupHistory.Insert(i, r);
            }
            // Moved means the move was done here; any other outcome logs that the file was found
            // at its new place outside the app.
            ctx.Logger.Info("History", result.Outcome == BackupRelocator.Outcome.Moved
                ? $"Moved backup '{oldPath}' to '{newPath}'."
                : $"Backup '{Path.GetFileName(oldPath)}' is now at '{newPath}' (moved outside PostgresBackup).");
            Status = result.Message;
        }, o => o is BackupRecord r && r.Succeeded && !IsBusy);
        DeleteBackupCommand = new AsyncRelayCommand(async o =>
        {
            if (o is not BackupRecord record) return;
            // hasFile decides the whole flow. With the file present it is moved to the trash and
            // every history row for that path goes; without it only the matching entry is removed.
            bool hasFile = !string.IsNullOrWhiteSpace(record.FilePath) && File.Exists(record.FilePath);
            // A roles file is only considered when the main backup file exists.
            bool hasGlobals = hasFile && record.GlobalsFilePath is { } g && File.Exists(g);

            string question = !hasFile
                ? $"Remove this {(record.Succeeded ? "backup" : "failed backup")} entry from {record.StartedAt:yyyy-MM-dd HH:mm} from the history?" +
                  (record.Succeeded ? "\n\nIts file no longer exists on disk." : "")
                : $"Delete the backup '{Path.GetFileName(record.FilePath)}' from {record.StartedAt:yyyy-MM-dd HH:mm}?\n\n" +
                  (hasGlobals ? $"The backup file and its roles file will be moved to {PlatformText.Current.Trash} and removed from the history."
                              : $"The backup file will be moved to {PlatformText.Current.Trash} and removed from the history.");
            if (!Confirm(question, "Delete Backup")) return;

            // If the main file cannot be trashed the method returns before touching the history,
            // so the entry stays while its file is still on disk.
            if (hasFile)
            {
                try { UiServices.Platform.MoveToTrash(record.FilePath!); }
                catch (Exception ex)
                {
                    UiServices.Dialogs.Error("The backup file could not be deleted, so the history entry was kept.\n\n" + ex.Message, "Delete Backup");
                    return;
                }
                if (hasGlobals)
                {
                    // A roles file that cannot be trashed only logs a warning, because the main
                    // file is already gone and the history entry has to go with it.
                    try { UiServices.Platform.MoveToTrash(record.GlobalsFilePath!); }
                    catch (Exception ex) { _ctx.Logger.Warn("History", $"Could not delete roles file '{record.GlobalsFilePath}': {ex.Message}"); }
                }
            }
            // With a file, every row with that path (case-insensitive) goes, since several records
            // can share one file. Without one, only rows with the same Id and exactly the same
            // FilePath go.
            var stale = BackupHistory.Where(r => hasFile ? string.Equals(r.FilePath, record.FilePath, StringComparison.OrdinalIgnoreCase)
                                                         : r.Id == record.Id && r.FilePath == record.FilePath).ToList();
            foreach (BackupRecord r in stale) BackupHistory.Remove(r);
            // The model is pruned with SameRecord against the same stale list, so it loses the
            // same records that were taken off the screen.
            _ctx.RemoveHistory(m => stale.Any(r => SameRecord(r, m)));

            _ctx.Logger.Info("History", hasFile ? $"Deleted backup '{record.FilePath}' (moved to {PlatformText.Current.Trash})." : $"Removed history entry for '{record.JobName}' ({record.StartedAt:yyyy-MM-dd HH:mm}).");
            Status = hasFile ? $"Backup moved to {PlatformText.Current.Trash}: {Path.GetFileName(record.FilePath)}" : "History entry removed.";
        });

        ToggleScheduleCommand = new AsyncRelayCommand(async () =>
        {
            // Only switching on is gated. With an expired license the unlock window opens, and the
            // toggle goes ahead only if the status is no longer Expired after it closes. Switching
            // off never checks the license.
            if (!_ctx.Model.SchedulerEnabled && _ctx.License.GetStatus() == LicenseStatus.Expired)
            {
                OpenUnlock($"Scheduled backups need a license once the {LicenseService.TrialDays}-day scheduling trial is over. "
                           + "Manual backups, restores and clones are free forever and keep working without one.");
                if (_ctx.License.GetStatus() == LicenseStatus.Expired) return;
            }
            // ApplySchedulerOwner then starts or stops the in-app scheduler, depending on whether
            // the background service is running.
            _ctx.Model.SchedulerEnabled = !_ctx.Model.SchedulerEnabled;
            _ctx.Save();
            ApplySchedulerOwner();
            // When switching on, the message depends on whether the background service or this app
            // will run the schedule.
            Status = _ctx.Model.SchedulerEnabled
                ? (ServiceState == BackgroundServiceState.Running ? "Scheduler on — backups run in the background service." : "Scheduler running.")
                : "Scheduler stopped.";
        });

        // Offered only when the service is not installed and its executable is available.
        InstallServiceCommand = new AsyncRelayCommand(async () =>
        {
            if (!Confirm(PlatformText.Current.InstallServicePrompt, "Background Service")) return;
            await RunServiceActionAsync("Installing the background service…", () => UiServices.Platform.InstallServiceAsync());
        }, () => ServiceState == BackgroundServiceState.NotInstalled && UiServices.Platform.ServiceExeAvailable);
        StartServiceCommand = new AsyncRelayCommand(async () =>
            await RunServiceActionAsync("Starting the background service…", UiServices.Platform.StartServiceAsync),
            () => ServiceState == BackgroundServiceState.Stopped);
        // Offered only while the service is running; the confirmation notes that a backup in
        // progress in the service will be cancelled.
        StopServiceCommand = new AsyncRelayCommand(async () =>
        {
            if (!Confirm("Stop the background service?\n\nScheduled backups will then only run while this app is open. A backup the service is taking right now will be cancelled.", "Background Service")) return;
            await RunServiceActionAsync("Stopping the background service…", UiServices.Platform.StopServiceAsync);
        }, () => ServiceState == BackgroundServiceState.Running);
        // Available when the service is Stopped or Running, but not during Starting or Stopping.
        UninstallServiceCommand = new AsyncRelayCommand(async () =>
        {
            if (!Confirm("Remove the background service?\n\nScheduled backups will then only run while this app is open. Your settings and backups are kept.", "Background Service")) return;
            await RunServiceActionAsync("Removing the background service…", UiServices.Platform.UninstallServiceAsync);
        }, () => ServiceState is BackgroundServiceState.Stopped or BackgroundServiceState.Running);

        OpenUnlockCommand = new RelayCommand(() => OpenUnlock(null));
        BuyLicenseCommand = new RelayCommand(OpenBuyPage);

        // The starting stats come from the in-memory model; each SyncWithBackground tick replaces
        // them with the copy read from disk.
        _stats = ctx.Model.Stats;
        RefreshLicense();

        // The action is taken before DismissNotice clears it, so the notice closes first and the
        // action still runs.
        NoticeActionCommand = new RelayCommand(() =>
        {
            Action? action = _noticeAction;
            DismissNotice();
            action?.Invoke();
        });
        DismissNoticeCommand = new RelayCommand(DismissNotice);

        // Gated on !IsBusy because the wizard starts its own connection test and backup.
        SetUpFirstBackupCommand = new AsyncRelayCommand(SetUpFirstBackupAsync, () => !IsBusy);
        DismissGettingStartedCommand = new RelayCommand(() =>
        {
            // Saved, so the banner stays hidden after a restart.
            _ctx.Model.GettingStartedDismissed = true;
            _ctx.Save();
            OnGettingStartedChanged();
        });
        // Any change to these three lists can switch the getting-started banner and its button
        // text.
        Connections.CollectionChanged += (_, _) => OnGettingStartedChanged();
        Jobs.CollectionChanged += (_, _) => OnGettingStartedChanged();
        BackupHistory.CollectionChanged += (_, _) => OnGettingStartedChanged();

        // Release notes and updates: the first background check runs ten seconds after start,
        // then the timer ticks every 15 minutes and checks whenever one is due.
        Updates = new UpdateService(AppVersion, null, _ctx.License.Install);
        OpenUpdatesCommand = new RelayCommand(OpenUpdateWindow);
        // The handler sets the interval before awaiting, so a slow check does not hold up the
        // switch away from the ten-second first tick. Whether a tick does any work is decided in
        // CheckForUpdatesInBackgroundAsync.
        _updateTimer = UiServices.UiThread.CreateTimer(TimeSpan.FromSeconds(10), async () =>
        {
            _updateTimer.Interval = TimeSpan.FromMinutes(15);
            await CheckForUpdatesInBackgroundAsync();
        });
        _updateTimer.Start();

        // The service state is read before ApplySchedulerOwner, so the in-app scheduler only
        // starts when the setting is on and the service is not running.
        ServiceState = UiServices.Platform.GetServiceState();
        ApplySchedulerOwner();
        // Four-second poll; see SyncWithBackground for what each tick does.
        _syncTimer = UiServices.UiThread.CreateTimer(TimeSpan.FromSeconds(4), SyncWithBackground);
        _syncTimer.Start();

        // UpdateHistoryAndLog moves the work onto the UI thread itself, so the scheduler event may
        // be raised from any thread.
        _ctx.Scheduler.JobCompleted += record => UpdateHistoryAndLog(record);
        // Removes every displayed and model record whose file path matches a pruned record,
        // case-insensitively. Matching by path rather than SameRecord also drops other entries
        // that pointed to the deleted file.
        _ctx.Scheduler.BackupsPruned += pruned => UiServices.UiThread.Invoke(() =>
        {
            foreach (BackupRecord gone in pruned)
            {
                foreach (BackupRecord r in BackupHistory.Where(r => string.Equals(r.FilePath, gone.FilePath, StringComparison.OrdinalIgnoreCase)).ToList())
                    BackupHistory.Remove(r);
                _ctx.Model.BackupHistory.RemoveAll(r => string.Equals(r.FilePath, gone.FilePath, StringComparison.OrdinalIgnoreCase));
            }
        });
    }

    public ObservableCollection<DatabaseConnection> Connections { get; }
    public ObservableCollection<BackupJob> Jobs { get; }
    public ObservableCollection<BackupRecord> BackupHistory { get; }
    public ObservableCollection<LogEntry> LogEntries { get; }

    /// <summary>
    /// Index 0 of each list is the no-filter value that ClearLogFilters, the setters' null fallback
    /// and IsLogFiltered rely on. MatchesLogFilter compares the other strings literally, so
    /// renaming one means changing the switch as well.
    /// </summary>
    public IReadOnlyList<string> LogLevelOptions { get; } = ["All levels", "Errors only", "Warnings and errors", "Info only"];
    public IReadOnlyList<string> LogPeriodOptions { get; } = ["Any time", "Last hour", "Today", "Last 7 days"];
    /// <summary>
    /// Starts with the 'All categories' item; the constructor and the log handlers add the real
    /// categories after it.
    /// </summary>
    public ObservableCollection<string> LogCategories { get; } = [AllCategories];
    public AsyncRelayCommand OpenLogFolderCommand { get; }

    public object LogView => _logView.View;

    /// <summary>
    /// The cap applies both to live entries and to entries imported from the service log.
    /// </summary>
    private const int MaxLogEntries = 500;
    private const string AllCategories = "All categories";

    private readonly IFilteredView _logView;

    /// <summary>
    /// The starting values equal index 0 of the matching option lists, so the log starts
    /// unfiltered.
    /// </summary>
    private string _logSearch = string.Empty;
    private string _logLevelFilter = "All levels";
    private string _logCategoryFilter = AllCategories;
    private string _logPeriodFilter = "Any time";

    /// <summary>
    /// A null from the binding falls back to the no-filter value, and the view only refreshes when
    /// SetProperty reports a change.
    /// </summary>
    public string LogSearch { get => _logSearch; set { if (SetProperty(ref _logSearch, value ?? string.Empty)) RefreshLogView(); } }
    public string LogLevelFilter { get => _logLevelFilter; set { if (SetProperty(ref _logLevelFilter, value ?? LogLevelOptions[0])) RefreshLogView(); } }
    public string LogCategoryFilter { get => _logCategoryFilter; set { if (SetProperty(ref _logCategoryFilter, value ?? AllCategories)) RefreshLogView(); } }
    public string LogPeriodFilter { get => _logPeriodFilter; set { if (SetProperty(ref _logPeriodFilter, value ?? LogPeriodOptions[0])) RefreshLogView(); } }

    /// <summary>
    /// True when any of the four filters differs from its no-filter value; the search text counts
    /// even if it is only whitespace.
    /// </summary>
    public bool IsLogFiltered => LogSearch.Length > 0 || LogLevelFilter != LogLevelOptions[0]
                                                      || LogCategoryFilter != AllCategories || LogPeriodFilter != LogPeriodOptions[0];

    /// <summary>
    /// Counting enumerates the filtered view each time the text is read; for example, 12 matches
    /// out of 500 reads "Showing 12 of 500 entries".
    /// </summary>
    public string LogCountText => IsLogFiltered ? $"Showing {_logView.Cast<object>().Count()} of {LogEntries.Count} entries" : $"{LogEntries.Count} entries";
    /// <summary>
    /// True only when there are entries but none pass, so an empty log does not show the no-matches
    /// message.
    /// </summary>
    public bool HasNoLogMatches => LogEntries.Count > 0 && _logView.IsEmpty;

    public AsyncRelayCommand ClearLogFiltersCommand { get; }

    /// <summary>
    /// Runs the predicate again over all entries and then raises every property derived from the
    /// filtered result.
    /// </summary>
    private void RefreshLogView()
    {
        _logView.Refresh();
        OnPropertyChanged(nameof(IsLogFiltered));
        OnPropertyChanged(nameof(LogCountText));
        OnPropertyChanged(nameof(HasNoLogMatches));
    }

    /// <summary>
    /// Checks in order: level, category, time window, then text. Level strings are compared
    /// exactly, so an entry with any other level only passes under 'All levels'.
    /// </summary>
    private bool MatchesLogFilter(LogEntry e)
    {
        bool levelOk = LogLevelFilter switch
        {
            "Errors only" => e.Level == "Error",
            "Warnings and errors" => e.Level is "Error" or "Warning",
            "Info only" => e.Level == "Info",
            _ => true
        };
        if (!levelOk) return false;
        if (LogCategoryFilter != AllCategories && e.Category != LogCategoryFilter) return false;

        // 'Today' starts at local midnight, and 'Last 7 days' starts at midnight six days ago, so
        // today counts as one of the seven; on a Friday it starts at 00:00 on the Saturday before.
        DateTime since = LogPeriodFilter switch
        {
            "Last hour" => DateTime.Now.AddHours(-1),
            "Today" => DateTime.Today,
            "Last 7 days" => DateTime.Today.AddDays(-6),
            _ => DateTime.MinValue
        };
        if (e.Timestamp < since) return false;

        // The search is trimmed and matched case-insensitively against the message or the
        // category; whitespace alone matches everything.
        string search = LogSearch.Trim();
        return search.Length == 0 || e.Message.Contains(search, StringComparison.OrdinalIgnoreCase)
                                  || e.Category.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private string _status = string.Empty;

    public string Status { get => _status; set => SetProperty(ref _status, value); }

    /// <summary>
    /// Computed once per process from the entry assembly, falling back to this assembly when there
    /// is none.
    /// </summary>
    public static string AppVersion { get; } = VersionOf(Assembly.GetEntryAssembly() ?? typeof(MainViewModel).Assembly);

    private static string VersionOf(Assembly assembly)
    {
        // Prefers the informational version, then the three-part assembly version, then "0.0.0".
        string? info = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // Cuts off build metadata after '+', so "1.4.2+abc123" becomes "1.4.2"; a version without
        // '+' is kept whole.
        return info.Split('+')[0];
    }

    public string AppVersionText => "PostgresBackup v" + AppVersion;
    public string AppVersionTooltip => $"PostgresBackup version {AppVersion} — click for release notes and updates";

    // ---- updates ---------------------------------------------------------------

    /// <summary>The app's update client. Shared properties for the window come from its check results.</summary>
    public UpdateService Updates { get; }

    public RelayCommand OpenUpdatesCommand { get; }

    private bool _updateAvailable;
    /// <summary>True when a newer version exists and the user has not chosen to skip it - drives the red dot on the version link.</summary>
    public bool UpdateAvailable
    {
        get => _updateAvailable;
        private set
        {
            // VersionLinkName reads UpdateAvailable, so it is raised whenever that changes.
            if (SetProperty(ref _updateAvailable, value)) OnPropertyChanged(nameof(VersionLinkName));
        }
    }

    /// <summary>The version link's name, with the update status in words so a screen reader announces it too.</summary>
    public string VersionLinkName => UpdateAvailable
        ? $"PostgresBackup version {AppVersion}, update available: release notes and updates"
        : $"PostgresBackup version {AppVersion}: release notes and updates";

    /// <summary>
    /// Set by every successful check, even when no update is available or the version was skipped;
    /// it always shows the manifest's version.
    /// </summary>
    private string _updateBadgeText = string.Empty;
    public string UpdateBadgeText { get => _updateBadgeText; private set => SetProperty(ref _updateBadgeText, value); }

    /// <summary>Fired (on the UI thread) when a check finds an update nobody has been told about yet: the host shows a notice and flashes its taskbar button.</summary>
    public event Action<string>? UpdateFound;

    /// <summary>
    /// The last successful check result; it is handed to the update window so the window starts
    /// with what is already known.
    /// </summary>
    private UpdateCheckResult? _lastUpdateCheck;
    /// <summary>
    /// Version already announced through UpdateFound, so each version is announced at most once
    /// while the app runs.
    /// </summary>
    private string? _notifiedUpdateVersion;
    private readonly IUiTimer _updateTimer;
    /// <summary>
    /// Guards against overlap: a tick that arrives while an earlier check is still awaited returns
    /// at once.
    /// </summary>
    private bool _checkingForUpdates;

    /// <summary>When the last check that reached the server succeeded, in UTC.</summary>
    private DateTime? _lastUpdateSuccessUtc;
    /// <summary>When <em>any</em> check was attempted, in UTC. Unlike the success time it does advance on a failure, or a check that can't get through would be retried on every timer tick.</summary>
    private DateTime? _lastUpdateAttemptUtc;

    /// <summary>One automatic check, when one is due - if it fails the next tick tries again.</summary>
    private async Task CheckForUpdatesInBackgroundAsync()
    {
        // Skipped when update checks are turned off in settings or a check is already running.
        if (!_ctx.Model.CheckForUpdates || _checkingForUpdates) return;
        if (!UpdateService.IsCheckDue(DateTime.UtcNow, _lastUpdateSuccessUtc, _lastUpdateAttemptUtc)) return;
        _checkingForUpdates = true;
        try
        {
            // Stamped before awaiting, so a check that fails or throws still counts as an attempt
            // for IsCheckDue.
            _lastUpdateAttemptUtc = DateTime.UtcNow;
            UpdateCheckResult result = await Updates.CheckAsync();
            // A null manifest means failure. The branches only log which case happened;
            // ApplyUpdateResult sets the UI state.
            if (result.Manifest is null) _ctx.Logger.Warn("Update", "Update check failed; trying again within the hour. " + result.Error);
            else if (!result.UpdateAvailable) _ctx.Logger.Info("Update", $"Checked for updates: PostgresBackup {AppVersion} is up to date.");
            else if (string.Equals(result.Manifest.Version, _ctx.Model.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase))
                _ctx.Logger.Info("Update", $"Checked for updates: {result.Manifest.Version} is available, but you chose to skip it.");
            else _ctx.Logger.Info("Update", $"Checked for updates: PostgresBackup {result.Manifest.Version} is available (this is {AppVersion}).");
            ApplyUpdateResult(result, offer: true);
        }
        finally { _checkingForUpdates = false; }
    }

    private void ApplyUpdateResult(UpdateCheckResult result, bool offer)
    {
        if (result.Manifest is null) return;   // a failed check keeps the last known state
        _lastUpdateCheck = result;
        // The success time is also stamped for checks made from the update window, since
        // vm.Checked routes them here, which resets the background schedule.
        _lastUpdateSuccessUtc = DateTime.UtcNow;

        // Compared case-insensitively with the version the user chose to skip; a skipped version
        // clears the red dot but still updates the badge text.
        bool skipped = string.Equals(result.Manifest.Version, _ctx.Model.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase);
        UpdateAvailable = result.UpdateAvailable && !skipped;
        UpdateBadgeText = $"Update available · v{result.Manifest.Version}";

        // Tell the user about each version once; a newer version raises a new notice.
        if (offer && UpdateAvailable && _notifiedUpdateVersion != result.Manifest.Version)
        {
            // Recorded before the event is raised, so a handler that causes another check cannot
            // announce the same version twice.
            _notifiedUpdateVersion = result.Manifest.Version;
            UpdateFound?.Invoke(result.Manifest.Version);
        }
    }

    /// <summary>Opens the release notes and updates window. Restarting for an update is the host's answer to <see cref="UpdateViewModel.ExitForInstall"/>.</summary>
    public void OpenUpdateWindow()
    {
        var vm = new UpdateViewModel(_ctx, Updates, _lastUpdateCheck, () => IsBusy);
        // Manual checks update the state but pass offer: false, so they never raise UpdateFound.
        vm.Checked += r => ApplyUpdateResult(r, offer: false);
        // Re-applying the last result works out UpdateAvailable again against the skipped-version
        // setting.
        vm.Skipped += () => { if (_lastUpdateCheck is not null) ApplyUpdateResult(_lastUpdateCheck, offer: false); };

        // The callback checks again unless a result is known and the window is already in the
        // Available state.
        UiServices.Windows.ShowUpdate(vm, async () =>
        {
            if (_lastUpdateCheck is null || vm.State is not UpdateState.Available) await vm.CheckAsync();
        });
        // ExitForInstall is read once ShowUpdate has returned, and only then is the host asked to
        // exit.
        if (vm.ExitForInstall) ExitForUpdateRequested?.Invoke();
    }

    /// <summary>Asked of the host when the user has started an update and wants to restart PostgresBackup into the installer.</summary>
    public event Action? ExitForUpdateRequested;

    // ---- long operations: a blocking dialog would hide the window mid-work and lock the app up for several minutes ----

    private bool _isBusy;
    /// <summary>While true the inline <b>Working…</b> banner is shown and action buttons that would start a second operation are disabled.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        // Invalidating the requery makes every command guard that reads IsBusy run again, enabling
        // or disabling buttons at once.
        set { if (SetProperty(ref _isBusy, value)) UiServices.Requery.Invalidate(); }
    }

    private string _busyTitle = string.Empty;
    /// <summary>E.g. <c>Backing up 'Reports'</c> — what is being worked on.</summary>
    public string BusyTitle { get => _busyTitle; set => SetProperty(ref _busyTitle, value); }

    private string _busyDetail = string.Empty;
    /// <summary>The current step of the worker, pushed through <see cref="IProgress{T}"/>.</summary>
    public string BusyDetail { get => _busyDetail; set => SetProperty(ref _busyDetail, value); }

    private string _busyElapsed = string.Empty;
    /// <summary><c>m:ss</c>, updated once a second while busy.</summary>
    public string BusyElapsed { get => _busyElapsed; set => SetProperty(ref _busyElapsed, value); }

    /// <summary>
    /// Restarted by each BeginWork and stopped by EndWork; BusyElapsed reads it.
    /// </summary>
    private readonly Stopwatch _workClock = new();
    /// <summary>
    /// Created on the first BeginWork and reused for every later operation.
    /// </summary>
    private IUiTimer? _workTimer;

    /// <summary>Worker-thread progress marshaled onto the UI thread (<see cref="IProgress{T}"/> posts captured).</summary>
    private IProgress<string> WorkProgress => new Progress<string>(step => BusyDetail = step);
    /// <summary>Token of the operation in flight; cancelled by the Cancel button.</summary>
    private CancellationToken WorkToken => _workCts?.Token ?? CancellationToken.None;

    /// <summary>
    /// Replaced on each BeginWork, which disposes the previous source first.
    /// </summary>
    private CancellationTokenSource? _workCts;
    /// <summary>
    /// Completed by EndWork; CancelWorkAsync waits on its task.
    /// </summary>
    private TaskCompletionSource? _workDone;

    /// <summary>True while a backup is being taken — by the user <b>or by the scheduler</b> — which no button in this window starts.</summary>
    public bool IsWorkRunning => IsBusy || _ctx.Scheduler.IsBackupRunning;
    /// <summary>
    /// Example while busy: "Backing up 'Reports' (1:05 elapsed)"; otherwise the scheduler must be
    /// the one running.
    /// </summary>
    public string RunningWorkDescription => IsBusy ? $"{BusyTitle} ({BusyElapsed} elapsed)" : "A scheduled backup";

    /// <summary>Cancels whatever is running and waits (up to <paramref name="timeout"/>) for it to stop, then ends any leftover tool processes.</summary>
    public async Task CancelWorkAsync(TimeSpan timeout)
    {
        BusyTitle = "Cancelling…";
        BusyDetail = "Stopping the running backup and removing the incomplete file.";
        // Cancels the tracked operation and stops the in-app scheduler, then polls every 100 ms
        // until both the tracked operation and any scheduler backup are done, or the timeout
        // passes. Reaching the timeout only ends the wait; it raises no error.
        _workCts?.Cancel();
        _ctx.Scheduler.Stop();
        var clock = Stopwatch.StartNew();
        // With no operation ever started this falls back to a completed task, and only the
        // scheduler is watched.
        Task done = _workDone?.Task ?? Task.CompletedTask;
        while (!done.IsCompleted || _ctx.Scheduler.IsBackupRunning)
        {
            if (clock.Elapsed >= timeout) break;
            await Task.Delay(100);
        }
        // Runs whether the wait finished or timed out.
        PsqlTools.KillAll();   // nothing of ours stays running once we are idle again
    }

    /// <summary>
    /// Every caller pairs it with EndWork in a finally. IsBusy is set last, after the title, detail
    /// and clock, so the banner never appears half filled.
    /// </summary>
    private void BeginWork(string title, string detail)
    {
        // Disposing the previous source is possible because each operation reads WorkToken after
        // its own BeginWork, and the guards stop a second one from starting.
        _workCts?.Dispose();
        _workCts = new CancellationTokenSource();
        // RunContinuationsAsynchronously keeps CancelWorkAsync's continuation from running inline
        // inside EndWork's TrySetResult call.
        _workDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        BusyTitle = title;
        BusyDetail = detail;
        BusyElapsed = "0:00";
        Status = title + "…";
        _workClock.Restart();
        _workTimer ??= UiServices.UiThread.CreateTimer(TimeSpan.FromSeconds(1),
            () => BusyElapsed = $"{(int)_workClock.Elapsed.TotalMinutes}:{_workClock.Elapsed.Seconds:00}");
        _workTimer.Start();
        IsBusy = true;
    }

    /// <summary>
    /// Safe to call twice: stopping the timer and clock again changes nothing, IsBusy is already
    /// false, and TrySetResult ignores a task that has already completed.
    /// </summary>
    private void EndWork()
    {
        _workTimer?.Stop();
        _workClock.Stop();
        IsBusy = false;
        _workDone?.TrySetResult();
    }

    // ---- scheduler on/off and the background service ------------------------------------------

    /// <summary>Drives the Scheduler page's state label; mirrors the persisted setting.</summary>
    private bool _schedulerRunning;
    /// <summary>
    /// It stays true while the background service runs the schedule and the in-app scheduler is
    /// stopped; ApplySchedulerOwner sets it.
    /// </summary>
    public bool SchedulerRunning
    {
        get => _schedulerRunning;
        set { if (SetProperty(ref _schedulerRunning, value)) { SchedulerStatus = value ? "Scheduled backups: ON" : "Scheduled backups: OFF"; OnPropertyChanged(nameof(SchedulerToggleText)); OnPropertyChanged(nameof(SchedulerLocationText)); } }
    }

    private string _schedulerStatus = "Scheduled backups: OFF";
    public string SchedulerStatus { get => _schedulerStatus; set => SetProperty(ref _schedulerStatus, value); }
    public string SchedulerToggleText => _schedulerRunning ? "Stop Scheduler" : "Start Scheduler";
    public AsyncRelayCommand InstallServiceCommand { get; }
    public AsyncRelayCommand StartServiceCommand { get; }
    public AsyncRelayCommand StopServiceCommand { get; }
    public AsyncRelayCommand UninstallServiceCommand { get; }

    /// <summary>The service actions share one flow: confirm (the caller), a blocking "Working…", re-read the state.</summary>
    private async Task RunServiceActionAsync(string title, Func<Task<bool>> action)
    {
        BeginWork(title, PlatformText.Current.ServiceChangeWaiting);
        try
        {
            // A false result counts as cancelled or failed: the platform's last error, if any, is
            // logged, and the service state is not read again.
            if (!await action())
            {
                string? error = UiServices.Platform.LastServiceError;
                // Example: "Installing the background service…" becomes "Installing the background
                // service failed: …" once TrimEnd drops the ellipsis.
                if (error is not null) _ctx.Logger.Error("Service", title.TrimEnd('…') + " failed: " + error);
                Status = PlatformText.Current.ServiceChangeCancelled;
                return;
            }
            // Waits up to 20 × 500 ms = 10 s while the service is still Starting or Stopping, then
            // reads whatever state it has reached.
            for (int i = 0; i < 20
                 && UiServices.Platform.GetServiceState() is BackgroundServiceState.Starting or BackgroundServiceState.Stopping; i++)
                await Task.Delay(500);
            ServiceState = UiServices.Platform.GetServiceState();
            ApplySchedulerOwner();
            Status = "Background service: " + ServiceStatusText + ".";
        }
        finally { EndWork(); }
    }

    private BackgroundServiceState _serviceState;

    /// <summary>
    /// The service commands' guards read this state, so a change raises the derived properties and
    /// a requery.
    /// </summary>
    public BackgroundServiceState ServiceState
    {
        get => _serviceState;
        private set
        {
            if (!SetProperty(ref _serviceState, value)) return;
            OnPropertyChanged(nameof(ServiceStatusText));
            OnPropertyChanged(nameof(ServiceInstalled));
            OnPropertyChanged(nameof(ServiceRunning));
            OnPropertyChanged(nameof(SchedulerLocationText));
            UiServices.Requery.Invalidate();
        }
    }

    public bool ServiceInstalled => ServiceState != BackgroundServiceState.NotInstalled;
    public bool ServiceRunning => ServiceState == BackgroundServiceState.Running;
    public bool ServiceExeAvailable => UiServices.Platform.ServiceExeAvailable;
    /// <summary>The host's wording for this platform (service names, the recycle bin, the elevation prompt...) for the XAML.</summary>
    public PlatformText Text => PlatformText.Current;

    /// <summary>
    /// The default arm covers NotInstalled and any other value.
    /// </summary>
    public string ServiceStatusText => ServiceState switch
    {
        BackgroundServiceState.Running => PlatformText.Current.ServiceRunningStatus,
        BackgroundServiceState.Starting => "Starting…",
        BackgroundServiceState.Stopping => "Stopping…",
        BackgroundServiceState.Stopped => "Installed, but stopped",
        _ => "Not installed",
    };

    /// <summary>
    /// Checked in order: scheduler off, then expired license, then where the backups run.
    /// </summary>
    public string SchedulerLocationText
    {
        get
        {
            if (!SchedulerRunning) return "Turn the scheduler on to run backup jobs automatically.";
            if (IsLicenseExpired)
                return "Paused — the scheduling trial has ended. Enter a license code to resume scheduled backups; "
                       + "manual backups, clones and restores stay free.";
            return ServiceRunning
                ? PlatformText.Current.RunsInService
                : "Backups run in this app while it is open (minimized to the tray is fine).";
        }
    }

    // ---- license -----------------------------------------------------

    private LicenseStatus _licenseStatus;
    /// <summary>
    /// Starting stats for the trial summaries; every sync tick replaces them with the copy read
    /// from disk.
    /// </summary>
    private BackupStats _stats;
    /// <summary>
    /// Opening words for the summary once scheduling is paused; while the trial is still running,
    /// OpenUnlock uses "So far," instead.
    /// </summary>
    private const string TrialSummaryLead = "During the scheduling trial,";

    /// <summary>
    /// The scheduler location text depends on the license too, so it is raised along with the three
    /// flags.
    /// </summary>
    public LicenseStatus LicenseStatus
    {
        get => _licenseStatus;
        private set
        {
            if (!SetProperty(ref _licenseStatus, value)) return;
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(IsLicenseExpired));
            OnPropertyChanged(nameof(IsTrial));
            OnPropertyChanged(nameof(SchedulerLocationText));
        }
    }

    public bool IsLicensed => LicenseStatus == LicenseStatus.Licensed;
    public bool IsLicenseExpired => LicenseStatus == LicenseStatus.Expired;
    public bool IsTrial => LicenseStatus == LicenseStatus.Trial;

    private string _licenseBadgeText = string.Empty;
    /// <summary>Short status for the header badge: "Free forever" or "Licensed".</summary>
    public string LicenseBadgeText { get => _licenseBadgeText; private set => SetProperty(ref _licenseBadgeText, value); }

    private string _licenseHintText = string.Empty;
    public string LicenseHintText { get => _licenseHintText; private set => SetProperty(ref _licenseHintText, value); }

    /// <summary>What the license badge pill reads out: the whole status sentence, not just the button's name. <see cref="RefreshLicense"/> raises it with the two parts.</summary>
    public string LicenseBadgeAccessibleText => $"License: {LicenseBadgeText}. {LicenseHintText}";

    public string BuyLicenseText => "Buy a license — " + LicenseService.PriceDisplay;

    /// <summary>What a paused trial says: what was done during the trial, that manual work stays free, and what a license costs.</summary>
    public string TrialEndedText
    {
        get
        {
            // Describe may return null, and the text then starts with the free-forever sentence.
            string? summary = TrialSummary.Describe(_stats, Jobs, TrialSummaryLead, BackupHistory);
            return (summary is null ? string.Empty : summary + " ")
                   + "Manual backups, clones and restores are free forever. A one-time license turns the schedule back on for good: "
                   + LicenseService.PriceSentenceAt(DateTime.UtcNow) + ".";
        }
    }

    public RelayCommand OpenUnlockCommand { get; }
    public RelayCommand BuyLicenseCommand { get; }

    private void RefreshLicense()
    {
        // Loads the license again on every call: at startup, on every sync tick, and when the
        // unlock window is activated or closed.
        LicenseInfo inst = _ctx.License.Load();
        LicenseStatus = LicenseService.StatusOf(inst);
        int daysLeft = LicenseService.TrialDaysLeft(inst);

        // Every status other than Licensed, the trial included, shows "Free forever".
        LicenseBadgeText = LicenseStatus == LicenseStatus.Licensed ? "Licensed" : "Free forever";
        // Example: 1 day left reads "Scheduling trial: 1 day left", and 3 reads "3 days left";
        // Expired and any other status get the default hint.
        LicenseHintText = LicenseStatus switch
        {
            LicenseStatus.Trial => $"Scheduling trial: {daysLeft} day{(daysLeft == 1 ? "" : "s")} left",
            LicenseStatus.Licensed => "Thank you for your support",
            _ => "Scheduling paused · unlock",
        };
        // Computed from the two texts above, so it is raised on its own after they are set.
        OnPropertyChanged(nameof(LicenseBadgeAccessibleText));
    }

    /// <summary>
    /// UseShellExecute passes the address to the shell, which opens it in the default browser.
    /// </summary>
    private static void OpenBuyPage() =>
        Process.Start(new ProcessStartInfo(LicenseService.BuyUrl) { UseShellExecute = true });

    /// <summary>Shows the unlock window with an optional reason and refreshes the license state afterwards.</summary>
    private void OpenUnlock(string? reason)
    {
        // The summary's opening words depend on the license: the paused-trial lead when expired,
        // "So far," otherwise.
        string? stats = TrialSummary.Describe(_stats, Jobs,
            IsLicenseExpired ? TrialSummaryLead : "So far,", BackupHistory);
        var unlockVm = new UnlockViewModel(_ctx.License, reason, stats);
        unlockVm.Activated += () =>
        {
            RefreshLicense();
            _ctx.Logger.Info("License", "PostgresBackup unlocked.");
            Status = "Unlocked — thank you! Scheduled backups are on for good.";
        };
        UiServices.Windows.ShowUnlock(unlockVm);
        // Refreshed again after the window closes, whether or not Activated fired.
        RefreshLicense();
    }

    /// <summary>Polls every few seconds while the window is open: the service may change the state underneath, and a schedule the service just ran should show up here without a manual refresh.</summary>
    private readonly IUiTimer _syncTimer;
    /// <summary>
    /// Only service log lines newer than this are imported, and it moves forward as lines are
    /// imported.
    /// </summary>
    private DateTime _lastServiceLogSeen = DateTime.Now;
    /// <summary>
    /// Records that finished before this view model was created never raise
    /// BackupFinishedInService.
    /// </summary>
    private readonly DateTime _startedAt = DateTime.Now;

    public event Action<BackupRecord>? BackupFinishedInService;

    /// <summary>
    /// Runs on each sync tick. It refreshes the license and service state first, then works from
    /// one fresh load of the settings file: stats and notices, history, job run times, and finally
    /// the service's log lines.
    /// </summary>
    private void SyncWithBackground()
    {
        RefreshLicense();
        ServiceState = UiServices.Platform.GetServiceState();
        ApplySchedulerOwner();

        AppSettings disk;
        // An unreadable settings file skips the rest of this tick, and the next tick tries again.
        try { disk = _ctx.Settings.Load(); } catch { return; }

        // Compared before _stats is replaced, so the flag tells whether the scheduled counts
        // changed since the last tick.
        bool trialRanChanged = _stats.ScheduledBackups != disk.Stats.ScheduledBackups
                               || _stats.ScheduledFailures != disk.Stats.ScheduledFailures;
        _stats = disk.Stats;
        CheckNotices(disk);

        // History: merge in what another process recorded, in its order
        int beforeMerge = BackupHistory.Count;
        // Kept to find out afterwards whether the top row changed.
        BackupRecord? firstShown = BackupHistory.FirstOrDefault();
        // Records on disk that are not shown yet are inserted at the top in reverse, so they keep
        // the disk's order above the existing rows: disk records A then B are inserted as B, then
        // A, leaving A, B on top.
        foreach (BackupRecord r in disk.BackupHistory.Where(d => !BackupHistory.Any(r => SameRecord(r, d))).Reverse())
        {
            BackupHistory.Insert(0, r);
            // Announced only while the service is running and only for records that finished after
            // this view model was created.
            if (ServiceRunning && r.FinishedAt >= _startedAt) BackupFinishedInService?.Invoke(r);
        }
        // Records from the background service's own history go away when it prunes after a run
        foreach (BackupRecord gone in BackupHistory.Where(r => !disk.BackupHistory.Any(d => SameRecord(r, d))).ToList())
            BackupHistory.Remove(gone);
        // The model takes over the disk's list instance, so later in-memory additions go into it.
        _ctx.Model.BackupHistory = disk.BackupHistory;
        // TrialEndedText depends on the stats and the history, so it is raised when the counts,
        // the number of rows or the top row changed.
        if (trialRanChanged || beforeMerge != BackupHistory.Count || !ReferenceEquals(firstShown, BackupHistory.FirstOrDefault()))
            OnPropertyChanged(nameof(TrialEndedText));

        // Jobs: the service updates job.LastRun/NextRun in ITS copy of settings
        for (int i = 0; i < Jobs.Count; i++)
        {
            BackupJob job = Jobs[i];
            BackupJob? fresh = disk.Jobs.FirstOrDefault(j => j.Id == job.Id);
            // && binds tighter than ||: the job is skipped when it is missing on disk or both run
            // times are unchanged.
            if (fresh is null || fresh.LastRun == job.LastRun && fresh.NextRun == job.NextRun) continue;
            // Only LastRun and NextRun are copied, so other job edits made in this app are not
            // overwritten by the disk copy.
            job.LastRun = fresh.LastRun;
            job.NextRun = fresh.NextRun;
            // Replace one item only - notifying a changed item keeps the Jobs list's selection, a Reset would not.
            Jobs.RemoveAt(i);
            Jobs.Insert(i, job);
        }

        // The service's activity shows up in the Activity Log too
        foreach (LogEntry e in _ctx.Logger.ReadRecentFromFiles(100)
                     .Where(e => e.Source == "Service" && e.Timestamp > _lastServiceLogSeen))
        {
            // Each imported line goes on top, and _lastServiceLogSeen takes each line's timestamp
            // in turn, ending with the last one enumerated.
            LogEntries.Insert(0, e);
            if (!LogCategories.Contains(e.Category)) LogCategories.Add(e.Category);
            _lastServiceLogSeen = e.Timestamp;
        }
        while (LogEntries.Count > MaxLogEntries) LogEntries.RemoveAt(LogEntries.Count - 1);
    }

    /// <summary>
    /// Records are equal when Id, start time and file path all match, the path case-insensitively;
    /// the same Id with another path counts as a different record.
    /// </summary>
    private static bool SameRecord(BackupRecord a, BackupRecord b) =>
        a.Id == b.Id && a.StartedAt == b.StartedAt && string.Equals(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>The setting is the switch: while the background service runs it owns the schedule, otherwise this app's scheduler runs it.</summary>
    private void ApplySchedulerOwner()
    {
        // Example: with the setting on and the service Running, owner is false, so the in-app
        // scheduler stops and the service has the schedule; if the service stops, the next sync
        // tick makes this app the owner again.
        bool owner = _ctx.Model.SchedulerEnabled && !ServiceRunning;
        if (owner && !_ctx.Scheduler.IsRunning) _ctx.Scheduler.Start();
        else if (!owner && _ctx.Scheduler.IsRunning) _ctx.Scheduler.Stop();
        SchedulerRunning = _ctx.Model.SchedulerEnabled;
        OnPropertyChanged(nameof(SchedulerLocationText));
    }

    public AsyncRelayCommand AddConnectionCommand { get; }
    public AsyncRelayCommand EditConnectionCommand { get; }
    public AsyncRelayCommand DeleteConnectionCommand { get; }
    public AsyncRelayCommand TestConnectionCommand { get; }
    public AsyncRelayCommand CloneCommand { get; }
    public AsyncRelayCommand RestoreBackupCommand { get; }
    public AsyncRelayCommand RunBackupNowCommand { get; }
    public AsyncRelayCommand RunAllBackupsCommand { get; }
    public AsyncRelayCommand AddBackupJobCommand { get; }
    public AsyncRelayCommand DeleteBackupJobCommand { get; }
    public AsyncRelayCommand EditBackupJobCommand { get; }
    public AsyncRelayCommand DeleteBackupCommand { get; }
    public RelayCommand RelocateBackupCommand { get; }
    public AsyncRelayCommand ToggleScheduleCommand { get; }
    public AsyncRelayCommand SetUpFirstBackupCommand { get; }
    public RelayCommand DismissGettingStartedCommand { get; }

    /// <summary>
    /// Returns null when the dialog is cancelled, which ends the first-backup wizard. A blank name
    /// falls back to the host.
    /// </summary>
    private DatabaseConnection? AddServer()
    {
        var m = new ConnectionEditModel();
        if (!UiServices.Windows.ShowConnectionEdit(m)) return null;
        var conn = new DatabaseConnection
        {
            Name = string.IsNullOrWhiteSpace(m.Name) ? m.Host : m.Name,
            ConnectionString = m.BuildConnectionString(),
            Notes = m.Notes,
            BackupGlobals = m.BackupGlobals
        };
        _ctx.Model.Connections.Add(conn);
        Connections.Add(conn);
        _ctx.Save();
        return conn;
    }

    /// <summary>
    /// Returns whether the dialog was confirmed, which the wizard's retry loop depends on. The
    /// entered name is stored as typed, with no fallback to the host.
    /// </summary>
    private bool EditServer(DatabaseConnection conn)
    {
        var m = new ConnectionEditModel { Name = conn.Name, Notes = conn.Notes, BackupGlobals = conn.BackupGlobals };
        // The dialog starts from the fields parsed out of the stored connection string, and
        // BuildConnectionString writes them back.
        m.PopulateFromConnectionString(conn.ConnectionString);
        if (!UiServices.Windows.ShowConnectionEdit(m)) return false;
        conn.Name = m.Name;
        conn.ConnectionString = m.BuildConnectionString();
        conn.Notes = m.Notes;
        conn.BackupGlobals = m.BackupGlobals;
        _ctx.Save();
        return true;
    }

    /// <summary><paramref name="suggestDefaults"/> fills in suggested settings for a first job on <paramref name="server"/>.</summary>
    private BackupJob? AddJob(DatabaseConnection? server, bool suggestDefaults)
    {
        // RequestUnlock lets the job dialog open the unlock window, with the same license refresh
        // as the other callers.
        var m = new BackupJobEditModel(_ctx) { RequestUnlock = OpenUnlock };
        m.Database.Server = server;
        // Suggested settings are applied only when asked for and a server exists.
        if (suggestDefaults && server is not null) m.SuggestFirstJob(server);
        if (!UiServices.Windows.ShowBackupJobEdit(m)) return null;

        // A new job is created only after the dialog is confirmed, so cancelling adds nothing.
        var job = new BackupJob();
        m.ApplyTo(job);
        _ctx.Model.Jobs.Add(job);
        Jobs.Add(job);
        _ctx.Save();
        return job;
    }

    // ---- getting started banner ----

    public bool HasServers => Connections.Count > 0;
    public bool HasJobs => Jobs.Count > 0;
    public bool HasSuccessfulBackup => BackupHistory.Any(r => r.Succeeded);
    /// <summary>
    /// The banner is hidden once it is dismissed or any successful backup is in the history.
    /// </summary>
    public bool ShowGettingStarted => !_ctx.Model.GettingStartedDismissed && !HasSuccessfulBackup;

    /// <summary>
    /// Example: one server and no jobs reads "Continue: choose a database".
    /// </summary>
    public string GettingStartedButtonText =>
        !HasServers ? "Set up my first backup" : HasJobs ? "Continue: take the first backup" : "Continue: choose a database";

    /// <summary>
    /// Raised on any change to servers, jobs or history, because each of these can change the
    /// banner.
    /// </summary>
    private void OnGettingStartedChanged()
    {
        OnPropertyChanged(nameof(HasServers));
        OnPropertyChanged(nameof(HasJobs));
        OnPropertyChanged(nameof(HasSuccessfulBackup));
        OnPropertyChanged(nameof(ShowGettingStarted));
        OnPropertyChanged(nameof(GettingStartedButtonText));
    }

    /// <summary>First-run wizard ending in a backup: server (showing its login failure rather than guessing one) → job → runs it now → says what was produced, whether the scheduler is on, and whether the background service is covering it.</summary>
    private async Task SetUpFirstBackupAsync()
    {
        // Uses the first existing server or asks for a new one; cancelling ends the wizard.
        DatabaseConnection? server = Connections.FirstOrDefault() ?? AddServer();
        if (server is null) return;

        OperationResult test;
        while (true)   // Retry until it connects or the user gives up
        {
            // Each attempt has its own BeginWork/EndWork, so the busy state is cleared before the
            // failure dialog appears.
            BeginWork($"Connecting to '{server.Name}'", "Checking the server login…");
            try { test = await _ctx.Service.TestConnectionAsync(server, WorkToken); }
            finally { EndWork(); }
            // The validation result is saved on both branches, so a failed login is stored too.
            server.IsValidated = test.Succeeded;
            if (test.Succeeded)
            {
                server.LastSuccessfulTest = DateTime.Now;
                _ctx.Save();
                break;
            }
            _ctx.Save();
            string? hint = ConnectionHints.ForConnectionString(server.ConnectionString);
            if (!UiServices.Dialogs.Confirm($"PostgresBackup couldn't connect to '{server.Name}':\n\n{test.Message}"
                                            + (hint is null ? "" : "\n\nTip: " + hint) + "\n\nEdit the server's details and try again?",
                    "Set up your first backup", DialogIcon.Warning, DialogOwner.MainWindow))
                return;
            // Cancelling the edit dialog also ends the wizard, leaving the server unvalidated.
            if (!EditServer(server)) return;
        }

        // Prefers a job on this server, then any job, then a new job with suggested defaults.
        BackupJob? job = Jobs.FirstOrDefault(j => j.ConnectionId == server.Id) ?? Jobs.FirstOrDefault() ?? AddJob(server, suggestDefaults: true);
        if (job is null) return;

        // Turns the scheduler on only when it is off and the license allows scheduling; it never
        // turns it off.
        if (!_ctx.Model.SchedulerEnabled && _ctx.License.ScheduledBackupsAllowed)
        {
            _ctx.Model.SchedulerEnabled = true;
            _ctx.Save();
            ApplySchedulerOwner();
        }

        BeginWork($"Backing up '{job.Name}'", "Starting…");
        BackupRecord result;
        try
        {
            result = await _ctx.Scheduler.RunNowAsync(job, WorkProgress, WorkToken);
            UpdateHistoryAndLog(result);
        }
        finally { EndWork(); }

        // A failed backup stops the wizard here, and clicking the button again repeats every step,
        // starting with the connection test.
        if (!result.Succeeded)
        {
            Status = "Backup failed: " + result.Message;
            UiServices.Dialogs.Warn(
                $"The first backup of '{job.Name}' didn't work:\n\n{result.Message}\n\n"
                + "Fix the problem (the Activity Log has details), then click the button again to retry.",
                "Set up your first backup", DialogOwner.MainWindow);
            return;
        }

        Status = "Backup '" + result.JobName + "' saved: " + result.FilePath;
        // At least one second, so the message never reads "0 s".
        double seconds = Math.Max(1, (result.FinishedAt - result.StartedAt).TotalSeconds);
        string next = job.NextRun is { } nr ? "The next one runs " + DescribeWhen(nr) : "Scheduled backups run on the job's schedule";
        // Checked in order: scheduler off, then the service running, then installed but stopped,
        // then no service.
        string comesFrom = !_ctx.Model.SchedulerEnabled ? ", once you turn the scheduler on (Scheduler page)."
            : ServiceRunning ? PlatformText.Current.FirstBackupInService
            : ServiceInstalled ? PlatformText.Current.FirstBackupServiceStopped
            : PlatformText.Current.FirstBackupNoService;
        UiServices.Dialogs.Info(
            $"Your first backup is saved.\n\n{Path.GetFileName(result.FilePath)}\n{TrialSummary.FormatSize(result.SizeBytes)} in {seconds:0} s, in {Path.GetDirectoryName(result.FilePath)}\n\n{next}{comesFrom}\n\n"
            + "You can restore it, or any later backup, from Backup History.",
            "Set up your first backup", DialogOwner.MainWindow);
    }

    /// <summary>
    /// Example, if today is the 10th: a run on the 11th at 02:00 reads "at 02:00 tomorrow", and a
    /// date further away gets the full date.
    /// </summary>
    private static string DescribeWhen(DateTime at) =>
        at.Date == DateTime.Today ? $"at {at:HH:mm} today"
        : at.Date == DateTime.Today.AddDays(1) ? $"at {at:HH:mm} tomorrow"
        : at.Date == DateTime.Today.AddDays(-1) ? $"at {at:HH:mm} yesterday"
        : $"on {at:yyyy-MM-dd} at {at:HH:mm}";

    /// <summary>
    /// Only one notice is held at a time, and showing a new one replaces all of these fields.
    /// </summary>
    private string? _noticeTitle;
    private string? _noticeText;
    private bool _noticeIsWarning;
    private string? _noticeActionText;
    private Action? _noticeAction;

    /// <summary>Raised when a notice is shown; each notice id is shown only once (remembered in settings).</summary>
    public event Action<string, string>? NoticeRaised;

    public string? NoticeTitle { get => _noticeTitle; private set => SetProperty(ref _noticeTitle, value); }
    public string? NoticeText { get => _noticeText; private set => SetProperty(ref _noticeText, value); }
    public bool NoticeIsWarning { get => _noticeIsWarning; private set => SetProperty(ref _noticeIsWarning, value); }
    public string? NoticeActionText { get => _noticeActionText; private set => SetProperty(ref _noticeActionText, value); }
    public bool HasNotice => NoticeTitle is not null;
    public RelayCommand NoticeActionCommand { get; }
    public RelayCommand DismissNoticeCommand { get; }

    /// <summary>
    /// The id is recorded and saved before the notice appears, so it counts as shown even if it is
    /// dismissed unread; an id seen before returns without replacing the current notice.
    /// </summary>
    private void ShowNotice(string id, string title, string text, bool warning = false, string? actionText = null, Action? action = null)
    {
        if (_ctx.Model.ShownNotices.Contains(id)) return;
        _ctx.Model.ShownNotices.Add(id);
        _ctx.Save();
        NoticeTitle = title;
        NoticeText = text;
        NoticeIsWarning = warning;
        NoticeActionText = actionText;
        _noticeAction = action;
        OnPropertyChanged(nameof(HasNotice));
        NoticeRaised?.Invoke(title, text);
    }

    /// <summary>
    /// HasNotice reads NoticeTitle, so clearing the title hides the notice; NoticeIsWarning is left
    /// for the next ShowNotice to set.
    /// </summary>
    private void DismissNotice()
    {
        NoticeTitle = null;
        NoticeText = null;
        NoticeActionText = null;
        _noticeAction = null;
        OnPropertyChanged(nameof(HasNotice));
    }

    /// <summary>"First scheduled backup ran", then "the scheduling trial ends in N days", then "the scheduling trial has ended" - one notice at a time, each only once.</summary>
    private void CheckNotices(AppSettings disk)
    {
        // Nothing new is shown while a notice is up or no job exists, and each tick shows at most
        // one notice.
        if (HasNotice || Jobs.Count == 0) return;

        if (disk.Stats.ScheduledBackups > 0 && !_ctx.Model.ShownNotices.Contains("first-scheduled-backup"))
        {
            BackupRecord? first = disk.BackupHistory.Where(r => r.Scheduled && r.Succeeded).OrderBy(r => r.FinishedAt).FirstOrDefault();
            // The time prefers the recorded stat, then the earliest successful scheduled record,
            // then the current time.
            DateTime at = disk.Stats.FirstScheduledBackup ?? first?.FinishedAt ?? DateTime.Now;
            string database = first is null ? "Your database" : $"'{first.JobName}'";
            string size = first is null ? "" : $" ({TrialSummary.FormatSize(first.SizeBytes)})";
            string watched = ServiceRunning ? "The background service took it on its own; this app didn't need to be open."
                                            : "It ran on schedule, with nobody clicking anything.";
            ShowNotice("first-scheduled-backup", "Your first scheduled backup ran",
                $"{database} was backed up {DescribeWhen(at)}{size}. {watched} "
                + "From now on it happens on schedule, and the job's keep rules clear out old files.");
            return;
        }

        LicenseInfo inst = _ctx.License.Load();
        // Uses the license loaded for this check rather than LicenseStatus, so it matches the file
        // at this moment.
        if (LicenseService.IsTrialEndingSoon(inst) && !_ctx.Model.ShownNotices.Contains("trial-ending-soon"))
        {
            int days = LicenseService.TrialDaysLeft(inst);
            string? summary = TrialSummary.Describe(disk.Stats, Jobs, "So far,", disk.BackupHistory);
            ShowNotice(
                "trial-ending-soon",
                $"Scheduled backups pause in {days} day{(days == 1 ? "" : "s")}",
                (summary is null ? string.Empty : summary + " ") + "When the scheduling trial ends, nothing else changes: "
                + "manual backups, clones and restores are free forever. "
                + "A one-time license keeps the schedule running: " + LicenseService.PriceSentenceAt(DateTime.UtcNow) + ".",
                warning: true, actionText: BuyLicenseText, action: OpenBuyPage);
            return;
        }

        // Shown once when the license is expired; the earlier returns make it wait until no other
        // notice is open or due.
        if (LicenseService.StatusOf(inst) == LicenseStatus.Expired && !_ctx.Model.ShownNotices.Contains("trial-ended"))
        {
            string? summary = TrialSummary.Describe(disk.Stats, Jobs, TrialSummaryLead, disk.BackupHistory);
            ShowNotice("trial-ended", "The scheduling trial has ended, so scheduled backups are paused",
                (summary is null ? string.Empty : summary + " ")
                + "Manual backups, clones and restores are free forever; the Scheduler page has the details.",
                warning: true, actionText: BuyLicenseText, action: OpenBuyPage);
        }
    }

    /// <summary>
    /// Null records are ignored, and the insert runs through UiThread.Invoke because scheduler
    /// events may come from other threads. Each list is checked separately, so a record already in
    /// the model but not on screen is still shown.
    /// </summary>
    private void UpdateHistoryAndLog(BackupRecord? record)
    {
        if (record is null) return;
        UiServices.UiThread.Invoke(() =>
        {
            if (!BackupHistory.Any(r => SameRecord(r, record))) BackupHistory.Insert(0, record);
            if (!_ctx.Model.BackupHistory.Any(r => SameRecord(r, record))) _ctx.Model.BackupHistory.Insert(0, record);
        });
    }

    /// <summary>
    /// Every confirmation in this class uses the question icon; dialogs with other icons call
    /// UiServices.Dialogs directly.
    /// </summary>
    private static bool Confirm(string message, string title) =>
        UiServices.Dialogs.Confirm(message, title, DialogIcon.Question);
}
