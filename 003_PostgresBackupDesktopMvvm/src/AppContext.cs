using PostgresBackup.Core;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// The desktop app's back end, built the way the background service builds its own: the shared
/// settings file, the app's logger, the PostgreSQL service, a scheduler that the app starts and
/// stops itself, and the licence. <see cref="Model"/> is the app's copy of the settings.
/// </summary>
public sealed class AppContext
{
    /// <summary>The prefix of the app's own log files; the service writes under "postgback-service".</summary>
    public const string LogPrefix = "postgback";

    public AppContext()
    {
        Settings = new SettingsService();
        Model = Settings.Load();
        Logger = new Logger(Settings.LogsDirectory, LogPrefix);
        Service = new PostgresService(Logger);
        Scheduler = new BackupScheduler(Service, Settings, Logger);
        License = new LicenseService(Settings);
        AdoptInlineOffsiteTargets();
    }

    public SettingsService Settings { get; }
    public AppSettings Model { get; }
    public Logger Logger { get; }
    public PostgresService Service { get; }
    public BackupScheduler Scheduler { get; }
    public LicenseService License { get; }

    /// <summary>
    /// Writes what the app owns into the settings file: servers, jobs, destinations and switches.
    /// The history, the totals and the offsite log stay as the schedulers recorded them, and a job
    /// that ran since the app last looked keeps its newer run times.
    /// </summary>
    public void Save() => Settings.Update(disk =>
    {
        foreach (var job in Model.Jobs)
        {
            if (disk.Jobs.FirstOrDefault(j => j.Id == job.Id) is { LastRun: { } ran } stored && (job.LastRun is null || ran > job.LastRun))
            {
                job.LastRun = stored.LastRun;
                job.NextRun = stored.NextRun;
            }
        }
        disk.Connections = Model.Connections;
        disk.Jobs = Model.Jobs;
        disk.OffsiteDestinations = Model.OffsiteDestinations;
        disk.SchedulerEnabled = Model.SchedulerEnabled;
        disk.GettingStartedDismissed = Model.GettingStartedDismissed;
        disk.CheckForUpdates = Model.CheckForUpdates;
        disk.SkippedUpdateVersion = Model.SkippedUpdateVersion;
        disk.ShownNotices = Model.ShownNotices;
        disk.DefaultBackupFolder = Model.DefaultBackupFolder;
        disk.DefaultMaxFilesToKeep = Model.DefaultMaxFilesToKeep;
        disk.DefaultIntervalHours = Model.DefaultIntervalHours;
    });

    /// <summary>Points every history record of a moved backup at its new path, here and in the file.</summary>
    public void RelocateHistory(string oldPath, string newPath)
    {
        void Relocate(List<BackupRecord> history)
        {
            foreach (var record in history.Where(r => string.Equals(r.FilePath, oldPath, StringComparison.OrdinalIgnoreCase)))
                record.FilePath = newPath;
        }
        Relocate(Model.BackupHistory);
        Settings.Update(s => Relocate(s.BackupHistory));
    }

    /// <summary>Removes history records here and in the file, so the next sync doesn't bring them back.</summary>
    public void RemoveHistory(Predicate<BackupRecord> match)
    {
        Model.BackupHistory.RemoveAll(match);
        Settings.Update(s => s.BackupHistory.RemoveAll(match));
    }

    /// <summary>
    /// Jobs from older settings carry their own offsite settings. Each becomes (or joins) a named
    /// destination, so the job editor shows it rather than "Don't copy offsite".
    /// </summary>
    private void AdoptInlineOffsiteTargets()
    {
        var inline = Model.Jobs.Where(j => j.Offsite is { } t && string.IsNullOrEmpty(t.DestinationId)).ToList();
        if (inline.Count == 0) return;
        foreach (var job in inline)
        {
            var candidate = OffsiteDestination.FromTarget(job.Offsite!);
            var destination = Model.OffsiteDestinations.FirstOrDefault(d => d.SameConnectionAs(candidate));
            if (destination is null)
            {
                candidate.Name = candidate.SuggestName();
                Model.OffsiteDestinations.Add(candidate);
                destination = candidate;
            }
            job.Offsite!.DestinationId = destination.Id;
        }
        Save();
    }
}
