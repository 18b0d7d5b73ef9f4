using PostgresBackup.Core.Models;
using PostgresBackup.Core.Offsite;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Core;

/// <summary>
/// Runs backup jobs on their schedules and on demand. Every run is recorded in the settings file
/// (history, the job's last and next run, the scheduled totals) before it is announced, because
/// the app and the background service both read their history from that file; then the job's
/// oldest backups beyond its keep rules are deleted. A successful backup is also copied offsite
/// when its job has an offsite target.
/// </summary>
public class BackupScheduler
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(10);

    private readonly PostgresService _service;
    private readonly SettingsService _settings;
    private readonly Logger _log;
    private readonly LicenseService _license;
    private readonly OffsiteService _offsite;
    private CancellationTokenSource? _cts;
    private int _backupsRunning;
    private bool _pauseLogged;

    public BackupScheduler(PostgresService service, SettingsService settings, Logger log)
    {
        _service = service;
        _settings = settings;
        _log = log;
        _license = new LicenseService(settings);
        _offsite = new OffsiteService(settings, log);
    }

    /// <summary>When set, each due job first checks the scheduler switch stored in the settings.</summary>
    public bool FollowSchedulerSetting { get; set; }

    /// <summary>The schedule loop is active.</summary>
    public bool IsRunning => _cts is not null;

    /// <summary>True while a backup is being taken, by the user or by the scheduler, until it has really finished.</summary>
    public bool IsBackupRunning => Volatile.Read(ref _backupsRunning) > 0;

    /// <summary>Raised off the UI thread for every finished run, Run Now included.</summary>
    public event Action<BackupRecord>? JobCompleted;

    /// <summary>The history records whose files the keep rules deleted.</summary>
    public event Action<IReadOnlyList<BackupRecord>>? BackupsPruned;

    public void Start()
    {
        if (_cts is not null) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _log.Info("Scheduler", "Scheduler started.");
        _ = Task.Run(() => LoopAsync(cts.Token));
    }

    /// <summary>Stops the schedule and cancels a scheduled backup in progress, whose partial file is deleted.</summary>
    public void Stop()
    {
        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts is null) return;
        cts.Cancel();
        _log.Info("Scheduler", "Scheduler stopped.");
    }

    public Task<BackupRecord> RunNowAsync(BackupJob job, IProgress<string>? progress, CancellationToken ct) =>
        RunAsync(job, scheduled: false, progress, ct);

    /// <summary>
    /// When the job runs next, in local time: Daily at its hour and minute, Hourly at its minute,
    /// Interval the given hours after its last run (now when that is past). Without a licence a job
    /// that runs more often than daily waits 24 hours after its last run.
    /// </summary>
    public static DateTime? ComputeNextRun(BackupJob job, bool frequentBackupsAllowed, DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        var earliest = at;
        if (!frequentBackupsAllowed && job.RunsMoreThanDaily && job.LastRun is { } last && last.AddHours(24) > earliest)
            earliest = last.AddHours(24);

        switch (job.Schedule)
        {
            case BackupSchedule.Daily:
            {
                var next = at.Date.AddHours(job.RunAtHour).AddMinutes(job.RunAtMinute);
                return next > at ? next : next.AddDays(1);
            }
            case BackupSchedule.Hourly:
            {
                var next = earliest.Date.AddHours(earliest.Hour).AddMinutes(job.RunAtMinute);
                return next >= earliest && next > at ? next : next.AddHours(1);
            }
            default:
            {
                var hours = frequentBackupsAllowed ? job.IntervalHours : Math.Max(24, job.IntervalHours);
                var next = (job.LastRun ?? at).AddHours(Math.Max(hours, 1 / 60.0));
                return next > at ? next : at;
            }
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RunDueJobsAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // The next tick tries again.
                _log.Error("Scheduler", "The schedule could not be checked: " + ex.Message);
            }

            try { await Task.Delay(TickInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunDueJobsAsync(CancellationToken ct)
    {
        var settings = _settings.Load();
        if (FollowSchedulerSetting && !settings.SchedulerEnabled) return;
        if (!_license.ScheduledBackupsAllowed)
        {
            if (!_pauseLogged)
                _log.Warn("Scheduler", $"Scheduled backups are paused: the {LicenseService.TrialDays}-day scheduling trial has ended. Manual backups, clones and restores stay free.");
            _pauseLogged = true;
            return;
        }
        _pauseLogged = false;

        foreach (var job in settings.Jobs.Where(j => j.Enabled))
        {
            if (job.NextRun is null)
            {
                // A job nobody scheduled yet gets its first time now, without running.
                var next = ComputeNextRun(job, _license.FrequentBackupsAllowed);
                _settings.Update(s => { if (s.Jobs.FirstOrDefault(j => j.Id == job.Id) is { } stored) stored.NextRun = next; });
                continue;
            }
            if (job.NextRun > DateTime.Now) continue;
            // The switch may have been turned off since this tick began.
            if (FollowSchedulerSetting && !_settings.Load().SchedulerEnabled) return;
            ct.ThrowIfCancellationRequested();
            _log.Info("Scheduler", $"Job '{job.Name}' is due; starting its backup.");
            await RunAsync(job, scheduled: true, null, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Takes the backup, records it, applies the keep rules and announces it. Ordinary failures give a failed record, not an exception.</summary>
    private async Task<BackupRecord> RunAsync(BackupJob job, bool scheduled, IProgress<string>? progress, CancellationToken ct)
    {
        Interlocked.Increment(ref _backupsRunning);
        try
        {
            var record = new BackupRecord
            {
                JobId = job.Id,
                JobName = job.Name,
                ConnectionId = job.ConnectionId,
                DatabaseName = job.DatabaseName,
                StartedAt = DateTime.Now,
                Scheduled = scheduled,
                Message = string.Empty,
            };
            var shrank = false;
            try
            {
                shrank = await BackupAsync(job, record, progress, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                record.Succeeded = false;
                record.FilePath = string.Empty;
                record.Message = "The backup was canceled; the incomplete file was deleted.";
            }
            catch (Exception ex)
            {
                record.Succeeded = false;
                record.Message = ex.Message;
            }
            record.FinishedAt = DateTime.Now;

            var pruned = Record(job, record, prune: !shrank);
            if (record.Succeeded) _log.Info("Backup", $"Job '{job.Name}': {record.Message}");
            else _log.Error("Backup", $"Job '{job.Name}' failed: {record.Message}");
            if (record.HasWarning) _log.Warn("Backup", $"Job '{job.Name}': {record.Warning}");

            if (pruned.Count > 0) BackupsPruned?.Invoke(pruned);
            JobCompleted?.Invoke(record);
            return record;
        }
        finally
        {
            Interlocked.Decrement(ref _backupsRunning);
        }
    }

    /// <summary>Takes the backup into the record; true when it came out suspiciously small.</summary>
    private async Task<bool> BackupAsync(BackupJob job, BackupRecord record, IProgress<string>? progress, CancellationToken ct)
    {
        var settings = _settings.Load();
        var connection = settings.Connections.FirstOrDefault(c => c.Id == job.ConnectionId)
                         ?? throw new OperationException("The job's server no longer exists. Edit the job and choose a server.");
        var database = string.IsNullOrWhiteSpace(job.DatabaseName) ? connection.DefaultDatabase : job.DatabaseName.Trim();
        record.DatabaseName = database;
        var target = connection.ForDatabase(database);
        var folder = string.IsNullOrWhiteSpace(job.BackupFolder) ? settings.DefaultBackupFolder : job.BackupFolder;
        var name = string.Concat((string.IsNullOrWhiteSpace(job.Name) ? database : job.Name.Trim())
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
        var file = Path.Combine(folder, $"{name}_{record.StartedAt:yyyyMMdd_HHmmss}.backup");

        record.PostgresVersion = await _service.GetServerVersionAsync(target, ct).ConfigureAwait(false);
        var result = await _service.BackupAsync(target, file, progress, ct).ConfigureAwait(false);
        record.Succeeded = result.Succeeded;
        record.Message = result.Message;
        if (!result.Succeeded) return false;
        record.FilePath = file;
        record.SizeBytes = new FileInfo(file).Length;

        var warnings = new List<string>();
        if (connection.BackupGlobals)
        {
            var globals = await _service.BackupGlobalsAsync(target, BackupRecord.GlobalsPathFor(file), ct).ConfigureAwait(false);
            if (!globals.Succeeded) warnings.Add(globals.Message);
        }

        // A backup much smaller than the last good one often means data went missing.
        // Older backups are then kept this time, in case they hold what this one lacks.
        var previous = settings.BackupHistory.FirstOrDefault(r => r.JobId == job.Id && r.Succeeded && r.SizeBytes > 0);
        var shrank = previous is not null && job.ShrinkWarningPercent > 0 &&
                     record.SizeBytes * 100 < previous.SizeBytes * (100L - job.ShrinkWarningPercent);
        if (shrank)
            warnings.Add($"This backup is {TrialSummary.FormatSize(record.SizeBytes)}, much smaller than the previous one ({TrialSummary.FormatSize(previous!.SizeBytes)}). Check that no data went missing; older backups were not deleted this time.");

        // The backup itself succeeded whatever the offsite copy does; its report goes into the record.
        var offsite = await _offsite.CopyAsync(job, record, progress, ct).ConfigureAwait(false);
        if (offsite.Note is not null) record.Message += " " + offsite.Note;
        if (offsite.Warning is not null) warnings.Add(offsite.Warning);

        if (warnings.Count > 0) record.Warning = string.Join(" ", warnings);
        return shrank;
    }

    /// <summary>
    /// Writes the record at the top of the history, the job's last and next run and (for
    /// scheduled runs) the totals, and deletes the backups the keep rules no longer want, all in
    /// one update of the settings file. Returns the records whose files were deleted.
    /// </summary>
    private List<BackupRecord> Record(BackupJob job, BackupRecord record, bool prune)
    {
        var pruned = new List<BackupRecord>();
        var frequent = _license.FrequentBackupsAllowed;
        _settings.Update(s =>
        {
            s.BackupHistory.Insert(0, record);
            var stored = s.Jobs.FirstOrDefault(j => j.Id == job.Id) ?? job;
            if (record.Succeeded && prune)
            {
                foreach (var old in RetentionPolicy.SelectExpired(stored, s.BackupHistory.Where(r => r.JobId == job.Id)))
                {
                    try
                    {
                        if (File.Exists(old.FilePath)) File.Delete(old.FilePath);
                        if (old.GlobalsFilePath is { } globals && File.Exists(globals)) File.Delete(globals);
                        pruned.Add(old);
                        _log.Info("Retention", $"Job '{job.Name}': deleted old backup {old.FilePath}.");
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        _log.Warn("Retention", $"Job '{job.Name}': couldn't delete old backup {old.FilePath}: {ex.Message}");
                    }
                }
                s.BackupHistory.RemoveAll(r => pruned.Any(p => p.Id == r.Id));
            }
            stored.LastRun = record.StartedAt;
            stored.NextRun = ComputeNextRun(stored, frequent);
            job.LastRun = stored.LastRun;
            job.NextRun = stored.NextRun;
            if (record.Scheduled) s.Stats.Record(record, pruned.Count);
        });
        return pruned;
    }
}
