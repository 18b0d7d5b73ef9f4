/*
 * Backs the restore dialog. It offers the existing backup files from the history, plus any file
 * picked by hand, and a database picker for the target. It runs the restore through the service
 * with cancellation and progress text. Picking a backup suggests a target database name, and the
 * busy flag gates both starting a restore and closing the dialog. A restore first asks for
 * overwrite confirmation, copies the checkbox choices into the shared clone options, and then
 * shows a result message.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PostgresBackup.Core;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Desktop.Mvvm;

public class RestoreViewModel : ViewModelBase
{
    /// <summary>
    /// Shared app state. Its model supplies the backup history, connections and default folder, and
    /// its service runs the restore.
    /// </summary>
    private readonly AppContext _ctx;
    private BackupRecord? _selectedBackup;
    /// <summary>
    /// Remembers the last name this view model put into the target, so the next suggestion can tell
    /// it apart from a name entered another way.
    /// </summary>
    private string _lastSuggestedDatabase = string.Empty;
    private bool _createTargetIfMissing;
    private bool _wipeTargetBeforeRestore;
    private int _restoreJobs;
    private string _status = string.Empty;
    private CancellationTokenSource? _cts;
    private bool _showResult;
    private string? _resultMessage;
    private bool _resultSucceeded;
    private bool _isBusy;

    public RestoreViewModel(AppContext ctx, BackupRecord? preselected = null)
    {
        _ctx = ctx;

        // Keeps successful backups whose file still exists. Entries with the same path, compared
        // without case, collapse to the first one in history order, and the list is then sorted
        // newest first.
        AvailableBackups = new ObservableCollection<BackupRecord>(
            ctx.Model.BackupHistory
               .Where(b => b.Succeeded && !string.IsNullOrWhiteSpace(b.FilePath) && File.Exists(b.FilePath))
               .GroupBy(b => b.FilePath!, StringComparer.OrdinalIgnoreCase)
               .Select(g => g.First())
               .OrderByDescending(b => b.StartedAt));

        Target = new DatabasePicker(ctx.Service, ctx.Model.Connections, allowTyping: true);
        // Re-evaluates CanRestore whenever the chosen target changes.
        Target.SelectionChanged += () => { OnPropertyChanged(nameof(CanRestore)); };

        Options = new CloneOptions { PreferPsqlTools = true };
        CreateTargetIfMissing = true;
        // The preselected record is matched by file path. If its file was filtered out above,
        // nothing is selected. Setting the property here also runs the target name suggestion.
        SelectedBackup = preselected is null
            ? AvailableBackups.FirstOrDefault()
            : AvailableBackups.FirstOrDefault(b => string.Equals(b.FilePath, preselected.FilePath, StringComparison.OrdinalIgnoreCase));

        Status = AvailableBackups.Count == 0
            ? "No backups in the history. Use Browse… to pick a backup file."
            : (PsqlTools.IsAvailable
                ? "pg_restore / psql detected."
                : "pg_restore not found — only plain-SQL (.sql) backups can be restored, and only if psql is installed.");
    }

    public ObservableCollection<BackupRecord> AvailableBackups { get; }
    public DatabasePicker Target { get; }

    public BackupRecord? SelectedBackup
    {
        get => _selectedBackup;
        // Side effects run only when the value actually changes.
        set { if (SetProperty(ref _selectedBackup, value)) { SuggestTargetDatabase(); OnPropertyChanged(nameof(CanRestore)); OnPropertyChanged(nameof(SelectedBackupDetails)); } }
    }

    /// <summary>Sub-label under the backup picker, describing the selected backup
    /// plainly — where it was taken from, when, how big, and the file itself.</summary>
    public string SelectedBackupDetails
    {
        get
        {
            var b = SelectedBackup;
            if (b is null) return string.Empty;

            // The connection is found by id. A deleted connection gives a null source, which
            // produces the "no longer exists" wording.
            var source = _ctx.Model.Connections.FirstOrDefault(c => c.Id == b.ConnectionId);
            var db = string.IsNullOrWhiteSpace(b.DatabaseName) ? "unknown database" : $"database '{b.DatabaseName}'";
            var origin = source is null
                ? $"Taken from {db} (server connection no longer exists)"
                : $"Taken from {db} on '{source.Name}' ({PostgresService.DescribeServer(source.ConnectionString)})";
            var kind = PostgresService.IsCustomFormatBackup(b.FilePath) ? "custom (pg_restore)" : "plain SQL (psql)";
            // The size is shown in kilobytes with one decimal; for example, 1536 bytes shows as
            // "1.5 KB".
            return $"{origin}\n{b.StartedAt:yyyy-MM-dd HH:mm} · {b.SizeBytes / 1024.0:F1} KB · {kind}\n{b.FilePath}";
        }
    }

    /// <summary>
    /// Writes the backup's database name into the target only when the target is blank or still
    /// holds the previous suggestion. For example, choosing a backup of "sales" fills in "sales",
    /// and then choosing "hr" replaces it with "hr". A different name entered in between stays.
    /// </summary>
    private void SuggestTargetDatabase()
    {
        var suggestion = SelectedBackup?.DatabaseName;
        if (string.IsNullOrWhiteSpace(suggestion)) return;
        // Only overwrite what the user typed themselves; keep any pick from the dropdown.
        if (string.IsNullOrWhiteSpace(Target.DatabaseName) || Target.DatabaseName == _lastSuggestedDatabase)
        {
            Target.DatabaseName = suggestion;
            _lastSuggestedDatabase = suggestion;
        }
    }

    public bool CreateTargetIfMissing { get => _createTargetIfMissing; set => SetProperty(ref _createTargetIfMissing, value); }
    public bool WipeTargetBeforeRestore { get => _wipeTargetBeforeRestore; set => SetProperty(ref _wipeTargetBeforeRestore, value); }
    public IReadOnlyList<RestoreJobsOption> RestoreJobsOptions => RestoreJobsOption.All;
    public int RestoreJobs { get => _restoreJobs; set => SetProperty(ref _restoreJobs, value); }
    public CloneOptions Options { get; }

    public string Status { get => _status; set => SetProperty(ref _status, value); }
    public bool CanRestore => !IsBusy && Target.Selected is not null && SelectedBackup is not null;

    public bool CanClose => !IsBusy;

    /// <summary>Cancels the restore and waits for it to actually unwind before returning.</summary>
    public async Task CancelAndWaitAsync(TimeSpan timeout)
    {
        Status = "Cancelling…";
        _cts?.Cancel();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (IsBusy && clock.Elapsed < timeout)
            await Task.Delay(100);
        PsqlTools.KillAll();
    }
    public bool ShowResult { get => _showResult; set => SetProperty(ref _showResult, value); }
    public string? ResultMessage { get => _resultMessage; set => SetProperty(ref _resultMessage, value); }
    public bool ResultSucceeded { get => _resultSucceeded; set => SetProperty(ref _resultSucceeded, value); }

    /// <summary>
    /// Opens a file picker so a backup that isn't in the history can still be
    /// restored (.dump;.backup;.sql). The file is added to the available list and selected.
    /// </summary>
    public void BrowseForBackup()
    {
        // When the default backup folder does not exist, InitialDirectory is left null and the
        // dialog picks its own start folder.
        var dialog = new OpenFileDialog
        {
            Title = "Choose a backup file to restore",
            Filter = "PostgreSQL backups (*.dump;*.backup;*.sql)|*.dump;*.backup;*.sql|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(_ctx.Model.DefaultBackupFolder)
                ? _ctx.Model.DefaultBackupFolder
                : null
        };
        if (dialog.ShowDialog() != true) return;

        // A file that is already listed is reselected rather than added twice.
        var existing = AvailableBackups.FirstOrDefault(b =>
            string.Equals(b.FilePath, dialog.FileName, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            var fileInfo = new FileInfo(dialog.FileName);
            // Builds a record from file metadata only, marked as succeeded so it counts as a
            // usable backup. DatabaseName is left unset here, so no target name is suggested for
            // it.
            existing = new BackupRecord
            {
                JobName = "File: " + fileInfo.Name,
                FilePath = fileInfo.FullName,
                StartedAt = fileInfo.LastWriteTime,
                FinishedAt = fileInfo.LastWriteTime,
                SizeBytes = fileInfo.Length,
                Succeeded = true
            };
            // Inserted at the top, where the newest backups sit.
            AvailableBackups.Insert(0, existing);
        }
        SelectedBackup = existing;
    }

    public async Task RestoreAsync()
    {
        var target = Target.Selected;
        // Returns before touching any state when nothing is selected.
        if (target is null || SelectedBackup is null) return;
        // Replaces the token source from any previous run, so Cancel always targets the current
        // restore.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        // IsBusy is set before the confirmation prompt. The finally block clears it on every path,
        // including a declined prompt or an exception, which is not caught here.
        IsBusy = true;
        ShowResult = false;
        Status = "Checking target…";
        try
        {
            // Don't make the customer guess what the big "Wipe the target database"
            // checkbox actually does to their data. Only ask when it's going to matter.
            if (!await OverwriteConfirmation.ConfirmAsync(_ctx.Service, target, "Restore",
                    $"backup '{Path.GetFileName(SelectedBackup.FilePath)}'", WipeTargetBeforeRestore))
            {
                Status = "Restore cancelled.";
                return;
            }

            Status = "Restoring…";
            // The checkbox values are copied into the shared Options object just before the call,
            // so later edits do not affect a restore already running.
            Options.CreateTargetDatabaseIfMissing = CreateTargetIfMissing;
            Options.WipeTargetBeforeRestore = WipeTargetBeforeRestore;
            Options.RestoreJobs = RestoreJobs;

            // Progress posts each step to the context captured when it is created, which keeps
            // Status updates on the thread that started the restore.
            var result = await _ctx.Service.RestoreBackupAsync(
                target, SelectedBackup.FilePath, Options, _cts.Token,
                new Progress<string>(step => Status = step));

            ResultSucceeded = result.Succeeded;
            // A null message from the service falls back to "Unknown result.".
            ResultMessage = result.Message ?? "Unknown result.";
            Status = result.Succeeded ? "Restore complete." : "Restore failed.";
            ShowResult = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void ShowResultDialog()
    {
        System.Windows.MessageBox.Show(ResultMessage,
            ResultSucceeded ? "Restore complete" : "Restore failed",
            System.Windows.MessageBoxButton.OK,
            ResultSucceeded ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);
    }

    public bool IsBusy
    {
        get => _isBusy;
        // CanRestore and CanClose depend on IsBusy, so both raise change notifications with it.
        set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(CanRestore)); OnPropertyChanged(nameof(CanClose)); } }
    }
}
