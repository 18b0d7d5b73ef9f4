using System.Text.Json;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Core.Services;

/// <summary>
/// Loads and saves the settings file that the desktop app and the background service share, and
/// knows where the data folder, the logs and the settings live. Every read goes to the disk, because
/// the other process may have written the file since.
/// </summary>
public sealed class SettingsService
{
    /// <summary>The environment variable that points the app, the service and tests at another data folder.</summary>
    public const string DataDirectoryVariable = "POSTGRESBACKUP_DATA";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public SettingsService()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(DataDirectoryVariable);
        // The service runs under its own account on Windows, so the default there is machine-wide.
        DataDirectory = !string.IsNullOrWhiteSpace(fromEnvironment)
            ? Path.GetFullPath(fromEnvironment)
            : Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PostgresBackup");
    }

    public string DataDirectory { get; }
    public string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public string LogsDirectory => Path.Combine(DataDirectory, "logs");

    /// <summary>Reads the file as it is on disk now; a missing file gives the defaults. Throws when the file can't be read.</summary>
    public AppSettings Load()
    {
        if (!File.Exists(SettingsPath)) return new AppSettings();
        using var stream = new FileStream(SettingsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return JsonSerializer.Deserialize<AppSettings>(stream, Json) ?? new AppSettings();
    }

    /// <summary>
    /// Reads the current file, applies the change and writes it back, holding a lock that the other
    /// process honours too, so neither loses what the other wrote in between.
    /// </summary>
    public void Update(Action<AppSettings> change)
    {
        using var _ = AcquireLock();
        var settings = Load();
        change(settings);
        Write(settings);
    }

    /// <summary>Writes the whole document under the same lock as <see cref="Update"/>.</summary>
    public void Save(AppSettings settings)
    {
        using var _ = AcquireLock();
        Write(settings);
    }

    /// <summary>Written to a temporary file first and then swapped in, so a reader never sees half a file.</summary>
    private void Write(AppSettings settings)
    {
        Directory.CreateDirectory(DataDirectory);
        var temp = SettingsPath + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        File.Move(temp, SettingsPath, overwrite: true);
    }

    /// <summary>An exclusively opened lock file beside the settings; another process waits for it for up to 30 seconds.</summary>
    private FileStream AcquireLock()
    {
        Directory.CreateDirectory(DataDirectory);
        var path = Path.Combine(DataDirectory, "settings.lock");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(25);
            }
        }
    }
}
