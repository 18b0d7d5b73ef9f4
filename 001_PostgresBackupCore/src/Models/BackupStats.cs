namespace PostgresBackup.Core.Models;

/// <summary>
/// Running totals of a job's scheduled backups, updated as each one is recorded.
/// </summary>
public class BackupStats
{
    public int ScheduledBackups { get; set; }
    public int ScheduledFailures { get; set; }
    public long ScheduledBytes { get; set; }
    public DateTime? FirstScheduledBackup { get; set; }
    public DateTime? LastScheduledBackup { get; set; }
    public int PrunedFiles { get; set; }

    public void Record(BackupRecord record, int prunedFiles)
    {
        // Pruned files are counted even when the run failed.
        PrunedFiles += prunedFiles;

        if (!record.Succeeded)
        {
            ScheduledFailures++;
            return;
        }

        ScheduledBackups++;
        ScheduledBytes += record.SizeBytes;
        // Set once, from the first successful run's finish time. Failures never change the dates
        // or the byte total.
        FirstScheduledBackup ??= record.FinishedAt;
        LastScheduledBackup = record.FinishedAt;
    }
}
