using System.Globalization;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Core.Services;

/// <summary>
/// A job's keep rules: the newest <see cref="BackupJob.MaxFilesToKeep"/> backups, plus the newest
/// backup of each of the last so many hours, days, weeks, months and years. A backup that any rule
/// keeps stays; the rest of the job's backups expire.
/// </summary>
public static class RetentionPolicy
{
    /// <summary>"Keep last 7, 24 hourly, 7 daily", or "Keep everything" when no rule is set.</summary>
    public static string Summarize(BackupJob job)
    {
        var parts = new List<string>();
        if (job.MaxFilesToKeep > 0) parts.Add($"last {job.MaxFilesToKeep}");
        foreach (var (count, name) in Levels(job))
            if (count > 0) parts.Add($"{count} {name}");
        return parts.Count == 0 ? "Keep everything" : "Keep " + string.Join(", ", parts);
    }

    /// <summary>The long form of the retention settings.</summary>
    public static string Describe(BackupJob job)
    {
        var parts = new List<string>();
        if (job.MaxFilesToKeep > 0)
            parts.Add(job.MaxFilesToKeep == 1 ? "the newest backup" : $"the {job.MaxFilesToKeep} newest backups");
        foreach (var (count, name) in Levels(job))
            if (count > 0)
                parts.Add($"the newest backup of each of the last {(count == 1 ? "" : count + " ")}{Unit(name, count)}");
        if (parts.Count == 0) return "Every backup is kept; none is deleted automatically.";
        var list = parts.Count == 1 ? parts[0] : string.Join(", ", parts[..^1]) + " and " + parts[^1];
        return $"Keeps {list}. Older backups of this job are deleted after each run.";
    }

    /// <summary>
    /// The job's records whose backups no rule keeps any more. Only successful backups with a file
    /// count; with no rule set nothing expires. Walks newest first, so the backup just taken is
    /// always kept when any rule is set.
    /// </summary>
    public static List<BackupRecord> SelectExpired(BackupJob job, IEnumerable<BackupRecord> jobHistory)
    {
        var newestFirst = jobHistory
            .Where(r => r.Succeeded && !string.IsNullOrWhiteSpace(r.FilePath))
            .OrderByDescending(r => r.StartedAt)
            .ToList();
        if (job.MaxFilesToKeep <= 0 && Levels(job).All(l => l.Count <= 0))
            return new List<BackupRecord>();

        var kept = new HashSet<BackupRecord>(newestFirst.Take(Math.Max(0, job.MaxFilesToKeep)));
        void KeepNewestPer(Func<DateTime, long> period, int count)
        {
            // The first record seen for a period is its newest, since the list is newest first.
            foreach (var newest in newestFirst.GroupBy(r => period(r.StartedAt)).Take(Math.Max(0, count)))
                kept.Add(newest.First());
        }
        KeepNewestPer(t => t.Year * 1000000L + t.Month * 10000 + t.Day * 100 + t.Hour, job.KeepHourly);
        KeepNewestPer(t => t.Year * 10000L + t.Month * 100 + t.Day, job.KeepDaily);
        KeepNewestPer(t => ISOWeek.GetYear(t) * 100L + ISOWeek.GetWeekOfYear(t), job.KeepWeekly);
        KeepNewestPer(t => t.Year * 100L + t.Month, job.KeepMonthly);
        KeepNewestPer(t => t.Year, job.KeepYearly);
        return newestFirst.Where(r => !kept.Contains(r)).ToList();
    }

    private static (int Count, string Name)[] Levels(BackupJob job) =>
    [
        (job.KeepHourly, "hourly"), (job.KeepDaily, "daily"), (job.KeepWeekly, "weekly"),
        (job.KeepMonthly, "monthly"), (job.KeepYearly, "yearly"),
    ];

    private static string Unit(string level, int count) => (level, count == 1) switch
    {
        ("hourly", true) => "hour",
        ("hourly", false) => "hours",
        ("daily", true) => "day",
        ("daily", false) => "days",
        (_, true) => level[..^2],
        _ => level[..^2] + "s",
    };
}
