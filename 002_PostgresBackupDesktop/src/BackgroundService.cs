using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>
/// Installs, removes and reports on PostgresBackup as a Windows service, which runs
/// scheduled backups in the background, starting with Windows.
/// </summary>
public static class BackgroundService
{
    public const string ServiceName = "PostgresBackup";
    private const string DisplayName = "PostgresBackup Scheduler";
    private const string Description =
        "Runs PostgresBackup's scheduled database backups in the background, starting with Windows.";

    /// <summary>
    /// The service executable ships in the same folder as the app.
    /// </summary>
    public static string ServiceExePath =>
        Path.Combine(System.AppContext.BaseDirectory, "PostgresBackup.Service.exe");

    /// <summary>The service executable shipped beside this app.</summary>
    public static bool ServiceExeAvailable => File.Exists(ServiceExePath);

    public static BackgroundServiceState GetState()
    {
        try
        {
            // Status is read here, inside the try, so a missing service is caught below rather
            // than at construction.
            using var controller = new ServiceController(ServiceName);
            // Paused and any other status fall through to Stopped.
            return controller.Status switch
            {
                ServiceControllerStatus.Running => BackgroundServiceState.Running,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending
                    => BackgroundServiceState.Starting,
                ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending
                    => BackgroundServiceState.Stopping,
                _ => BackgroundServiceState.Stopped,
            };
        }
        catch (InvalidOperationException)
        {
            // ServiceController.Status throws this when the service has never been
            // installed.
            return BackgroundServiceState.NotInstalled;
        }
    }

    /// <summary>
    /// Registers and starts the service. <c>start= delayed-auto</c> asks for a start
    /// shortly after boot. The failure actions restart a crashed service instead of
    /// leaving backups silently switched off.
    /// </summary>
    public static Task<bool> InstallAsync() => RunElevatedAsync(
        $"sc create {ServiceName} binPath= \"\\\"{ServiceExePath}\\\"\" start= delayed-auto DisplayName= \"{DisplayName}\"",
        $"sc description {ServiceName} \"{Description}\"",
        // Restart after a failure: after a minute twice, then after five minutes.
        // The failure count resets after a day.
        $"sc failure {ServiceName} reset= 86400 actions= restart/60000/restart/60000/restart/300000",
        $"sc start {ServiceName}"
    );

    public static Task<bool> StartAsync() => RunElevatedAsync($"sc start {ServiceName}");

    public static Task<bool> StopAsync() => RunElevatedAsync($"sc stop {ServiceName}");

    public static Task<bool> UninstallAsync() => RunElevatedAsync(
        $"sc stop {ServiceName}",
        $"sc delete {ServiceName}"
    );

    /// <summary>
    /// Runs <c>sc.exe</c> through the elevation prompt. These operations require
    /// administrator rights.
    /// </summary>
    private static async Task<bool> RunElevatedAsync(params string[] commands)
    {
        // "&" runs every command even when an earlier one fails, so one elevation prompt covers
        // them all and a failed stop does not block delete.
        var script = string.Join(" & ", commands);
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c " + script,
            Verb = "runas",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using var process = Process.Start(psi);
            if (process == null)
            {
                return false;
            }

            await process.WaitForExitAsync();
            // True means the commands ran to completion, not that sc succeeded; callers should
            // read GetState for the outcome.
            return true;
        }
        catch (System.ComponentModel.Win32Exception win32) when (win32.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the user answered No to the elevation prompt.
            return false;
        }
    }
}
