using System.Text.Json.Serialization;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Core.Models;

/// <summary>
/// Stored in JSON by member name, so renaming a member stops saved settings from loading it.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BackupSchedule>))]
public enum BackupSchedule
{
    Interval,
    Daily,
    Hourly
}

public class BackupJob
{
    /// <summary>
    /// Each new job gets a fresh id; a stored id replaces it when settings are loaded.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ConnectionId { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public BackupSchedule Schedule { get; set; } = BackupSchedule.Interval;
    public double IntervalHours { get; set; } = 24;
    public int RunAtHour { get; set; } = 2;
    public int RunAtMinute { get; set; } = 0;

    // Read from older settings files that stored a daily run time as fractional hours; it is turned into a daily schedule on load.
    [JsonPropertyName("DailyRunTimeHours")]
    public double? LegacyDailyRunTimeHours
    {
        // Always reads as null, so the old fractional value is never carried forward; the schedule
        // fields hold it instead.
        get => null;
        set
        {
            // A missing or null value leaves the schedule as it is.
            if (value is not { } hours) return;

            // E.g. 7.5 hours gives 450 minutes, so 07:30; 24.0 gives 1440 minutes, hour 24 is
            // clamped to 23, so 23:00.
            var minutes = (int)Math.Round(hours * 60);
            Schedule = BackupSchedule.Daily;
            RunAtHour = Math.Clamp(minutes / 60, 0, 23);
            RunAtMinute = Math.Clamp(minutes % 60, 0, 59);
        }
    }
    public int MaxFilesToKeep { get; set; } = 7;
    public string BackupFolder { get; set; } = string.Empty;
    public int ShrinkWarningPercent { get; set; } = 50;
    public int KeepHourly { get; set; }
    public int KeepDaily { get; set; }
    public int KeepWeekly { get; set; }
    public int KeepMonthly { get; set; }
    public int KeepYearly { get; set; }
    public OffsiteTarget? Offsite { get; set; }
    public DateTime? NextRun { get; set; }
    public DateTime? LastRun { get; set; }

    /// <summary>Whether the job runs more than once a day.</summary>
    [JsonIgnore]
    public bool RunsMoreThanDaily => Schedule switch
    {
        BackupSchedule.Hourly => true,
        BackupSchedule.Interval => IntervalHours < 24,
        _ => false
    };

    /// <summary>
    /// E.g. an interval of 1.5 shows "Every 1.5 h", and 24 shows "Every 24 h".
    /// </summary>
    [JsonIgnore]
    public string ScheduleSummary => Schedule switch
    {
        BackupSchedule.Daily => $"Daily {RunAtHour:00}:{RunAtMinute:00}",
        BackupSchedule.Hourly => $"Hourly at :{RunAtMinute:00}",
        _ => $"Every {IntervalHours:0.##} h"
    };

    /// <summary>"Keep 24 hourly, 7 daily, 4 weekly, 12 monthly, 5 yearly"</summary>
    [JsonIgnore]
    public string RetentionSummary => RetentionPolicy.Summarize(this);

    /// <summary>The long form of the retention settings.</summary>
    [JsonIgnore]
    public string RetentionDescription => RetentionPolicy.Describe(this);
}
