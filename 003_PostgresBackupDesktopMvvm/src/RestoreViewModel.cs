using System.Collections.ObjectModel;
using System.Diagnostics;
using PostgresBackup.Core;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>A labelled pg_restore/psql worker count.</summary>
/// <remarks>
/// <para><c>Value</c> 0 means "Automatic" — <see cref="PsqlTools.DefaultRestoreJobs"/> at once on
/// this machine.</para>
/// </remarks>
public sealed record RestoreJobsOption(int Value, string Label)
{
    /// <summary>The choices offered in the restore dialog.</summary>
    public static IReadOnlyList<RestoreJobsOption> All { get; } =
    [
        new(0, $"Automatic ({PsqlTools.DefaultRestoreJobs} at once on this PC)"),
        new(1, "1 (one at a time)"),
        new(2, "2"),
        new(4, "4"),
        new(8, "8"),
        new(16, "16"),
    ];
}

/// <summary>
/// Backs RestoreWindow: pick an existing backup (or browse for any backup file) and restore it
/// into a database on any connection. pg_restore for custom-format backups, psql for plain SQL.
/// </summary>
public class RestoreViewModel : ViewModelBase
{
    private readonly AppContext _ctx;

    /// <summary>
    /// A file path recorded more than once keeps only its first entry in history order. The
    /// survivors are then sorted newest first. A preselected backup that didn't survive the filter
    /// leaves nothing selected.
    /// </summary>
    public RestoreViewModel(AppContext ctx, BackupRecord? preselected = null)
    {
        _ctx = ctx;

        // Only successful backups whose file still exists make sense to restore.
        AvailableBackups = new ObservableCollection<BackupRecord>(
            ctx.Model.BackupHistory
               .Where(b => b.Succeeded
                           && !string.IsNullOrWhiteSpace(b.FilePath)
                           && File.Exists(b.FilePath))
               .GroupBy(b => b.FilePath, StringComparer.OrdinalIgnoreCase)
               .Select(g => g.First())
               .OrderByDescending(b => b.StartedAt));

        Target = new DatabasePicker(ctx.Service, ctx.Model.Connections, createMissingTarget: true);
        // CanRestore reads Target.Selected, so a change in the picker has to re-raise it here.
        Target.SelectionChanged += () => OnPropertyChanged(nameof(CanRestore));

        // This one instance is reused for every restore; RestoreAsync copies the dialog's choices
        // into it before each run.
        Options = new CloneOptions { PreferPsqlTools = true };
        CreateTargetIfMissing = true;

        // Must run after Target exists, because the SelectedBackup setter suggests a target
        // database through it.
        SelectedBackup = preselected is null
            ? AvailableBackups.FirstOrDefault()
            : AvailableBackups.FirstOrDefault(b =>
                  string.Equals(b.FilePath, preselected.FilePath, StringComparison.OrdinalIgnoreCase));

        // An empty history takes priority over the tool-detection message.
        Status = AvailableBackups.Count == 0
            ? "No backups in the history. Use Browse… to pick a backup file."
            : PsqlTools.IsAvailable
                ? "pg_restore / psql detected."
                : "pg_restore not found — only plain-SQL (.sql) backups can be restored, and only if psql is installed.";
    }

    /// <summary>The backups that can be restored.</summary>
    public ObservableCollection<BackupRecord> AvailableBackups { get; }

    /// <summary>The server/database pair to restore into.</summary>
    public DatabasePicker Target { get; }

    /// <summary>The chosen backup.</summary>
    public BackupRecord? SelectedBackup
    {
        get => _selectedBackup;
        set
        {
            if (SetProperty(ref _selectedBackup, value))
            {
                // Runs only when the selection actually changed, so re-picking the same backup
                // never touches the target name.
                SuggestTargetDatabase();
                OnPropertyChanged(nameof(CanRestore));
                OnPropertyChanged(nameof(SelectedBackupDetails));
            }
        }
    }

    /// <summary>A description of the chosen backup.</summary>
    public string SelectedBackupDetails
    {
        get
        {
            if (SelectedBackup is null) return string.Empty;
            var record = SelectedBackup;
            // Null when the backup's connection has been removed since, or for a browsed file that
            // has no connection.
            var connection = _ctx.Model.Connections.FirstOrDefault(c => c.Id == record.ConnectionId);
            var source = string.IsNullOrWhiteSpace(record.DatabaseName)
                ? "unknown database"
                : $"database '{record.DatabaseName}'";
            var origin = connection is null
                ? $"Taken from {source} (server connection no longer exists)"
                : $"Taken from {source} on '{connection.Name}' ({PostgresService.DescribeServer(connection.ConnectionString)})";
            // The label comes from the same check the class summary ties to pg_restore versus
            // psql.
            var format = PostgresService.IsCustomFormatBackup(record.FilePath)
                ? "custom (pg_restore)"
                : "plain SQL (psql)";
            // Size is shown in KB with one decimal, e.g. 1,536,000 bytes gives "1500.0 KB".
            return $"{origin}\n{record.StartedAt:yyyy-MM-dd HH:mm} · {record.SizeBytes / 1024.0:F1} KB · {format}\n{record.FilePath}";
        }
    }

    /// <summary>
    /// Remembers the last name put into the target, so a name the user typed is never overwritten.
    /// Example: backup of "sales" sets "sales"; the user types "sales_copy"; picking a backup of
    /// "hr" leaves "sales_copy".
    /// </summary>
    private string _lastSuggestedDatabase = string.Empty;

    /// <summary>
    /// Suggests the backup's source database as the target when the target is blank or still
    /// showing the previous backup's suggestion (i.e. has not been edited by the user).
    /// </summary>
    private void SuggestTargetDatabase()
    {
        var source = SelectedBackup?.DatabaseName;
        // Records made by Browse have no DatabaseName, so picking one leaves the target as it is.
        if (string.IsNullOrWhiteSpace(source)) return;
        if (string.IsNullOrWhiteSpace(Target.DatabaseName) || Target.DatabaseName == _lastSuggestedDatabase)
        {
            Target.DatabaseName = source;
            _lastSuggestedDatabase = source;
        }
    }

    /// <summary>True to create the target database first when it does not exist.</summary>
    public bool CreateTargetIfMissing
    {
        get => _createTargetIfMissing;
        set => SetProperty(ref _createTargetIfMissing, value);
    }

    /// <summary>True to wipe the target database before restoring.</summary>
    public bool WipeTargetBeforeRestore
    {
        get => _wipeTargetBeforeRestore;
        set => SetProperty(ref _wipeTargetBeforeRestore, value);
    }

    /// <summary>The parallel-worker choices.</summary>
    public IReadOnlyList<RestoreJobsOption> RestoreJobsOptions => RestoreJobsOption.All;

    /// <summary>pg_restore worker count; 0 = automatic.</summary>
    public int RestoreJobs
    {
        get => _restoreJobs;
        set => SetProperty(ref _restoreJobs, value);
    }

    /// <summary>The clone options passed to the service.</summary>
    public CloneOptions Options { get; }

    /// <summary>Status bar text.</summary>
    public string Status { get => _status; set => SetProperty(ref _status, value); }

    /// <summary>True when a backup is chosen and a target database is selected.</summary>
    public bool CanRestore => !IsBusy && Target.Selected is not null && SelectedBackup is not null;

    /// <summary>True when the window may close — i.e. no restore is running.</summary>
    public bool CanClose => !IsBusy;

    /// <summary>
    /// Cancels the running restore and waits — up to <paramref name="timeout"/> — for it to
    /// actually stop. Killing the restorer right after Cancel would race the restore task, which
    /// immediately reports "restore failed" because its restorer process just died.
    /// </summary>
    public async Task CancelAndWaitAsync(TimeSpan timeout)
    {
        Status = "Cancelling…";
        // Null when no restore has ever started.
        _cts?.Cancel();
        var clock = Stopwatch.StartNew();
        // Polls every 100 ms. After the timeout it falls through and kills anyway.
        while (IsBusy && clock.Elapsed < timeout)
            await Task.Delay(100);
        // Runs even when the restore stopped in time.
        PsqlTools.KillAll();
    }

    /// <summary>True when a finished restore's result should be shown.</summary>
    public bool ShowResult { get => _showResult; set => SetProperty(ref _showResult, value); }
    /// <summary>The outcome message of the last restore.</summary>
    public string? ResultMessage { get => _resultMessage; set => SetProperty(ref _resultMessage, value); }
    /// <summary>True when the last restore succeeded.</summary>
    public bool ResultSucceeded { get => _resultSucceeded; set => SetProperty(ref _resultSucceeded, value); }

    /// <summary>Lets the user pick any backup file from disk.</summary>
    public void BrowseForBackup()
    {
        var path = UiServices.Dialogs.PickFile(
            "Choose a backup file to restore",
            [
                new FileFilter("PostgreSQL backups (*.dump;*.backup;*.sql)", "*.dump", "*.backup", "*.sql"),
                new FileFilter("All files (*.*)", "*.*"),
            ],
            Directory.Exists(_ctx.Model.DefaultBackupFolder) ? _ctx.Model.DefaultBackupFolder : null);
        // Null means the dialog was dismissed.
        if (path is null) return;

        // Reusing a listed entry avoids a second row for the same file.
        var existing = AvailableBackups.FirstOrDefault(b =>
            string.Equals(b.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            var info = new FileInfo(path);
            // Succeeded is set so the record meets the same rule as the history list. Its times
            // come from the file's last write.
            existing = new BackupRecord
            {
                JobName = "File: " + info.Name,
                FilePath = info.FullName,
                StartedAt = info.LastWriteTime,
                FinishedAt = info.LastWriteTime,
                SizeBytes = info.Length,
                Succeeded = true,
            };
            // Goes to the top whatever its date, so the pick is visible.
            AvailableBackups.Insert(0, existing);
        }
        SelectedBackup = existing;
    }

    /// <summary>Runs the guarded restore.</summary>
    public async Task RestoreAsync()
    {
        var target = Target.Selected;
        // Re-checked here because the command can be invoked without going through CanRestore.
        if (target is null || SelectedBackup is null) return;

        // The old source is dropped only when a new run starts, so CancelAndWaitAsync always has
        // the current one.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // Set before the first await so CanRestore turns false and a second click can't start a
        // parallel restore.
        IsBusy = true;
        ShowResult = false;
        Status = "Checking target…";

        try
        {
            // Inside the try so IsBusy is cleared when the user declines or the check throws.
            var confirmed = await OverwriteConfirmation.ConfirmAsync(
                _ctx.Service, target, "Restore",
                "backup '" + Path.GetFileName(SelectedBackup.FilePath) + "'",
                WipeTargetBeforeRestore);
            if (!confirmed)
            {
                Status = "Restore cancelled.";
                return;
            }

            Status = "Restoring…";
            Options.CreateTargetDatabaseIfMissing = CreateTargetIfMissing;
            Options.WipeTargetBeforeRestore = WipeTargetBeforeRestore;
            Options.RestoreJobs = RestoreJobs;

            // Progress<T> captures the current synchronization context when it is constructed.
            // Built here on the UI thread, its Status updates are posted back to that thread.
            var progress = new Progress<string>(step => Status = step);
            var result = await _ctx.Service.RestoreBackupAsync(
                target, SelectedBackup.FilePath, Options, _cts.Token, progress);

            ResultSucceeded = result.Succeeded;
            // A null message still yields text for the result dialog.
            ResultMessage = result.Message ?? "Unknown result.";
            Status = result.Succeeded ? "Restore complete." : "Restore failed.";
            ShowResult = true;
        }
        finally
        {
            // An exception still propagates after this, leaving ShowResult false.
            IsBusy = false;
        }
    }

    /// <summary>Shows the restore outcome in a message box.</summary>
    public void ShowResultDialog()
        => UiServices.Dialogs.Show(
            ResultMessage ?? string.Empty,
            ResultSucceeded ? "Restore complete" : "Restore failed",
            ResultSucceeded ? DialogIcon.Information : DialogIcon.Error);

    /// <summary>True while a restore is running.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        // Both CanRestore and CanClose depend on IsBusy, so both are re-raised.
        set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(CanRestore)); OnPropertyChanged(nameof(CanClose)); } }
    }

    private BackupRecord? _selectedBackup;
    private bool _createTargetIfMissing;
    private bool _wipeTargetBeforeRestore;
    private int _restoreJobs;
    private CancellationTokenSource? _cts;
    private bool _showResult;
    private string? _resultMessage;
    private bool _resultSucceeded;
    private bool _isBusy;
    private string _status = string.Empty;
}
