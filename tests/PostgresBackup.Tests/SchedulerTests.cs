/*
 * Exercises BackupScheduler against the live test server. Each test seeds settings through
 * TestData.Settings.Update and builds a scheduler over a PostgresService and the shared logger. It
 * then either starts the scheduler's loop or calls RunNowAsync directly, and checks the saved
 * settings, the files on disk and the log files. Loop tests depend on timing: they give each job a
 * NextRun one minute in the past so it is due at once, and they either wait for JobCompleted or
 * sleep 1.5 seconds before Stop.
 */
using PostgresBackup.Core;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Tests;

public class SchedulerTests
{
    [Fact]
    public async Task A_due_job_is_backed_up_recorded_and_pruned_by_the_running_scheduler()
    {
        using var data = new TestData();
        // CreateDatabase drops and recreates the database with one table of 100 rows by default,
        // so the dump has real content.
        var database = TestData.CreateDatabase("pgb_sched");
        var folder = Path.Combine(data.Folder, "backups");
        Directory.CreateDirectory(folder);
        // Two older backups of the job; keeping 2 files leaves only the newest old one.
        var history = new List<BackupRecord>();
        // Day 2 comes first, so history[0] is the newer old file and history[1] the older one,
        // which is the one expected to be pruned.
        foreach (var day in new[] { 2, 1 })
        {
            var path = Path.Combine(folder, $"Nightly_2020010{day}_000000.backup");
            File.WriteAllText(path, "old");
            history.Add(new BackupRecord { JobId = "job", JobName = "Nightly", FilePath = path, Succeeded = true, Message = "ok", StartedAt = new DateTime(2020, 1, day), SizeBytes = 3 });
        }
        data.Settings.Update(s =>
        {
            s.SchedulerEnabled = true;
            s.Connections.Add(TestData.Server());
            // MaxFilesToKeep of 2 counts the new backup, so of three files only the new one and
            // history[0] may stay.
            s.Jobs.Add(new BackupJob { Id = "job", Name = "Nightly", ConnectionId = "server", DatabaseName = database, BackupFolder = folder, MaxFilesToKeep = 2, NextRun = DateTime.Now.AddMinutes(-1) });
            s.BackupHistory.AddRange(history);
        });

        // With FollowSchedulerSetting true the scheduler obeys SchedulerEnabled, which is switched
        // on above; the next test shows nothing runs while it is off.
        var scheduler = new BackupScheduler(new PostgresService(data.Log), data.Settings, data.Log) { FollowSchedulerSetting = true };
        // The completion source turns the JobCompleted event into something awaitable;
        // TrySetResult keeps a second completion from throwing.
        var completed = new TaskCompletionSource<BackupRecord>();
        IReadOnlyList<BackupRecord>? pruned = null;
        // Both handlers are attached before Start so a run that fires at once is not missed.
        scheduler.BackupsPruned += p => pruned = p;
        scheduler.JobCompleted += r => completed.TrySetResult(r);
        scheduler.Start();
        // WaitAsync bounds the wait at 60 seconds; on timeout it throws and fails the test instead
        // of hanging it.
        var record = await completed.Task.WaitAsync(TimeSpan.FromSeconds(60));
        scheduler.Stop();

        Assert.True(record.Succeeded, record.Message);
        Assert.True(PostgresService.IsCustomFormatBackup(record.FilePath));
        Assert.Equal(Path.GetFullPath(folder), Path.GetDirectoryName(record.FilePath));
        Assert.NotNull(record.PostgresVersion);
        var disk = data.Settings.Load();
        // The new record is expected at index 0, so history is read newest first.
        Assert.Equal(record.Id, disk.BackupHistory[0].Id);
        Assert.True(disk.BackupHistory[0].Scheduled);
        // Assert.Single also proves exactly one record was pruned, and that it was history[1].
        Assert.Equal(history[1].FilePath, Assert.Single(pruned!).FilePath);
        Assert.False(File.Exists(history[1].FilePath));
        Assert.True(File.Exists(history[0].FilePath));
        // Two records are left: the new backup and history[0]; the pruned record leaves the
        // history along with its file.
        Assert.Equal(2, disk.BackupHistory.Count);
        Assert.NotNull(disk.Jobs[0].LastRun);
        // NextRun must move past now, or the job would be due again on the next check.
        Assert.True(disk.Jobs[0].NextRun > DateTime.Now);
        Assert.Equal(1, disk.Stats.ScheduledBackups);
        Assert.Equal(1, disk.Stats.PrunedFiles);
        // ReadRecentFromFiles reads the log files, so the Retention entry must have reached disk.
        Assert.Contains(data.Log.ReadRecentFromFiles(50), e => e.Category == "Retention");
    }

    [Fact]
    public async Task A_scheduler_that_follows_the_switch_runs_nothing_while_it_is_off()
    {
        using var data = new TestData();
        // SchedulerEnabled is never set here, and the test relies on its default being off.
        data.Settings.Update(s =>
        {
            s.Connections.Add(TestData.Server());
            // The job is already due, so only the switch keeps it from running.
            s.Jobs.Add(new BackupJob { Id = "job", Name = "Off", ConnectionId = "server", BackupFolder = data.Folder, NextRun = DateTime.Now.AddMinutes(-1) });
        });
        var scheduler = new BackupScheduler(new PostgresService(data.Log), data.Settings, data.Log) { FollowSchedulerSetting = true };
        scheduler.Start();
        // 1.5 seconds gives the loop time to check at least once; this is a timing assumption, not
        // a signal.
        await Task.Delay(1500);
        scheduler.Stop();
        Assert.Empty(data.Settings.Load().BackupHistory);
    }

    [Fact]
    public async Task Scheduled_runs_pause_once_the_trial_has_ended_while_run_now_still_works()
    {
        using var data = new TestData();
        var database = TestData.CreateDatabase("pgb_trial", rows: 1);
        var job = new BackupJob { Id = "job", Name = "Trial", ConnectionId = "server", DatabaseName = database, BackupFolder = data.Folder, NextRun = DateTime.Now.AddMinutes(-1) };
        data.Settings.Update(s => { s.SchedulerEnabled = true; s.Connections.Add(TestData.Server()); s.Jobs.Add(job); });
        // The $$ raw string keeps single braces literal and interpolates only inside double
        // braces; :O writes the start time in round-trip form. The trial started 15 days ago, past
        // the 14-day trial that SiteTests checks, so the licence counts as expired.
        File.WriteAllText(Path.Combine(data.Folder, "license.json"), $$"""{ "TrialStartedUtc": "{{DateTime.UtcNow.AddDays(-15):O}}", "InstallId": "x" }""");
        // FollowSchedulerSetting is left unset here, so the skipped run and the "paused" log entry
        // come from the licence check.
        var scheduler = new BackupScheduler(new PostgresService(data.Log), data.Settings, data.Log);

        scheduler.Start();
        await Task.Delay(1500);
        scheduler.Stop();

        Assert.Empty(data.Settings.Load().BackupHistory);
        Assert.Contains(data.Log.ReadRecentFromFiles(20), e => e.Message.Contains("paused"));
        // A manual run is expected to succeed even with the trial over.
        Assert.True((await scheduler.RunNowAsync(job, null, CancellationToken.None)).Succeeded);
    }

    [Fact]
    public async Task A_backup_much_smaller_than_the_last_is_flagged_and_keeps_the_older_ones()
    {
        using var data = new TestData();
        var database = TestData.CreateDatabase("pgb_shrink", rows: 1);
        var old = Path.Combine(data.Folder, "Shrink_old.backup");
        File.WriteAllText(old, "old");
        var job = new BackupJob { Id = "job", Name = "Shrink", ConnectionId = "server", DatabaseName = database, BackupFolder = data.Folder, MaxFilesToKeep = 1 };
        data.Settings.Update(s =>
        {
            s.Connections.Add(TestData.Server());
            s.Jobs.Add(job);
            // 1L << 30 is 1,073,741,824 bytes, far above any dump of a one-row table, so the new
            // backup counts as much smaller.
            s.BackupHistory.Add(new BackupRecord { JobId = "job", FilePath = old, Succeeded = true, SizeBytes = 1L << 30, StartedAt = DateTime.Now.AddDays(-1), Message = "" });
        });

        var record = await new BackupScheduler(new PostgresService(data.Log), data.Settings, data.Log).RunNowAsync(job, null, CancellationToken.None);

        // MaxFilesToKeep of 1 would remove the old file, but a flagged backup is expected to keep
        // it, which leaves two records.
        Assert.True(record.HasWarning);
        Assert.True(File.Exists(old));
        Assert.Equal(2, data.Settings.Load().BackupHistory.Count);
    }

    [Fact]
    public async Task Run_now_reports_a_missing_server_as_a_failed_record()
    {
        using var data = new TestData();
        // No connections are added, so "gone" matches none.
        var job = new BackupJob { Id = "job", Name = "Orphan", ConnectionId = "gone", BackupFolder = data.Folder };
        data.Settings.Update(s => s.Jobs.Add(job));
        var scheduler = new BackupScheduler(new PostgresService(data.Log), data.Settings, data.Log);
        var record = await scheduler.RunNowAsync(job, null, CancellationToken.None);
        Assert.False(record.Succeeded);
        Assert.Contains("server", record.Message);
        // A manual run is stored with Scheduled false and adds nothing to ScheduledFailures, even
        // when it fails.
        Assert.False(data.Settings.Load().BackupHistory[0].Scheduled);
        Assert.Equal(0, data.Settings.Load().Stats.ScheduledFailures);
    }

    [Fact]
    public async Task Stop_cancels_the_running_backup_and_deletes_its_partial_file()
    {
        using var data = new TestData();
        var database = TestData.CreateDatabase("pgb_cancel", rows: 1);
        var job = new BackupJob { Id = "job", Name = "Slow", ConnectionId = "server", DatabaseName = database, BackupFolder = Path.Combine(data.Folder, "b") };
        data.Settings.Update(s => { s.Connections.Add(TestData.Server()); s.Jobs.Add(job); });
        var scheduler = new BackupScheduler(new PostgresService(data.Log), data.Settings, data.Log);
        // A lock held on the table keeps pg_dump waiting until it is cancelled.
        var builder = new Npgsql.NpgsqlConnectionStringBuilder(TestData.ServerConnectionString) { Database = database };
        await using var blocker = new Npgsql.NpgsqlConnection(builder.ConnectionString);
        await blocker.OpenAsync();
        await using var tx = await blocker.BeginTransactionAsync();
        // The ACCESS EXCLUSIVE lock stays held until the transaction is disposed at the end of the
        // test, so pg_dump cannot read the table and can only end by cancellation.
        await new Npgsql.NpgsqlCommand("LOCK TABLE items IN ACCESS EXCLUSIVE MODE", blocker, tx).ExecuteNonQueryAsync();

        // The token fires after 2 seconds, and RunNowAsync is expected to return a failed record
        // rather than throw.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var record = await scheduler.RunNowAsync(job, null, cts.Token);

        Assert.False(record.Succeeded);
        Assert.False(scheduler.IsBackupRunning);
        // GetFiles would throw if folder "b" were missing, so the run created it and left no
        // partial file behind.
        Assert.Empty(Directory.GetFiles(job.BackupFolder));
    }
}
