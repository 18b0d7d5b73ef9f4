using System.Text.Json.Serialization;

namespace PostgresBackup.Core.Models;

public class BackupRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string JobId { get; set; } = string.Empty;
    public string JobName { get; set; } = string.Empty;
    public string ConnectionId { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string Format { get; set; } = "custom";
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public long SizeBytes { get; set; }

    public bool Succeeded { get; set; }
    public string Message { get; set; }

    /// <summary>
    /// Why a run that succeeded did not go entirely as asked.
    /// </summary>
    public string? Warning { get; set; }

    /// <summary>
    /// A warning on a failed record is ignored here and in StatusDetail.
    /// </summary>
    [JsonIgnore] public bool HasWarning => Succeeded && !string.IsNullOrEmpty(Warning);

    /// <summary>The warning, if there is one, followed by the message.</summary>
    [JsonIgnore] public string StatusDetail => HasWarning ? Warning + Environment.NewLine + Environment.NewLine + Message : Message;

    public bool Scheduled { get; set; }

    /// <summary>The server version the backup ran against, e.g. "16.4".</summary>
    public string? PostgresVersion { get; set; }

    /// <summary>The file for the cluster-wide objects beside the backup file; null when there is no backup file.</summary>
    [JsonIgnore]
    public string? GlobalsFilePath => string.IsNullOrWhiteSpace(FilePath) ? null : GlobalsPathFor(FilePath);

    /// <summary>
    /// E.g. "/b/Staging_20260601.backup" gives "/b/Staging_20260601.globals.sql". Only the last
    /// extension is replaced. A path with no directory part gives just the file name.
    /// </summary>
    public static string GlobalsPathFor(string backupPath) =>
        Path.Combine(Path.GetDirectoryName(backupPath) ?? string.Empty, Path.GetFileNameWithoutExtension(backupPath) + ".globals.sql");
}
