using System.Diagnostics;
using System.Reflection;
using PostgresBackup.Core;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Service;

/// <summary>
/// Windows-service host for the backup scheduler. Every poll interval it re-reads the settings and mirrors
/// the scheduler on/off switch, and on stop it waits briefly for a running backup and kills leftover
/// tool processes. The service logs under the logger prefix "postgback-service".
/// </summary>
public sealed class SchedulerWorker : BackgroundService
{
    public const string ServiceName = "PostgresBackup";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = new SettingsService();
        var log = new Logger(settings.LogsDirectory, Logger.ServicePrefix);
        var scheduler = new BackupScheduler(new PostgresService(log), settings, log)
        {
            // Follow the scheduler on/off switch stored in the settings.
            FollowSchedulerSetting = true,
        };

        log.Info("Service", $"PostgresBackup service {Version} started (data: {settings.DataDirectory}).");
        log.Info("Tools", "Using " + PsqlTools.Describe() + ".");
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                bool enabled;
                try { enabled = settings.Load().SchedulerEnabled; }
                catch (Exception ex) { log.Warn("Service", "Could not read settings: " + ex.Message); enabled = scheduler.IsRunning; }

                if (enabled && !scheduler.IsRunning) scheduler.Start();
                else if (!enabled && scheduler.IsRunning) scheduler.Stop();

                // Cancellation throws here, which ends the loop through the
                // OperationCanceledException handler.
                await Task.Delay(PollInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) { /* normal stop */ }
        finally
        {
            if (scheduler.IsRunning) scheduler.Stop();
            // Give an in-flight backup up to 20 seconds to finish, then kill leftover tool processes.
            var sw = Stopwatch.StartNew();
            while (scheduler.IsBackupRunning && sw.Elapsed < TimeSpan.FromSeconds(20))
                await Task.Delay(200, CancellationToken.None);
            // Runs even if the 20-second wait expired with a backup still running, so that
            // backup's tools are killed.
            PsqlTools.KillAll();
            log.Info("Service", "PostgresBackup service stopped.");
        }
    }

    /// <summary>
    /// Strips build metadata after '+', so "1.2.0+abc" logs as "1.2.0"; a missing attribute logs
    /// "?".
    /// </summary>
    private static string Version =>
        (typeof(SchedulerWorker).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "?")
            .Split('+')[0];
}
