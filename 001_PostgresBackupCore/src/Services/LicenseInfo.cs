namespace PostgresBackup.Core.Services;

/// <summary>The licence state kept in the data folder, shared by the app and the background service.</summary>
public sealed class LicenseInfo
{
    /// <summary>When the scheduling trial began (UTC): the first time this data folder was used.</summary>
    public DateTime TrialStartedUtc { get; set; }

    /// <summary>The code the licence server accepted; null until then.</summary>
    public string? UnlockCode { get; set; }

    public DateTime? ActivatedUtc { get; set; }

    /// <summary>The anonymous id of this install, see <see cref="InstallIdentity"/>.</summary>
    public string InstallId { get; set; } = string.Empty;
}

/// <summary>Who this install is: a stable anonymous id, made of URL-safe characters, sent with update checks.</summary>
public sealed class InstallIdentity
{
    public string InstallId { get; init; } = string.Empty;
}
