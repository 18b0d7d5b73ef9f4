// STAND-IN for the Windows service manager and the Recycle Bin, used by the desktop app on every
// other system. "Installing" or starting the background service runs the built service program
// (PostgresBackup.Service.dll, shipped beside the app) as a child process with the same data
// folder; stopping or removing it ends that process, and the state shown is that process's.
// As a service manager would, it keeps that state across app restarts in "service.pid" in the
// data folder: no file = not installed; a live process with the id it holds = running.
// Deleted backups are moved into a "trash" folder inside the data folder.
using System.Diagnostics;
using PostgresBackup.Core.Services;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Stubs;

public sealed class ServiceHostStandIn : IPlatform
{
    private readonly string _dataDirectory;

    public ServiceHostStandIn(string dataDirectory) => _dataDirectory = dataDirectory;

    private string PidFile => Path.Combine(_dataDirectory, "service.pid");

    private bool Installed => File.Exists(PidFile);

    /// <summary>The running service process the pid file names, or null.</summary>
    private Process? RunningService()
    {
        if (!Installed || !int.TryParse(File.ReadAllText(PidFile), out var id)) return null;
        try
        {
            var process = Process.GetProcessById(id);
            return process.HasExited ? null : process;
        }
        catch (ArgumentException) { return null; }
    }

    private static string ServiceDll => Path.Combine(System.AppContext.BaseDirectory, "PostgresBackup.Service.dll");

    public bool ServiceExeAvailable => File.Exists(ServiceDll);

    public string? LastServiceError { get; private set; }

    public BackgroundServiceState GetServiceState() =>
        !Installed ? BackgroundServiceState.NotInstalled
        : RunningService() is not null ? BackgroundServiceState.Running
        : BackgroundServiceState.Stopped;

    public Task<bool> InstallServiceAsync()
    {
        if (!Installed) File.WriteAllText(PidFile, "");
        return StartServiceAsync();
    }

    public Task<bool> StartServiceAsync()
    {
        if (RunningService() is not null) return Task.FromResult(true);
        try
        {
            var info = new ProcessStartInfo(Environment.ProcessPath ?? "dotnet") { UseShellExecute = false };
            // An app started through its own host runs the service with the shared dotnet host.
            if (!Path.GetFileNameWithoutExtension(info.FileName).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                info.FileName = "dotnet";
            info.ArgumentList.Add(ServiceDll);
            info.Environment[SettingsService.DataDirectoryVariable] = _dataDirectory;
            var service = Process.Start(info);
            File.WriteAllText(PidFile, service?.Id.ToString() ?? "");
            LastServiceError = null;
            return Task.FromResult(service is not null);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            LastServiceError = ex.Message;
            return Task.FromResult(false);
        }
    }

    /// <summary>Asks the service to stop as the service manager would, giving a running backup time to end.</summary>
    public async Task<bool> StopServiceAsync()
    {
        if (RunningService() is not { } service) return true;
        try
        {
            Process.Start("kill", ["-TERM", service.Id.ToString()])?.WaitForExit();
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await service.WaitForExitAsync(wait.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            service.Kill(entireProcessTree: true);
        }
        return true;
    }

    public async Task<bool> UninstallServiceAsync()
    {
        await StopServiceAsync();
        File.Delete(PidFile);
        return true;
    }

    public void MoveToTrash(string path)
    {
        var trash = Path.Combine(_dataDirectory, "trash");
        Directory.CreateDirectory(trash);
        var target = Path.Combine(trash, Path.GetFileName(path));
        if (File.Exists(target) || Directory.Exists(target))
            target = Path.Combine(trash, $"{Path.GetFileNameWithoutExtension(path)}.{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(path)}");
        if (Directory.Exists(path)) Directory.Move(path, target);
        else File.Move(path, target);
    }
}
