namespace PostgresBackup.Core.Models;

/// <summary>
/// Every setting has a default, so an instance made with no setters can be used as is.
/// </summary>
public class CloneOptions
{
    public bool CreateTargetDatabaseIfMissing { get; set; } = true;
    public bool WipeTargetBeforeRestore { get; set; } = false;
    public bool PreferPsqlTools { get; set; } = true;
    public int CopyBatchSize { get; set; } = 5000;
    public int RestoreJobs { get; set; } = 0;
    public string TempFolder { get; set; } = string.Empty;
    public string ExtraDumpArguments { get; set; } = string.Empty;
    public string ExtraRestoreArguments { get; set; } = string.Empty;
}
