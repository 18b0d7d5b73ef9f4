/*
 * Drives MainViewModel and its window view models against the test server, with UiFakes filling in
 * and confirming windows. Start builds a fresh AppContext for each test, and ServerAndJob adds a
 * server and a job through the main window's own commands. Window callbacks run inline inside the
 * command and block on the window's async work, so that work has finished when ExecuteAsync
 * returns. Each check reads back both the view model and the settings saved on disk.
 */
using PostgresBackup.Core;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;
using PostgresBackup.Desktop.Mvvm;
using AppContext = PostgresBackup.Desktop.Mvvm.AppContext;

namespace PostgresBackup.Tests;

/// <summary>The desktop's view models, driven as the app drives them, against the test server.</summary>
public sealed class ViewModelTests : IDisposable
{
    /// <summary>
    /// TestData sets the data directory variable, so the AppContext made later in Start uses this
    /// test's folder.
    /// </summary>
    private readonly TestData _data = new();
    private readonly UiFakes _ui = new();

    public void Dispose() => _data.Dispose();

    /// <summary>The server fields as a user types them.</summary>
    private static bool TypeServer(ConnectionEditModel m)
    {
        // The host, port and credentials come from the test server's connection string; the
        // database is always "postgres". Returning true acts as the user pressing OK.
        var parts = ConnectionStrings.Parse(TestData.ServerConnectionString);
        m.Name = "Local";
        (m.Host, m.Port, m.Username, m.Password, m.Database) = (parts.Host, parts.Port, parts.Username, parts.Password, "postgres");
        return true;
    }

    private (MainViewModel Vm, AppContext Ctx) Start()
    {
        var ctx = new AppContext();
        return (new MainViewModel(ctx), ctx);
    }

    /// <summary>A server and a job on <paramref name="database"/>, added through the main window's commands.</summary>
    private async Task<(MainViewModel Vm, AppContext Ctx, BackupJob Job)> ServerAndJob(string database)
    {
        var (vm, ctx) = Start();
        _ui.ConnectionEdit = TypeServer;
        await vm.AddConnectionCommand.ExecuteAsync(null);
        _ui.BackupJobEdit = m =>
        {
            m.Name = "Nightly";
            m.Database.DatabaseName = database;
            m.BackupFolder = Path.Combine(_data.Folder, "backups");
            return true;
        };
        await vm.AddBackupJobCommand.ExecuteAsync(null);
        // Single also asserts the command added exactly one job.
        return (vm, ctx, vm.Jobs.Single());
    }

    [Fact]
    public async Task A_server_is_added_saved_and_tested()
    {
        var (vm, ctx) = Start();
        _ui.ConnectionEdit = TypeServer;

        await vm.AddConnectionCommand.ExecuteAsync(null);
        var server = Assert.Single(vm.Connections);
        await vm.TestConnectionCommand.ExecuteAsync(server);

        Assert.Equal("Local", Assert.Single(_data.Settings.Load().Connections).Name);
        Assert.True(server.IsValidated);
        // Shown entries begin with the dialog title, then the message.
        Assert.Contains(_ui.Shown, s => s.StartsWith("Connection test successful") && s.Contains("postgres"));
    }

    [Fact]
    public async Task A_job_runs_now_and_its_backup_is_restored_relocated_and_deleted()
    {
        var (vm, ctx, job) = await ServerAndJob(TestData.CreateDatabase("pgb_vm", rows: 30));
        // A job added through the edit window keeps the Interval schedule and has its NextRun set.
        Assert.Equal(BackupSchedule.Interval, job.Schedule);
        Assert.NotNull(job.NextRun);

        await vm.RunBackupNowCommand.ExecuteAsync(job);
        var record = Assert.Single(vm.BackupHistory);
        Assert.True(record.Succeeded, record.Message);
        Assert.Equal(record.Id, _data.Settings.Load().BackupHistory[0].Id);

        // The target is dropped first, so the restored count is exactly the 30 source rows.
        TestData.Sql("DROP DATABASE IF EXISTS pgb_vm_restored WITH (FORCE)");
        RestoreViewModel? restore = null;
        _ui.Restore = r => { restore = r; r.Target.Server = r.Target.Servers[0]; r.Target.DatabaseName = "pgb_vm_restored"; r.RestoreAsync().GetAwaiter().GetResult(); };
        await vm.RestoreBackupCommand.ExecuteAsync(record);
        Assert.True(restore!.ResultSucceeded, restore.ResultMessage);
        Assert.Equal(30L, Convert.ToInt64(TestData.Sql("SELECT count(*) FROM items", "pgb_vm_restored")));

        var moved = Path.Combine(_data.Folder, "moved");
        _ui.Relocate = r => { r.NewFolder = moved; return r.RelocateAsync().GetAwaiter().GetResult(); };
        // The synchronous Execute returns only after the Relocate callback has blocked on
        // RelocateAsync.
        vm.RelocateBackupCommand.Execute(record);
        Assert.Equal(Path.Combine(moved, Path.GetFileName(record.FilePath)), _data.Settings.Load().BackupHistory[0].FilePath);

        await vm.DeleteBackupCommand.ExecuteAsync(vm.BackupHistory[0]);
        Assert.Empty(vm.BackupHistory);
        Assert.Empty(_data.Settings.Load().BackupHistory);
        // Deleting goes through MoveToTrash, so exactly one path is recorded and that file is
        // gone.
        Assert.False(File.Exists(Assert.Single(_ui.Trashed)));
    }

    [Fact]
    public async Task A_database_is_cloned_from_the_clone_window()
    {
        var source = TestData.CreateDatabase("pgb_vm_src", rows: 12);
        TestData.Sql("DROP DATABASE IF EXISTS pgb_vm_clone WITH (FORCE)");
        var (vm, _) = Start();
        _ui.ConnectionEdit = TypeServer;
        await vm.AddConnectionCommand.ExecuteAsync(null);
        CloneViewModel? clone = null;
        _ui.Clone = c =>
        {
            clone = c;
            c.Source.DatabaseName = source;
            // Clone is not allowed while the target name is still empty.
            Assert.False(c.CanClone);
            c.Target.DatabaseName = "pgb_vm_clone";
            c.CloneAsync().GetAwaiter().GetResult();
        };

        await vm.CloneCommand.ExecuteAsync(null);

        Assert.True(clone!.Succeeded, clone.ResultMessage);
        Assert.Equal(12L, Convert.ToInt64(TestData.Sql("SELECT count(*) FROM items", "pgb_vm_clone")));
    }

    [Fact]
    public async Task A_target_that_cannot_be_checked_is_asked_about_before_it_is_overwritten()
    {
        var (vm, _) = Start();
        // The wrong password keeps the target from being checked, and ConfirmAnswer false declines
        // the overwrite, so the clone ends cancelled.
        _ui.ConnectionEdit = m => { TypeServer(m); m.Password = "wrong"; return true; };
        await vm.AddConnectionCommand.ExecuteAsync(null);
        _ui.ConfirmAnswer = false;
        CloneViewModel? clone = null;
        _ui.Clone = c => { clone = c; c.Source.DatabaseName = "postgres"; c.Target.DatabaseName = "pgb_vm_unchecked"; c.CloneAsync().GetAwaiter().GetResult(); };

        await vm.CloneCommand.ExecuteAsync(null);

        Assert.Equal("Clone cancelled.", clone!.ToolsInfo);
    }

    [Fact]
    public async Task The_log_filters_by_level_and_search()
    {
        var (vm, ctx) = Start();
        ctx.Logger.Info("Backup", "All good");
        ctx.Logger.Error("Restore", "It broke");

        // Two entries were logged and one is an error, hence "1 of 2".
        vm.LogLevelFilter = "Errors only";
        Assert.Equal("Showing 1 of 2 entries", vm.LogCountText);
        // The first option clears the level filter, so only the search narrows the list to the
        // Backup entry.
        vm.LogLevelFilter = vm.LogLevelOptions[0];
        vm.LogSearch = "good";
        Assert.Equal("Backup", Assert.IsType<LogEntry>(Assert.Single(((System.Collections.IEnumerable)vm.LogView).Cast<object>())).Category);
        await vm.ClearLogFiltersCommand.ExecuteAsync(null);
        Assert.False(vm.IsLogFiltered);
    }

    [Fact]
    public async Task The_scheduler_switch_starts_and_stops_the_apps_scheduler_and_is_saved()
    {
        var (vm, ctx) = Start();
        // Each toggle saves the switch to disk and starts or stops the context's scheduler.
        await vm.ToggleScheduleCommand.ExecuteAsync(null);
        Assert.True(vm.SchedulerRunning);
        Assert.True(ctx.Scheduler.IsRunning);
        Assert.True(_data.Settings.Load().SchedulerEnabled);

        await vm.ToggleScheduleCommand.ExecuteAsync(null);
        Assert.False(ctx.Scheduler.IsRunning);
        Assert.False(_data.Settings.Load().SchedulerEnabled);
    }

    [Fact]
    public async Task Getting_started_adds_a_server_and_a_job_and_takes_the_first_backup()
    {
        var database = TestData.CreateDatabase("pgb_first", rows: 3);
        var (vm, ctx) = Start();
        // A fresh data folder has no servers or jobs, so getting started is offered.
        Assert.True(vm.ShowGettingStarted);
        _ui.ConnectionEdit = TypeServer;
        _ui.BackupJobEdit = m =>
        {
            // The first job comes with suggested keep rules and a daily time.
            Assert.Equal((BackupSchedule.Daily, 7, 4), (m.Schedule, m.KeepDaily, m.KeepWeekly));
            m.Database.DatabaseName = database;
            m.BackupFolder = Path.Combine(_data.Folder, "first");
            return true;
        };

        // One command runs the server window, then the job window, then the first backup, and
        // turns the scheduler on.
        await vm.SetUpFirstBackupCommand.ExecuteAsync(null);

        Assert.True(Assert.Single(vm.BackupHistory).Succeeded);
        Assert.False(vm.ShowGettingStarted);
        Assert.True(ctx.Model.SchedulerEnabled);
        Assert.Contains(_ui.Shown, s => s.Contains("Your first backup is saved"));
        // Setup left the scheduler running, so it is stopped before the data folder is removed.
        ctx.Scheduler.Stop();
    }

    [Fact]
    public async Task A_saved_edit_keeps_the_run_times_the_service_wrote_meanwhile()
    {
        var (vm, ctx, job) = await ServerAndJob("postgres");
        // The run times are written straight to disk while the view model holds its own copy.
        // ctx.Save must keep them while still saving SchedulerEnabled.
        var ran = DateTime.Now.AddMinutes(1);
        _data.Settings.Update(s => { s.Jobs[0].LastRun = ran; s.Jobs[0].NextRun = ran.AddDays(1); });

        ctx.Model.SchedulerEnabled = true;
        ctx.Save();

        var saved = _data.Settings.Load();
        Assert.Equal(ran, saved.Jobs[0].LastRun);
        Assert.True(saved.SchedulerEnabled);
    }

    [Fact]
    public async Task The_unlock_window_reports_the_licence_servers_refusal()
    {
        using var site = new PostgresBackup.Stubs.SiteStandIn(Path.Combine(_data.Folder, "manifest.json"), TestData.FreePort());
        // This class does not clear the variable in Dispose, so the finally block does.
        Environment.SetEnvironmentVariable(LicenseService.SiteUrlVariable, site.Url);
        try
        {
            var (vm, ctx) = Start();
            UnlockViewModel? unlock = null;
            _ui.Unlock = u =>
            {
                unlock = u;
                u.Code = "ABCD-1234";
                ((AsyncRelayCommand)u.ActivateCommand).ExecuteAsync(null).GetAwaiter().GetResult();
            };
            // The synchronous Execute returns only after the Unlock callback has blocked on
            // activation.
            vm.OpenUnlockCommand.Execute(null);

            Assert.False(unlock!.Succeeded);
            Assert.Contains("not accepted", unlock.Message);
            Assert.True(vm.IsTrial);
        }
        finally
        {
            Environment.SetEnvironmentVariable(LicenseService.SiteUrlVariable, null);
        }
    }
}
