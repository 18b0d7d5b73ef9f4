namespace PostgresBackup.Core.Models;

/// <summary>
/// The whole settings document that the app and the background service share. Stored in JSON by
/// member name, so renaming a member stops saved settings from loading it.
/// </summary>
public class AppSettings
{
    public List<DatabaseConnection> Connections { get; set; } = new();
    public List<BackupJob> Jobs { get; set; } = new();

    /// <summary>Newest first: every new record is inserted at the top.</summary>
    public List<BackupRecord> BackupHistory { get; set; } = new();

    public List<OffsiteDestination> OffsiteDestinations { get; set; } = new();

    /// <summary>The offsite log: every copy made and not yet thinned away.</summary>
    public List<OffsiteCopy> OffsiteCopies { get; set; } = new();

    /// <summary>Running totals of the scheduled backups, for the trial summary and the notices.</summary>
    public BackupStats Stats { get; set; } = new();

    /// <summary>The scheduler switch: while the background service runs it owns the schedule, otherwise the app's scheduler runs it.</summary>
    public bool SchedulerEnabled { get; set; }

    public bool GettingStartedDismissed { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public string? SkippedUpdateVersion { get; set; }

    /// <summary>The keys of the notices already shown (see <see cref="Services.Notices"/>), so each one appears once.</summary>
    public List<string> ShownNotices { get; set; } = new();

    public string DefaultBackupFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "PostgresBackup");
    public int DefaultMaxFilesToKeep { get; set; } = 7;
    public double DefaultIntervalHours { get; set; } = 24;
}
