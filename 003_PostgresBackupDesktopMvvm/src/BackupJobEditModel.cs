using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PostgresBackup.Core;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Offsite;

namespace PostgresBackup.Desktop.Mvvm
{
    /// <summary>
    /// Backs the add/edit job dialog: everything that is saved with a job, the offsite destination list,
    /// and the validation.
    /// </summary>
    public class BackupJobEditModel : ViewModelBase
    {
        private readonly AppContext _ctx;
        public string Title { get; private set; } = "New backup job";

        /// <summary>
        /// The sentinel lies outside 0-23, so it can't clash with a real hour. It is the first
        /// entry of Hours.
        /// </summary>
        public const int EveryHour = -1;
        /// <summary>
        /// 25 entries: "Every hour", then "00" to "23".
        /// </summary>
        private static readonly IReadOnlyList<TimeOption> Hours = new[] { new TimeOption(EveryHour, "Every hour") }
            .Concat(Enumerable.Range(0, 24).Select(h => new TimeOption(h, h.ToString("00")))).ToList();
        private static readonly IReadOnlyList<TimeOption> Minutes =
            Enumerable.Range(0, 60).Select(m => new TimeOption(m, m.ToString("00"))).ToList();

        private int _keepHourly, _keepDaily, _keepWeekly, _keepMonthly, _keepYearly;

        private int _maxFilesToKeep = 7;
        private double _intervalHours = 24;
        private bool _useFixedTime;
        private int _runAtHour = 2;
        private int _runAtMinute, _shrinkWarningPercent = 50;
        private string? _jobId;   // the job being edited, if any

        private OffsiteDestinationOption _selectedOffsite = null!;   // always set from OffsiteOptions[0]
        private string _name = string.Empty, _backupFolder = string.Empty;

        public DatabasePicker Database { get; }

        public IReadOnlyList<TimeOption> HourOptions => Hours;
        public IReadOnlyList<TimeOption> MinuteOptions => Minutes;
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string BackupFolder { get => _backupFolder; set => SetProperty(ref _backupFolder, value); }
        /// <summary>
        /// Keep counts can't go below 0. A negative entry becomes 0.
        /// </summary>
        public int MaxFilesToKeep { get => _maxFilesToKeep; set => SetProperty(ref _maxFilesToKeep, Math.Max(0, value)); }
        public int KeepHourly { get => _keepHourly; set => SetProperty(ref _keepHourly, Math.Max(0, value)); }
        public int KeepDaily { get => _keepDaily; set => SetProperty(ref _keepDaily, Math.Max(0, value)); }
        public int KeepWeekly { get => _keepWeekly; set => SetProperty(ref _keepWeekly, Math.Max(0, value)); }
        public int KeepMonthly { get => _keepMonthly; set => SetProperty(ref _keepMonthly, Math.Max(0, value)); }
        public int KeepYearly { get => _keepYearly; set => SetProperty(ref _keepYearly, Math.Max(0, value)); }
        /// <summary>
        /// Held in 0-100. For example, 150 becomes 100 and -5 becomes 0.
        /// </summary>
        public int ShrinkWarningPercent { get => _shrinkWarningPercent; set => SetProperty(ref _shrinkWarningPercent, Math.Clamp(value, 0, 100)); }

        public ObservableCollection<OffsiteDestinationOption> OffsiteOptions { get; } = new();

        public OffsiteDestinationOption SelectedOffsite
        {
            get => _selectedOffsite;
            set
            {
                if (!SetProperty(ref _selectedOffsite, value)) return;
                OffsiteMissingNote = null;   // choosing a real destination is the fix; the note is then moot
                OnOffsiteChanged();
            }
        }

        public OffsiteDestination? SelectedDestination => SelectedOffsite?.Destination;
        public bool HasOffsite => SelectedDestination is not null;

        /// <summary>What the optional subfolder box means; a bucket name needs no folder inside it.</summary>
        public string PrefixLabel => SelectedDestination?.Kind switch
        {
            OffsiteKind.Folder => "Subfolder for this job (optional)",
            OffsiteKind.Sftp => "Remote folder for this job (optional; relative to the login's home, or absolute with a leading /)",
            OffsiteKind.AzureBlob => "Folder in the container for this job (optional)",
            _ => "Folder in the bucket for this job (optional)",
        };

        /// <summary>Where the copies will go.</summary>
        public string? OffsiteLocationPreview
        {
            get
            {
                OffsiteTarget? target = BuildOffsiteTarget();
                if (target is null) return null;
                return "Copies go to " + Where(target);
            }
        }

        /// <summary>
        /// Folder destinations show their folder path. All other kinds show their location text.
        /// </summary>
        private static string Where(OffsiteTarget t) => t.Kind == OffsiteKind.Folder ? t.Folder : t.Location;

        /// <summary>Why the job runs without an offsite copy, when opening it said it used to have one.</summary>
        public string? OffsiteMissingNote { get => _offsiteMissingNote; private set => SetProperty(ref _offsiteMissingNote, value); }
        string? _offsiteMissingNote;

        private string _offsitePrefix = string.Empty;
        private int _offsiteKeepWeekly = 8, _offsiteKeepMonthly = 12, _offsiteKeepYearly = 5;

        /// <summary>
        /// The preview includes the prefix, so it must refresh with it.
        /// </summary>
        public string OffsitePrefix { get => _offsitePrefix; set { if (SetProperty(ref _offsitePrefix, value)) OnPropertyChanged(nameof(OffsiteLocationPreview)); } }
        public int OffsiteKeepWeekly { get => _offsiteKeepWeekly; set => SetProperty(ref _offsiteKeepWeekly, Math.Max(0, value)); }
        public int OffsiteKeepMonthly { get => _offsiteKeepMonthly; set => SetProperty(ref _offsiteKeepMonthly, Math.Max(0, value)); }
        public int OffsiteKeepYearly { get => _offsiteKeepYearly; set => SetProperty(ref _offsiteKeepYearly, Math.Max(0, value)); }

        string? _offsiteTestResult;
        bool _offsiteTestOk, _testingOffsite;
        public string? OffsiteTestResult { get => _offsiteTestResult; private set => SetProperty(ref _offsiteTestResult, value); }
        public bool OffsiteTestOk { get => _offsiteTestOk; private set => SetProperty(ref _offsiteTestOk, value); }
        public bool TestingOffsite { get => _testingOffsite; private set => SetProperty(ref _testingOffsite, value); }

        private void OnOffsiteChanged()
        {
            OnPropertyChanged(nameof(SelectedDestination));
            OnPropertyChanged(nameof(HasOffsite));
            OnPropertyChanged(nameof(PrefixLabel));
            OnPropertyChanged(nameof(OffsiteLocationPreview));
            OffsiteTestResult = null;   // the last test was for another destination
        }

        /// <summary>Fills the destinations list, with "Don't copy offsite" on top; a new job starts there.</summary>
        private void LoadOffsiteOptions()
        {
            OffsiteOptions.Clear();
            OffsiteOptions.Add(new OffsiteDestinationOption(null));
            foreach (OffsiteDestination d in _ctx.Model.OffsiteDestinations
                                                 .OrderBy(static d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                OffsiteOptions.Add(new OffsiteDestinationOption(d));
            // Assigns the field, not SelectedOffsite, so no change notifications fire and
            // OffsiteMissingNote is left alone. The constructor relies on this to leave
            // _selectedOffsite non-null, and after Clear() the selection must point at an entry of
            // the new list.
            _selectedOffsite = OffsiteOptions[0];
        }

        /// <summary>The destination the job copies to and how long to keep, or null to not copy offsite.</summary>
        public OffsiteTarget? BuildOffsite()
        {
            OffsiteDestination? destination = SelectedDestination;
            if (destination is null) return null;
            return new OffsiteTarget
            {
                DestinationId = destination.Id,
                Kind = destination.Kind,
                Prefix = OffsitePrefix.Trim(),
                KeepWeekly = OffsiteKeepWeekly,
                KeepMonthly = OffsiteKeepMonthly,
                KeepYearly = OffsiteKeepYearly,
            };
        }

        /// <summary>The job's offsite settings combined with the selected destination's, or null without one.</summary>
        public OffsiteTarget? BuildOffsiteTarget() => SelectedDestination?.ToTarget(BuildOffsite());

        /// <summary>Names the jobs that copy to this destination, besides the one being edited.</summary>
        public IReadOnlyList<string> JobsUsing(string destinationId) => _ctx.Model.Jobs
            .Where(j => j.Id != _jobId && j.Offsite?.DestinationId == destinationId)
            .Select(static j => j.Name)
            .ToList();

        /// <summary>Saves a new destination to the app's file and selects it for this job.</summary>
        public void AddDestination(OffsiteDestination destination)
        {
            // Saved before the option is added. Selecting through the property then raises the
            // offsite notifications and clears any missing-destination note.
            _ctx.Model.OffsiteDestinations.Add(destination);
            _ctx.Save();
            var option = new OffsiteDestinationOption(destination);
            OffsiteOptions.Add(option);
            SelectedOffsite = option;
        }

        /// <summary>Saves an edited destination, or adds it when it isn't known yet.</summary>
        public void UpdateDestination(OffsiteDestination destination)
        {
            var all = _ctx.Model.OffsiteDestinations;
            int i = all.FindIndex(d => d.Id == destination.Id);
            // An id that isn't known yet is added to the saved list.
            if (i < 0) all.Add(destination);
            else all[i] = destination;
            _ctx.Save();

            OffsiteDestinationOption? option = OffsiteOptions.FirstOrDefault(o => o.Destination?.Id == destination.Id);
            // The option object is updated in place, so the dropdown keeps its selection and only
            // the label changes.
            if (option is not null) option.Destination = destination;
            // Raised whether or not the edited destination is the selected one. The preview and
            // label may come from it.
            OnOffsiteChanged();
        }

        /// <summary>Deletes a destination, and takes it off the job being edited.</summary>
        public void DeleteDestination(OffsiteDestination destination)
        {
            _ctx.Model.OffsiteDestinations.RemoveAll(d => d.Id == destination.Id);
            // For a job that isn't in the model yet, job is null and nothing is changed.
            BackupJob? job = _ctx.Model.Jobs.FirstOrDefault(j => j.Id == _jobId);
            // Only the job being edited loses its reference here. Other jobs that use this
            // destination (see JobsUsing) keep its id and get the missing-destination note when
            // they are opened.
            if (job?.Offsite?.DestinationId == destination.Id) job.Offsite = null;
            _ctx.Save();

            OffsiteDestinationOption? option = OffsiteOptions.FirstOrDefault(o => o.Destination?.Id == destination.Id);
            if (option is null) return;
            // Move the selection to "Don't copy offsite" before removing the entry, so the
            // selection never refers to an item that is no longer in the list.
            if (SelectedOffsite == option) SelectedOffsite = OffsiteOptions[0];   // "Don't copy offsite"
            OffsiteOptions.Remove(option);
        }

        /// <summary>Why the offsite choices can't be saved yet; null = fine.</summary>
        public string? OffsiteProblem()
        {
            OffsiteDestination? destination = SelectedDestination;
            // The target is null exactly when "Don't copy offsite" is selected, and then there is
            // nothing to check.
            OffsiteTarget? target = destination is null ? null : BuildOffsiteTarget();
            if (target is null) return null;
            // The target reports that it is not enabled: the message asks for at least one of the
            // weekly, monthly or yearly counts to be above 0.
            if (!target.IsEnabled) return "Set how many weekly, monthly or yearly copies to keep offsite (at least one above 0), or choose \"Don't copy offsite\".";

            string? incomplete = destination!.Problem();
            if (incomplete is not null) return $"The destination '{destination.Name}' isn't complete: {incomplete} Click Edit… next to it.";

            if (target.Kind == OffsiteKind.Folder && SameFolder(target.Folder, BackupFolder))
                return "The offsite folder must be somewhere other than the backup folder, ideally on another disk or PC.";

            return null;
        }

        private static bool SameFolder(string a, string b)
        {
            try
            {
                // A blank backup folder never counts as the same folder. Trailing backslashes are
                // trimmed, so "D:\Backups\" matches "d:\backups". A path that GetFullPath rejects
                // is treated as different.
                return !string.IsNullOrWhiteSpace(b) &&
                       string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Writes and deletes a throwaway file where the destination points; says what happened.</summary>
        public async Task TestOffsiteAsync()
        {
            OffsiteTarget? target = BuildOffsiteTarget();
            if (target is null) return;

            // Spell the trust out rather than connecting blind.
            if (target.Kind == OffsiteKind.Sftp && target.SftpHostKey.Length == 0)
            {
                OffsiteTestOk = false;
                OffsiteTestResult = "The SFTP server's host key isn't confirmed yet. Click Edit… and test the destination there first.";
                return;
            }
            TestingOffsite = true;
            OffsiteTestResult = "Testing…";
            try
            {
                string? problem = await OffsiteService.TestAsync(target);
                OffsiteTestOk = problem is null;
                OffsiteTestResult = problem is null
                    ? "Works: PostgresBackup wrote a test file to " + Where(target) + " and deleted it again." +
                      (target.Kind == OffsiteKind.Folder && target.Folder.StartsWith(@"\\", StringComparison.Ordinal)
                          ? " This test ran as you; scheduled backups run as the PostgresBackup service, so make sure this PC's computer account can write to the share too." : string.Empty)
                    : problem;
            }
            finally { TestingOffsite = false; }
        }

        public double IntervalHours     // every N hours, when not at a fixed time
        {
            get => _intervalHours;
            set { if (SetProperty(ref _intervalHours, value)) OnScheduleChanged(); }
        }
        public bool UseFixedTime        // at a fixed time, or every N hours
        {
            get => _useFixedTime;
            set { if (SetProperty(ref _useFixedTime, value)) OnScheduleChanged(); }
        }
        public int RunAtHour            // when at a fixed time : 0-23, or EveryHour
        {
            get => _runAtHour;
            set { if (SetProperty(ref _runAtHour, value)) OnScheduleChanged(); }
        }
        public int RunAtMinute { get => _runAtMinute; set => SetProperty(ref _runAtMinute, value); }

        /// <summary>What goes into <see cref="BackupJob.Schedule"/>.</summary>
        public BackupSchedule Schedule => !UseFixedTime ? BackupSchedule.Interval
            : RunAtHour == EveryHour ? BackupSchedule.Hourly
            : BackupSchedule.Daily;

        /// <summary>
        /// Every 24 hours or more counts as daily. Every 6 hours, or Hourly, counts as more than
        /// daily.
        /// </summary>
        public bool RunsMoreThanDaily => Schedule == BackupSchedule.Hourly ||
                                        (Schedule == BackupSchedule.Interval && IntervalHours < 24);
        public bool FrequentBackupsAllowed
        {
            get => _frequentBackupsAllowed;
            private set { if (SetProperty(ref _frequentBackupsAllowed, value)) OnPropertyChanged(nameof(NeedsLicense)); }
        }
        bool _frequentBackupsAllowed;
        /// <summary>
        /// Raised again from OnScheduleChanged and from the FrequentBackupsAllowed setter, because
        /// it depends on both.
        /// </summary>
        public bool NeedsLicense => RunsMoreThanDaily && !FrequentBackupsAllowed;

        /// <summary>Set by the dialog to open the unlock window.</summary>
        public Action<string>? RequestUnlock { get; set; }

        public void RefreshLicense() => FrequentBackupsAllowed = _ctx.License.FrequentBackupsAllowed;

        private void OnScheduleChanged()
        {
            OnPropertyChanged(nameof(Schedule));
            OnPropertyChanged(nameof(RunsMoreThanDaily));
            OnPropertyChanged(nameof(NeedsLicense));
        }

        public BackupJobEditModel(AppContext ctx)
        {
            _ctx = ctx;
            // The database may be left blank here.
            Database = new DatabasePicker(ctx.Service, ctx.Model.Connections, databaseRequired: false);

            BackupFolder = ctx.Model.DefaultBackupFolder;
            MaxFilesToKeep = ctx.Model.DefaultMaxFilesToKeep;
            IntervalHours = ctx.Model.DefaultIntervalHours;
            // Runs after the defaults above, so a new job starts on "Don't copy offsite".
            LoadOffsiteOptions();
            RefreshLicense();
        }

        /// <summary>Fills in the fields from an existing job.</summary>
        public void LoadFrom(BackupJob job)
        {
            Title = "Edit backup job";
            _jobId = job.Id;
            Name = job.Name;
            Database.Server = Database.Servers.FirstOrDefault(s => s.Id == job.ConnectionId);
            Database.DatabaseName = job.DatabaseName;
            BackupFolder = job.BackupFolder;
            MaxFilesToKeep = job.MaxFilesToKeep;
            KeepHourly = job.KeepHourly; KeepDaily = job.KeepDaily;
            KeepWeekly = job.KeepWeekly; KeepMonthly = job.KeepMonthly; KeepYearly = job.KeepYearly;
            IntervalHours = job.IntervalHours;
            // Every schedule type except Interval is shown as "at a fixed time". The hour then
            // tells Hourly apart from Daily.
            UseFixedTime = job.Schedule != BackupSchedule.Interval;
            // Hourly maps to the EveryHour entry. Other stored hours are clamped into 0-23 so they
            // always match an entry of HourOptions. For example, 25 becomes 23.
            RunAtHour = job.Schedule == BackupSchedule.Hourly ? EveryHour : Math.Clamp(job.RunAtHour, 0, 23);
            RunAtMinute = Math.Clamp(job.RunAtMinute, 0, 59);
            ShrinkWarningPercent = job.ShrinkWarningPercent;

            if (job.Offsite is { } copy)
            {
                OffsitePrefix = copy.Prefix;
                OffsiteKeepWeekly = copy.KeepWeekly;
                OffsiteKeepMonthly = copy.KeepMonthly;
                OffsiteKeepYearly = copy.KeepYearly;
                // A job can point at a destination that has since been deleted; then fall back to "Don't
                // copy offsite" and say so, rather than silently dropping the setting.
                OffsiteDestinationOption? match = OffsiteOptions.FirstOrDefault(o => o.Destination?.Id == copy.DestinationId);
                // Setting the property (not the field) clears OffsiteMissingNote and any old test
                // result. Prefix and keep counts are loaded first, so the preview raised here
                // already uses them.
                if (match is not null) SelectedOffsite = match;
                else OffsiteMissingNote = "This job's offsite destination has been deleted, so nothing is copied offsite. Choose another destination, or leave it off.";
            }
        }

        /// <summary>
        /// Presets for the first job after registering a server: daily at 02:00, seven daily and four weekly
        /// copies, and the server's default database unless that is the stock "postgres" one.
        /// </summary>
        public void SuggestFirstJob(DatabaseConnection server)
        {
            Title = "Your first backup job";
            UseFixedTime = true;
            RunAtHour = 2;
            RunAtMinute = 0;
            // The preset keeps copies by the daily and weekly counts below.
            MaxFilesToKeep = 0;
            KeepDaily = 7;
            KeepWeekly = 4;
            string target = server.DefaultDatabase;
            // On Supabase the user's data lives in the "postgres" database itself.
            string host = ConnectionStrings.Parse(server.ConnectionString).Host;
            // The default database is used unless it is blank, or it is "postgres" on a host that
            // isn't Supabase. For example, "postgres" on db.x.supabase.co is used, but "postgres"
            // on localhost is not.
            if (!string.IsNullOrWhiteSpace(target) &&
                (!target.Equals("postgres", StringComparison.OrdinalIgnoreCase) ||
                  host.Contains("supabase", StringComparison.OrdinalIgnoreCase)))
                Database.DatabaseName = target;
        }

        /// <summary>Writes the fields into the job that gets saved.</summary>
        public void ApplyTo(BackupJob job)
        {
            // A blank name becomes "Backup " plus the database name.
            job.Name = string.IsNullOrWhiteSpace(Name) ? $"Backup {Database.DatabaseName}" : Name;
            // With no server chosen, the saved connection id is empty rather than null.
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
            job.Offsite = BuildOffsite();
            job.IntervalHours = IntervalHours;
            job.Schedule = Schedule;
            // RunAtHour is only written for Daily, so the EveryHour sentinel never reaches the
            // saved job. Hourly and Interval jobs keep whatever hour they held before.
            if (Schedule == BackupSchedule.Daily) job.RunAtHour = RunAtHour;
            job.RunAtMinute = RunAtMinute;
            // Must stay last: the next run is computed from the job's schedule fields, which are
            // all set above.
            job.NextRun = BackupScheduler.ComputeNextRun(job, _ctx.License.FrequentBackupsAllowed);
        }
    }

    /// <summary>One entry of the destinations dropdown.</summary>
    public sealed class OffsiteDestinationOption : ViewModelBase
    {
        OffsiteDestination? _destination;
        public OffsiteDestinationOption(OffsiteDestination? destination) => _destination = destination;
        public OffsiteDestination? Destination { get => _destination; set { if (SetProperty(ref _destination, value)) OnPropertyChanged(nameof(Label)); } }
        /// <summary>
        /// A destination with a blank name is labelled by its summary instead.
        /// </summary>
        public string Label => Destination is null ? "Don't copy offsite"
                             : string.IsNullOrWhiteSpace(Destination.Name) ? Destination.Summary : Destination.Name;
        public override string ToString() => Label;
    }
}
