using PostgresBackup.Core;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Tests;

public class ScheduleRulesTests
{
    private static readonly DateTime Now = new(2026, 6, 1, 10, 20, 0);

    [Fact]
    public void Next_run_follows_each_schedule_kind()
    {
        var daily = new BackupJob { Schedule = BackupSchedule.Daily, RunAtHour = 2, RunAtMinute = 30 };
        Assert.Equal(new DateTime(2026, 6, 2, 2, 30, 0), BackupScheduler.ComputeNextRun(daily, false, Now));
        daily.RunAtHour = 23;
        Assert.Equal(new DateTime(2026, 6, 1, 23, 30, 0), BackupScheduler.ComputeNextRun(daily, false, Now));

        var hourly = new BackupJob { Schedule = BackupSchedule.Hourly, RunAtMinute = 15 };
        Assert.Equal(new DateTime(2026, 6, 1, 11, 15, 0), BackupScheduler.ComputeNextRun(hourly, true, Now));

        var interval = new BackupJob { Schedule = BackupSchedule.Interval, IntervalHours = 6, LastRun = Now.AddHours(-1) };
        Assert.Equal(Now.AddHours(5), BackupScheduler.ComputeNextRun(interval, true, Now));
        interval.LastRun = Now.AddDays(-3);
        Assert.Equal(Now, BackupScheduler.ComputeNextRun(interval, true, Now));
    }

    [Fact]
    public void Without_a_licence_a_frequent_job_waits_a_day_after_its_last_run()
    {
        var hourly = new BackupJob { Schedule = BackupSchedule.Hourly, RunAtMinute = 15, LastRun = Now.AddHours(-1) };
        Assert.Equal(new DateTime(2026, 6, 2, 9, 20, 0).AddMinutes(55), BackupScheduler.ComputeNextRun(hourly, false, Now));
        var interval = new BackupJob { Schedule = BackupSchedule.Interval, IntervalHours = 2, LastRun = Now.AddHours(-1) };
        Assert.Equal(Now.AddHours(23), BackupScheduler.ComputeNextRun(interval, false, Now));
    }

    private static BackupRecord Taken(DateTime at) => new() { JobId = "j", FilePath = $"/b/{at:yyyyMMddHH}.backup", Succeeded = true, StartedAt = at, Message = "" };

    [Fact]
    public void Retention_keeps_the_newest_files_and_the_newest_of_each_day()
    {
        var records = Enumerable.Range(0, 10).Select(i => Taken(Now.AddHours(-6 * i))).ToList();
        var failed = new BackupRecord { JobId = "j", Succeeded = false, StartedAt = Now.AddDays(-9), Message = "" };
        var job = new BackupJob { MaxFilesToKeep = 2, KeepDaily = 3 };

        var expired = RetentionPolicy.SelectExpired(job, records.Append(failed));

        // Kept: the 2 newest, plus the newest of 1 June, 31 May and 30 May.
        var kept = records.Except(expired).Select(r => r.StartedAt).ToList();
        Assert.Equal(new[] { Now, Now.AddHours(-6), Now.AddHours(-12), Now.AddHours(-36) }, kept);
        Assert.DoesNotContain(failed, expired);
        Assert.Empty(RetentionPolicy.SelectExpired(new BackupJob { MaxFilesToKeep = 0 }, records));
        Assert.Equal("Keep last 2, 3 daily", RetentionPolicy.Summarize(job));
    }

    [Fact]
    public void Connection_strings_are_read_in_both_forms()
    {
        var keyValue = ConnectionStrings.Parse("Host=db.example.com;Port=6543;Database=sales;Username=app;Password=p;SSL Mode=Require");
        Assert.Equal(("db.example.com", 6543, "sales", "app", "p"), (keyValue.Host, keyValue.Port, keyValue.Database, keyValue.Username, keyValue.Password));

        var uri = ConnectionStrings.Parse("postgresql://postgres.ref:s%40cret@aws-0.pooler.supabase.com:5432/postgres?sslmode=require");
        Assert.Equal(("aws-0.pooler.supabase.com", 5432, "postgres", "postgres.ref", "s@cret"), (uri.Host, uri.Port, uri.Database, uri.Username, uri.Password));
        Assert.Equal("require", uri.Options["sslmode"]);

        Assert.Equal(0, ConnectionStrings.Parse("postgres://u@host/db").Port);
        Assert.Equal("", ConnectionStrings.Parse("not a connection string").Host);
    }

    [Fact]
    public void Settings_round_trip_and_read_the_legacy_daily_time()
    {
        using var data = new TestData();
        data.Settings.Update(s =>
        {
            s.Jobs.Add(new BackupJob { Id = "j", Schedule = BackupSchedule.Hourly, Offsite = new OffsiteTarget { Kind = OffsiteKind.AzureBlob } });
            s.ShownNotices.Add(Notices.TrialEnded);
        });
        var loaded = data.Settings.Load();
        Assert.Equal(BackupSchedule.Hourly, loaded.Jobs[0].Schedule);
        Assert.Equal(OffsiteKind.AzureBlob, loaded.Jobs[0].Offsite!.Kind);
        Assert.Contains("\"Schedule\": \"Hourly\"", File.ReadAllText(data.Settings.SettingsPath));

        File.WriteAllText(data.Settings.SettingsPath, """{ "Jobs": [ { "Id": "old", "DailyRunTimeHours": 7.5 } ] }""");
        var legacy = data.Settings.Load().Jobs[0];
        Assert.Equal(("old", BackupSchedule.Daily, 7, 30), (legacy.Id, legacy.Schedule, legacy.RunAtHour, legacy.RunAtMinute));
    }

    [Fact]
    public void The_log_reads_both_processes_files_oldest_first()
    {
        using var data = new TestData();
        var service = new Logger(data.Settings.LogsDirectory, Logger.ServicePrefix);
        data.Log.Info("History", "first");
        Thread.Sleep(5);
        service.Warn("Service", "second\nline");
        Thread.Sleep(5);
        data.Log.Error("Backup", "third");

        var entries = data.Log.ReadRecentFromFiles(2);

        Assert.Equal(new[] { "second\nline", "third" }, entries.Select(e => e.Message));
        Assert.Equal(("Service", "Warning"), (entries[0].Source, entries[0].Level));
        Assert.NotEqual("Service", entries[1].Source);
    }
}
