namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// The OS-level work the view models need: the background service's lifecycle, and the
/// recycle bin.
/// </summary>
public interface IPlatform
{
    /// <summary>Whether this PC has the background service's executable to install.</summary>
    bool ServiceExeAvailable { get; }

    /// <summary>Whether the service is installed, running, etc. — or why it cannot be checked.</summary>
    BackgroundServiceState GetServiceState();

    /// <summary>Installs the service. False when refused.</summary>
    Task<bool> InstallServiceAsync();

    /// <summary>Starts the service. False when refused or unavailable.</summary>
    Task<bool> StartServiceAsync();

    /// <summary>Stops the service. False when refused or unavailable.</summary>
    Task<bool> StopServiceAsync();

    /// <summary>Uninstalls the service. False when refused.</summary>
    Task<bool> UninstallServiceAsync();

    /// <summary>Sends a file or folder to the recycle bin rather than deleting it outright.</summary>
    void MoveToTrash(string path);

    /// <summary>
    /// What the last failing install/uninstall/start/stop attempt reported. Null where there is
    /// nothing more to say.
    /// </summary>
    string? LastServiceError => null;
}
