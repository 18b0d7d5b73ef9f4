/*
 * Holds an editable copy of one backup job's settings for the editor window and converts them to
 * and from a BackupJob. The constructor seeds fields from the app-wide defaults, then LoadFrom
 * (existing job) or SuggestFirstJob (first run) overwrites them, and ApplyTo writes them back and
 * computes the next run time. Setters clamp numbers and raise change notifications for the
 * read-only properties derived from them, such as the offsite-kind flags, the schedule and the
 * licence need. The offsite fields are assembled into an OffsiteTarget by BuildOffsite, which both
 * the save-time check and the connection test use. TestOffsiteAsync can also pin an SFTP server's
 * host key into the model.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PostgresBackup.Core;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Offsite;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Editable copy of a backup job, used by the job editor window. Staying a copy
/// means Cancel can simply close the window.
/// </summary>
public class BackupJobEditModel : ViewModelBase
{
    /// <summary>
    /// Because it is negative it cannot clash with a real hour 0–23, and Schedule reads it as
    /// Hourly whenever UseFixedTime is on.
    /// </summary>
    public const int EveryHour = -1; // value parked in RunAtHour while "Every hour" is chosen

    /// <summary>
    /// The list has 25 entries: "Every hour" first, carrying EveryHour, then hours 0–23 labelled
    /// "00" to "23". It is static, so every editor shares it.
    /// </summary>
    private static readonly IReadOnlyList<TimeOption> Hours = Enumerable.Range(0, 24)
        .Select(h => new TimeOption(h, h.ToString("00"))).Prepend(new TimeOption(EveryHour, "Every hour")).ToList();

    /// <summary>
    /// Minutes 0–59 labelled "00" to "59".
    /// </summary>
    private static readonly IReadOnlyList<TimeOption> Minutes = Enumerable.Range(0, 60)
        .Select(m => new TimeOption(m, m.ToString("00"))).ToList();

    private readonly AppContext _ctx;
    /// <summary>
    /// Tiered retention counts start at 0 for a new job, and their setters never let them go below
    /// 0.
    /// </summary>
    private int _keepHourly, _keepDaily, _keepWeekly, _keepMonthly, _keepYearly;
    private bool _useFixedTime;
    private int _runAtMinute;
    /// <summary>
    /// Index into OffsiteChoices; 0 means no offsite copy.
    /// </summary>
    private int _offsiteChoice;
    private string? _offsiteTestResult;
    private bool _offsiteTestOk;
    private bool _testingOffsite;
    /// <summary>
    /// Cached copy of the licence flag, updated only through RefreshLicense.
    /// </summary>
    private bool _frequentBackupsAllowed;

    public BackupJobEditModel(AppContext ctx)
    {
        // The context is kept for the licence, which is read again by RefreshLicense and ApplyTo.
        _ctx = ctx;
        Database = new DatabasePicker(ctx.Service, ctx.Model.Connections, false);
        // These defaults replace the field initializers (7 files, 24 hours) for every new editor.
        BackupFolder = ctx.Model.DefaultBackupFolder;
        MaxFilesToKeep = ctx.Model.DefaultMaxFilesToKeep;
        IntervalHours = ctx.Model.DefaultIntervalHours;
        // Reading the licence here means NeedsLicense is correct before anything is edited.
        RefreshLicense();
    }

    public string Title { get; private set; } = "New backup job";

    private string _name = string.Empty, _backupFolder = string.Empty;
    private int _maxFilesToKeep = 7;
    private double _intervalHours = 24;
    private int _runAtHour = 2, _shrinkWarningPercent = 50;

    public DatabasePicker Database { get; }

    /// <summary>
    /// OffsiteChoice stores the position in this list, and BuildOffsite turns position i into
    /// OffsiteKind value i−1. The entries after the first must therefore follow the OffsiteKind
    /// order.
    /// </summary>
    public IReadOnlyList<string> OffsiteChoices { get; } = new[]
    {
        "Don't copy offsite",
        "Another folder or network share",
        "Amazon S3 or S3-compatible storage",
        "Azure Blob Storage container",
        "SFTP server",
    };

    private string _sftpHost = string.Empty;
    private int _sftpPort = 22;
    private string _sftpUser = string.Empty;
    /// <summary>
    /// Plain auto-property with no change notification, unlike the SFTP fields around it.
    /// </summary>
    public string SftpPassword { get; set; } = string.Empty;
    private string _sftpPrivateKeyPath = string.Empty;
    public string SftpPrivateKeyPassphrase { get; set; } = string.Empty;
    private string _sftpHostKey = string.Empty;
    private string _offsiteFolder = string.Empty, _s3Endpoint = string.Empty;
    /// <summary>
    /// BuildOffsite also falls back to this region whenever the field is left blank.
    /// </summary>
    private string _s3Region = "us-east-1", _s3Bucket = string.Empty, _s3AccessKeyId = string.Empty;

    private string _azureSasUrl = string.Empty, _offsitePrefix = string.Empty;
    private int _offsiteKeepWeekly = 8, _offsiteKeepMonthly = 12, _offsiteKeepYearly = 5;

    public string S3SecretAccessKey { get; set; } = string.Empty;
    public IReadOnlyList<TimeOption> HourOptions => Hours;
    public IReadOnlyList<TimeOption> MinuteOptions => Minutes;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string BackupFolder
    {
        get => _backupFolder;
        set => SetProperty(ref _backupFolder, value);
    }

    public int MaxFilesToKeep
    {
        get => _maxFilesToKeep;
        // Negative input is floored, so −3 is stored as 0.
        set => SetProperty(ref _maxFilesToKeep, Math.Max(0, value));
    }

    public int KeepHourly
    {
        get => _keepHourly;
        set => SetProperty(ref _keepHourly, Math.Max(0, value));
    }

    public int KeepDaily
    {
        get => _keepDaily;
        set => SetProperty(ref _keepDaily, Math.Max(0, value));
    }

    public int KeepWeekly
    {
        get => _keepWeekly;
        set => SetProperty(ref _keepWeekly, Math.Max(0, value));
    }

    public int KeepMonthly
    {
        get => _keepMonthly;
        set => SetProperty(ref _keepMonthly, Math.Max(0, value));
    }

    public int KeepYearly
    {
        get => _keepYearly;
        set => SetProperty(ref _keepYearly, Math.Max(0, value));
    }

    public int ShrinkWarningPercent
    {
        get => _shrinkWarningPercent;
        // Out-of-range input is clamped, so 150 becomes 100 and −5 becomes 0.
        set => SetProperty(ref _shrinkWarningPercent, Math.Clamp(value, 0, 100));
    }

    /// <summary>0 = none · 1 = folder · 2 = Amazon S3 · 3 = Azure · 4 = SFTP.</summary>
    public int OffsiteChoice
    {
        get => _offsiteChoice;
        set
        {
            // With five choices the range is 0–4, so 9 is stored as 4. The early return skips the
            // dependent notifications and keeps the last test result when nothing changed.
            if (!SetProperty(ref _offsiteChoice, Math.Clamp(value, 0, OffsiteChoices.Count - 1))) return;
            OnPropertyChanged(nameof(HasOffsite));
            OnPropertyChanged(nameof(IsOffsiteFolder));
            OnPropertyChanged(nameof(IsOffsiteS3));
            OnPropertyChanged(nameof(IsOffsiteAzure));
            OnPropertyChanged(nameof(IsOffsiteSftp));
            OnPropertyChanged(nameof(PrefixLabel));
            OffsiteTestResult = null; // the old result doesn't describe the new settings
        }
    }

    /// <summary>
    /// Computed from OffsiteChoice with no backing field. The OffsiteChoice setter raises their
    /// change notifications.
    /// </summary>
    public bool HasOffsite => OffsiteChoice > 0;
    public bool IsOffsiteFolder => OffsiteChoice == (int)OffsiteKind.Folder + 1;
    public bool IsOffsiteS3 => OffsiteChoice == (int)OffsiteKind.S3 + 1;
    public bool IsOffsiteAzure => OffsiteChoice == (int)OffsiteKind.Azure + 1;

    public bool IsOffsiteSftp => OffsiteChoice == (int)OffsiteKind.Sftp + 1;

    /// <summary>
    /// Only the SFTP wording differs; the folder, S3 and Azure choices share the bucket wording.
    /// </summary>
    public string PrefixLabel => IsOffsiteSftp
        ? "Remote folder (optional; relative to the login's home, or absolute with a leading /)"
        : "Folder in the bucket or container (optional)";

    public string SftpHost
    {
        get => _sftpHost;
        // A new host invalidates the pinned key. OffsiteProblem then blocks saving until Test
        // reads and pins the new host's key.
        set { if (SetProperty(ref _sftpHost, value)) SftpHostKey = string.Empty; }
    }

    public int SftpPort
    {
        get => _sftpPort;
        // Port 0 becomes 1 and 70000 becomes 65535. A real change also clears the pinned key,
        // because a different port can reach a different server.
        set { if (SetProperty(ref _sftpPort, Math.Clamp(value, 1, 65535))) SftpHostKey = string.Empty; }
    }

    public string SftpUser { get => _sftpUser; set => SetProperty(ref _sftpUser, value); }
    public string SftpPrivateKeyPath { get => _sftpPrivateKeyPath; set => SetProperty(ref _sftpPrivateKeyPath, value); }
    /// <summary>
    /// Pasted keys are trimmed, and null is stored as an empty string.
    /// </summary>
    public string SftpHostKey { get => _sftpHostKey; set => SetProperty(ref _sftpHostKey, value?.Trim() ?? string.Empty); }

    public string OffsiteFolder { get => _offsiteFolder; set => SetProperty(ref _offsiteFolder, value); }
    public string S3Endpoint { get => _s3Endpoint; set => SetProperty(ref _s3Endpoint, value); }
    public string S3Region { get => _s3Region; set => SetProperty(ref _s3Region, value); }
    public string S3Bucket { get => _s3Bucket; set => SetProperty(ref _s3Bucket, value); }
    public string S3AccessKeyId { get => _s3AccessKeyId; set => SetProperty(ref _s3AccessKeyId, value); }
    public string AzureSasUrl { get => _azureSasUrl; set => SetProperty(ref _azureSasUrl, value); }
    public string OffsitePrefix { get => _offsitePrefix; set => SetProperty(ref _offsitePrefix, value); }

    public int OffsiteKeepWeekly
    {
        get => _offsiteKeepWeekly;
        set => SetProperty(ref _offsiteKeepWeekly, Math.Max(0, value));
    }

    public int OffsiteKeepMonthly
    {
        get => _offsiteKeepMonthly;
        set => SetProperty(ref _offsiteKeepMonthly, Math.Max(0, value));
    }

    public int OffsiteKeepYearly
    {
        get => _offsiteKeepYearly;
        set => SetProperty(ref _offsiteKeepYearly, Math.Max(0, value));
    }

    /// <summary>
    /// These three have private setters, so only this model changes them: the test method and the
    /// OffsiteChoice setter.
    /// </summary>
    public string? OffsiteTestResult { get => _offsiteTestResult; private set => SetProperty(ref _offsiteTestResult, value); }
    public bool OffsiteTestOk { get => _offsiteTestOk; private set => SetProperty(ref _offsiteTestOk, value); }
    public bool TestingOffsite { get => _testingOffsite; private set => SetProperty(ref _testingOffsite, value); }

    /// <summary>The copy's offsite target, or null when none is chosen.</summary>
    public OffsiteTarget? BuildOffsite()
    {
        // Choice 0 yields no target at all.
        if (!HasOffsite) return null;
        // Fields for every provider are filled, and WithoutOtherSecrets then blanks the secrets of
        // the unused ones. The cast happens before the subtraction, so choice 3 becomes the kind
        // whose value is 2. Passwords and passphrases are kept untrimmed; the host key was already
        // trimmed by its setter.
        return WithoutOtherSecrets(new OffsiteTarget
        {
            Kind = (OffsiteKind)OffsiteChoice - 1,
            Folder = OffsiteFolder.Trim(),
            S3Endpoint = S3Endpoint.Trim(),
            S3Region = string.IsNullOrWhiteSpace(S3Region) ? "us-east-1" : S3Region.Trim(),
            S3Bucket = S3Bucket.Trim(), S3AccessKeyId = S3AccessKeyId.Trim(), S3SecretAccessKey = S3SecretAccessKey.Trim(),
            AzureContainerSasUrl = AzureSasUrl.Trim(),
            SftpHost = SftpHost.Trim(), SftpPort = SftpPort, SftpUser = SftpUser.Trim(), SftpPassword = SftpPassword,
            SftpPrivateKeyPath = SftpPrivateKeyPath.Trim(), SftpPrivateKeyPassphrase = SftpPrivateKeyPassphrase,
            SftpHostKey = SftpHostKey,
            Prefix = OffsitePrefix.Trim(),
            KeepWeekly = OffsiteKeepWeekly, KeepMonthly = OffsiteKeepMonthly, KeepYearly = OffsiteKeepYearly,
        });
    }

    /// <summary>Only the provider the job uses keeps its secret.</summary>
    private static OffsiteTarget WithoutOtherSecrets(OffsiteTarget t)
    {
        // Only secrets are cleared. Non-secret fields of other providers, such as host or bucket,
        // stay in the target.
        if (t.Kind != OffsiteKind.S3) t.S3SecretAccessKey = string.Empty;
        if (t.Kind != OffsiteKind.Azure) t.AzureContainerSasUrl = string.Empty;
        if (t.Kind != OffsiteKind.Sftp)
        {
            t.SftpPassword = string.Empty;
            t.SftpPrivateKeyPassphrase = string.Empty;
        }

        return t;
    }

    /// <summary>Explains a half-filled offsite setting, or null when the job can be saved.</summary>
    public string? OffsiteProblem()
    {
        // A fresh target each call means the checks see trimmed values and the provider's secret
        // only.
        var target = BuildOffsite();
        if (target is null) return null;
        if (!target.IsEnabled)
            return "Set how many weekly, monthly or yearly copies to keep offsite (at least one above 0), "
                + "or choose \"Don't copy offsite\".";

        // Cases are tried in order and the first match wins. For SFTP that means host and user
        // first, then password or key, then host key. A kind whose guards all pass falls to the
        // default and returns null.
        switch (target.Kind)
        {
            case OffsiteKind.Folder when target.Folder.Length == 0:
                return "Choose the folder for offsite copies.";
            // Compared against this editor's BackupFolder, not the saved job's.
            case OffsiteKind.Folder when SameFolder(target.Folder, BackupFolder):
                return "The offsite folder must be somewhere other than the backup folder, ideally on another disk or PC.";
            case OffsiteKind.S3 when target.S3Bucket.Length == 0 || target.S3AccessKeyId.Length == 0
                || target.S3SecretAccessKey.Length == 0:
                return "Fill in the bucket, access key ID and secret access key.";
            // Only the presence of "sig=" is checked, case-sensitively.
            case OffsiteKind.Azure when !target.AzureContainerSasUrl.Contains("sig=", StringComparison.Ordinal):
                return "Paste the container's whole SAS URL (it contains sig=…).";
            case OffsiteKind.Sftp when target.SftpHost.Length == 0 || target.SftpUser.Length == 0:
                return "Fill in the SFTP server and user name.";
            case OffsiteKind.Sftp when target.SftpPassword.Length == 0 && target.SftpPrivateKeyPath.Length == 0:
                return "Enter the SFTP password, or choose a private key file.";
            // A host key appears only through loading a saved job or a successful Test.
            case OffsiteKind.Sftp when target.SftpHostKey.Length == 0:
                return "Click Test once, so PostgresBackup can confirm the SFTP server's host key.";
            default:
                return null;
        }
    }

    private static bool SameFolder(string a, string b)
    {
        try
        {
            // Paths are compared after expanding to full paths and dropping trailing backslashes,
            // ignoring case. So "C:\Backups\" and "c:\backups" count as the same, and a blank
            // backup folder never matches.
            return !string.IsNullOrWhiteSpace(b)
                && string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that GetFullPath rejects is not reported as the same folder, so this check
            // does not block saving.
            return false;
        }
    }

    /// <summary>
    /// Runs the offsite round trip in the editor, so a wrong bucket, key or folder is caught
    /// before the schedule finds out on a cold morning.
    /// </summary>
    public async Task TestOffsiteAsync()
    {
        // The test uses the editor's current values. It leaves the model unchanged apart from the
        // result fields and possibly SftpHostKey.
        var target = BuildOffsite();
        if (target is null) return;

        // The finally block clears this flag on every exit, including the early return and any
        // exception that escapes.
        TestingOffsite = true;
        OffsiteTestResult = "Testing…";
        try
        {
            // A new SFTP job still holds no host key; make the test fill it in instead of failing,
            // so the person running it pins it by pressing Test rather than guessing how.
            string? newHostKey = null;
            // Runs only for SFTP with no pinned key; a pinned key is used as it stands.
            if (target.Kind == OffsiteKind.Sftp && target.SftpHostKey.Length == 0)
            {
                try
                {
                    newHostKey = await SftpStore.ReadHostKeyAsync(target);
                }
                catch (OffsiteException e)
                {
                    OffsiteTestOk = false;
                    OffsiteTestResult = e.Message;
                    // Returning here still runs the finally block, so TestingOffsite goes back to
                    // false.
                    return;
                }

                // The key goes on the local target only, so the round trip below is checked
                // against it before the model keeps it.
                target.SftpHostKey = newHostKey;
            }

            var problem = await OffsiteService.TestAsync(target);
            OffsiteTestOk = problem is null;
            // The key is copied into the model only after a successful round trip. After a failed
            // test the job stays unpinned and OffsiteProblem keeps asking for a test.
            if (problem is null && newHostKey is not null) SftpHostKey = newHostKey;
            // On success the message names the location and adds notes for a newly pinned key or a
            // UNC share path (leading "\\"). On failure it is the text returned by TestAsync.
            OffsiteTestResult = problem is null
                ? $"Works: PostgresBackup wrote a test file to {target.Location} and deleted it again."
                    + (newHostKey is null
                        ? string.Empty
                        : $" The server's host key {newHostKey} is now trusted for this job; check it matches the"
                            + " server's (ssh-keygen -l -f on its host key). If it ever changes, offsite copies stop"
                            + " until you test again.")
                    + (target.Kind == OffsiteKind.Folder
                       && target.Folder.StartsWith(@"\\", StringComparison.Ordinal)
                        ? " This test ran as you; scheduled backups run as the PostgresBackup service, so make"
                            + " sure this PC's computer account can write to the share too."
                        : string.Empty)
                : problem;
        }
        finally
        {
            TestingOffsite = false;
        }
    }

    /// <summary>
    /// How many hours the job waits between runs. Fractions mean minutes:
    /// 0.08333 is every five minutes, 0.25 every fifteen.
    /// </summary>
    public double IntervalHours
    {
        get => _intervalHours;
        set
        {
            // Interval, fixed-time flag and hour all feed Schedule, so each notifies the derived
            // properties.
            if (SetProperty(ref _intervalHours, value)) OnScheduleChanged();
        }
    }

    public bool UseFixedTime
    {
        get => _useFixedTime;
        set
        {
            if (SetProperty(ref _useFixedTime, value)) OnScheduleChanged();
        }
    }

    public int RunAtHour
    {
        get => _runAtHour;
        set
        {
            if (SetProperty(ref _runAtHour, value)) OnScheduleChanged();
        }
    }

    /// <summary>
    /// The minute does not affect Schedule, RunsMoreThanDaily or NeedsLicense, so no extra
    /// notifications are raised.
    /// </summary>
    public int RunAtMinute { get => _runAtMinute; set => SetProperty(ref _runAtMinute, value); }

    /// <summary>
    /// With UseFixedTime off the result is EveryInterval whatever RunAtHour holds. When it is on,
    /// EveryHour gives Hourly and any real hour gives Daily.
    /// </summary>
    public BackupSchedule Schedule => !UseFixedTime ? BackupSchedule.EveryInterval
        : RunAtHour == EveryHour ? BackupSchedule.Hourly : BackupSchedule.Daily;

    /// <summary>
    /// An EveryInterval job at 0.25 hours is true and one at 24 is false; Daily is always false.
    /// </summary>
    public bool RunsMoreThanDaily =>
        Schedule == BackupSchedule.Hourly || (Schedule == BackupSchedule.EveryInterval && IntervalHours < 24);

    public bool FrequentBackupsAllowed
    {
        get => _frequentBackupsAllowed;
        private set
        {
            // NeedsLicense depends on this flag, so it is re-announced on every real change.
            if (SetProperty(ref _frequentBackupsAllowed, value)) OnPropertyChanged(nameof(NeedsLicense));
        }
    }

    /// <summary>
    /// An hourly job without the licence flag is true; a daily job is never true.
    /// </summary>
    public bool NeedsLicense => RunsMoreThanDaily && !FrequentBackupsAllowed;

    /// <summary>The window wires this to show the unlock window.</summary>
    public Action<string>? RequestUnlock { get; set; }

    /// <summary>Re-reads the licence state, for after the unlock window closes.</summary>
    public void RefreshLicense() => FrequentBackupsAllowed = _ctx.License.FrequentBackupsAllowed;

    /// <summary>
    /// Called by the IntervalHours, UseFixedTime and RunAtHour setters.
    /// </summary>
    private void OnScheduleChanged()
    {
        OnPropertyChanged(nameof(Schedule));
        OnPropertyChanged(nameof(RunsMoreThanDaily));
        OnPropertyChanged(nameof(NeedsLicense));
    }

    public void LoadFrom(BackupJob job)
    {
        Title = "Edit backup job";
        Name = job.Name;
        // Null when the saved connection id matches no server in the picker.
        Database.Server = Database.Servers.FirstOrDefault(s => s.Id == job.ConnectionId);
        Database.DatabaseName = job.DatabaseName;
        BackupFolder = job.BackupFolder;
        MaxFilesToKeep = job.MaxFilesToKeep;
        KeepHourly = job.KeepHourly;
        KeepDaily = job.KeepDaily;
        KeepWeekly = job.KeepWeekly;
        KeepMonthly = job.KeepMonthly;
        KeepYearly = job.KeepYearly;
        IntervalHours = job.IntervalHours;
        // Both Hourly and Daily count as fixed time.
        UseFixedTime = job.Schedule != BackupSchedule.EveryInterval;
        // Hourly jobs get EveryHour. Other jobs get their stored hour clamped to 0–23, so 27
        // becomes 23, and an interval job keeps its hour for when fixed time is switched on.
        RunAtHour = job.Schedule == BackupSchedule.Hourly ? EveryHour : Math.Clamp(job.RunAtHour, 0, 23);
        RunAtMinute = Math.Clamp(job.RunAtMinute, 0, 59);
        ShrinkWarningPercent = job.ShrinkWarningPercent;
        // Without a saved offsite target the offsite fields keep their defaults and the choice
        // stays 0.
        if (job.Offsite is { } o)
        {
            // Set first; its setter clears any earlier test result.
            OffsiteChoice = (int)o.Kind + 1;
            OffsiteFolder = o.Folder;
            S3Endpoint = o.S3Endpoint;
            S3Region = o.S3Region;
            S3Bucket = o.S3Bucket;
            S3AccessKeyId = o.S3AccessKeyId;
            S3SecretAccessKey = o.S3SecretAccessKey;
            AzureSasUrl = o.AzureContainerSasUrl;
            // Host and port are set before the host key, because their setters clear the key;
            // setting the key first would discard it.
            SftpHost = o.SftpHost;
            SftpPort = o.SftpPort;
            SftpUser = o.SftpUser;
            SftpPassword = o.SftpPassword;
            SftpPrivateKeyPath = o.SftpPrivateKeyPath;
            SftpPrivateKeyPassphrase = o.SftpPrivateKeyPassphrase;
            SftpHostKey = o.SftpHostKey;
            OffsitePrefix = o.Prefix;
            OffsiteKeepWeekly = o.KeepWeekly;
            OffsiteKeepMonthly = o.KeepMonthly;
            OffsiteKeepYearly = o.KeepYearly;
        }
    }

    /// <summary>
    /// Starts the first job at 02:00 daily, with count-based retention off and tiered retention of
    /// 7 daily and 4 weekly copies.
    /// </summary>
    public void SuggestFirstJob(DatabaseConnection server)
    {
        Title = "Your first backup job";
        UseFixedTime = true;
        RunAtHour = 2;
        RunAtMinute = 0;
        MaxFilesToKeep = 0;
        KeepDaily = 7;
        KeepWeekly = 4;
        var database = server.DefaultDatabase;
        var host = ConnectionStrings.Parse(server.ConnectionString).Host;
        // A default database named "postgres" is skipped unless the host contains "supabase".
        // "postgres" on localhost leaves the name empty, while "shop", or "postgres" on a host
        // containing "supabase", is filled in.
        if (!string.IsNullOrWhiteSpace(database) &&
            (!database.Equals("postgres", StringComparison.OrdinalIgnoreCase) ||
             host.Contains("supabase", StringComparison.OrdinalIgnoreCase)))
        {
            Database.DatabaseName = database;
        }
    }

    public void ApplyTo(BackupJob job)
    {
        // A blank name becomes "Backup " plus the database name, so "shop" gives "Backup shop".
        job.Name = string.IsNullOrWhiteSpace(Name) ? $"Backup {Database.DatabaseName}" : Name;
        // No chosen server stores an empty connection id.
        job.ConnectionId = Database.Server?.Id ?? string.Empty;
        job.DatabaseName = Database.DatabaseName.Trim();
        job.BackupFolder = BackupFolder;
        job.MaxFilesToKeep = MaxFilesToKeep;
        job.KeepHourly = KeepHourly;
        job.KeepDaily = KeepDaily;
        job.KeepWeekly = KeepWeekly;
        job.KeepMonthly = KeepMonthly;
        job.KeepYearly = KeepYearly;
        job.ShrinkWarningPercent = ShrinkWarningPercent;
        // When no offsite kind is chosen this stores null, replacing any earlier offsite target.
        job.Offsite = BuildOffsite();
        job.IntervalHours = IntervalHours;
        job.Schedule = Schedule;
        // The hour is written only for Daily, so EveryHour never reaches the job; other schedules
        // keep the job's previous hour.
        if (Schedule == BackupSchedule.Daily) job.RunAtHour = RunAtHour;
        job.RunAtMinute = RunAtMinute;
        // Runs last, after all schedule fields are written, and reads the licence from the context
        // rather than the cached FrequentBackupsAllowed.
        job.NextRun = BackupScheduler.ComputeNextRun(job, _ctx.License.FrequentBackupsAllowed);
    }
}
