/*
 * Holds the user-facing sentences that differ by operating system as two fixed instances of one
 * record. Current picks the macOS set when running on macOS and the Windows set otherwise. Every
 * property is required and init-only, so each instance must supply all fourteen strings when it is
 * created, and none can be reassigned afterwards. Any new property therefore has to be filled in
 * for both platforms.
 */
using System;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Phrasing that differs between Windows and macOS: wherever the text names a platform's
/// own machinery (the Recycle Bin, an installed Windows service, ...), it is taken from here
/// so the same feature reads the same way everywhere.
/// </summary>
public sealed record PlatformText
{
    /// <summary>
    /// The operating system is checked on every read, and any platform other than macOS, Linux
    /// included, gets the Windows wording.
    /// </summary>
    public static PlatformText Current => OperatingSystem.IsMacOS() ? MacOS : Windows;

    /// <summary>
    /// Being required, each property must be set by every object initializer or the code will not
    /// compile, so adding one here means setting it in both instances below.
    /// </summary>
    public required string Trash { get; init; }
    public required string SchedulerSubtitle { get; init; }
    public required string ServiceDescription { get; init; }
    public required string ServiceRunningStatus { get; init; }
    /// <summary>
    /// The double newline separates the question from the explanation shown beneath it in the
    /// prompt.
    /// </summary>
    public required string InstallServicePrompt { get; init; }
    public required string ServiceChangeWaiting { get; init; }
    public required string ServiceChangeCancelled { get; init; }
    public required string RunsInService { get; init; }
    /// <summary>
    /// These three begin with a comma or a full stop rather than a capital letter, so they continue
    /// a preceding clause instead of standing alone; keep that leading punctuation when editing
    /// them.
    /// </summary>
    public required string FirstBackupInService { get; init; }
    public required string FirstBackupServiceStopped { get; init; }
    public required string FirstBackupNoService { get; init; }
    /// <summary>
    /// The tip spells out the bin's name itself rather than reading Trash, so renaming one means
    /// changing the other to match.
    /// </summary>
    public required string DeleteBackupTip { get; init; }
    public required string DefaultTempFolder { get; init; }
    public required string SchedulerFootnote { get; init; }

    /// <summary>
    /// Built once when the type initializes and shared by every reader; init-only setters mean
    /// these strings cannot change after this initializer runs.
    /// </summary>
    public static PlatformText Windows { get; } = new()
    {
        Trash = "the Recycle Bin",
        DeleteBackupTip = "Delete this backup (file goes to the Recycle Bin)",

        SchedulerSubtitle =
            "Run backup jobs automatically — in the background service from the moment Windows " +
            "starts, or in this app while it is open.",
        ServiceDescription =
            "Runs scheduled backups from the moment Windows starts — no need to open this app " +
            "or sign in. Changes here need administrator approval.",
        ServiceRunningStatus = "Running — starts automatically with Windows",
        InstallServicePrompt =
            "Install the PostgresBackup background service?\n\n" +
            "It starts automatically with Windows and runs scheduled backups even when this app " +
            "is closed or nobody is signed in. Windows will ask for administrator approval.",
        ServiceChangeWaiting = "Waiting for administrator approval…",
        ServiceChangeCancelled =
            "Cancelled — administrator approval is needed to change the background service.",

        RunsInService =
            "Backups run in the background service — even when this app is closed or nobody is signed in.",
        FirstBackupInService =
            ", in the background service: it doesn't matter whether this app is open or anyone is signed in.",
        FirstBackupServiceStopped =
            ". The background service is installed but stopped, so for now it runs while this app " +
            "is open (the tray is fine). Start the service on the Scheduler page to run it from boot.",
        FirstBackupNoService =
            ". It runs while this app is open (the tray is fine). To run it from boot with the app " +
            "closed, install the background service on the Scheduler page.",
        DefaultTempFolder = "Uses the Windows temp folder.",
        SchedulerFootnote =
            "When a job is due, a backup is taken, recorded in Backup History, and the oldest files " +
            "beyond the job's 'keep' limit are deleted. With the background service running, this " +
            "happens even when the app is closed or nobody is signed in; otherwise only while the " +
            "app is open. Each run is written to the Activity Log."
    };

    /// <summary>
    /// Uses the same keys as the Windows set but with log-in wording: the service starts when the
    /// user logs in rather than at boot, and a failed change points to the Activity Log instead of
    /// mentioning administrator approval.
    /// </summary>
    public static PlatformText MacOS { get; } = new()
    {
        Trash = "the Trash",
        DeleteBackupTip = "Delete this backup (file goes to the Trash)",

        SchedulerSubtitle =
            "Run backup jobs automatically — in the background service whenever you're logged in " +
            "to this Mac, or in this app while it is open.",
        ServiceDescription =
            "Runs scheduled backups whenever you're logged in to this Mac — no need to open this " +
            "app. It starts by itself when you log in.",
        ServiceRunningStatus = "Running — starts automatically when you log in",
        InstallServicePrompt =
            "Install the PostgresBackup background service?\n\n" +
            "It starts automatically when you log in to this Mac and runs scheduled backups even when " +
            "this app is closed. macOS may show a notification that PostgresBackup added a background " +
            "item; that's this service.",
        ServiceChangeWaiting = "Updating the background service…",
        ServiceChangeCancelled = "The background service couldn't be changed. See the Activity Log for details.",

        RunsInService =
            "Backups run in the background service — even when this app is closed, as long as you're logged in.",
        FirstBackupInService =
            ", in the background service: this app doesn't need to be open while you're logged in.",
        FirstBackupServiceStopped =
            ". The background service is installed but stopped, so for now it runs while this app is " +
            "open (the menu bar is fine). Start the service on the Scheduler page to run it whenever " +
            "you're logged in.",
        FirstBackupNoService =
            ". It runs while this app is open (the menu bar is fine). To run it with the app closed, " +
            "install the background service on the Scheduler page.",
        DefaultTempFolder = "Uses the system's temporary folder.",
        SchedulerFootnote =
            "When a job is due, a backup is taken, recorded in Backup History, and the oldest files " +
            "beyond the job's 'keep' limit are deleted. With the background service running, this " +
            "happens even when the app is closed, as long as you're logged in; otherwise only while " +
            "the app is open. Each run is written to the Activity Log."
    };
}
