using System.Text.Json.Serialization;

namespace PostgresBackup.Core.Models;

/// <summary>
/// Stored in JSON by member name, so renaming a member stops saved settings from loading it.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OffsiteKind>))]
public enum OffsiteKind
{
    Folder,
    S3,
    AzureBlob,
    Sftp
}

/// <summary>
/// Copies of backups kept somewhere else, so a disk that dies doesn't take the copies too.
/// </summary>
public class OffsiteTarget
{
    /// <summary>The <see cref="OffsiteDestination"/> these settings came from, if any.</summary>
    public string? DestinationId { get; set; }

    public OffsiteKind Kind { get; set; }

    /// <summary>A folder path for <see cref="OffsiteKind.Folder"/>.</summary>
    public string Folder { get; set; } = string.Empty;

    /// <summary>E.g. <c>https://s3.us-east-005.backblazeb2.com</c>, <c>https://&lt;account&gt;.r2.cloudflarestorage.com</c>, <c>https://s3.wasabisys.com</c>, or blank for Amazon.</summary>
    public string S3Endpoint { get; set; } = string.Empty;
    public string S3Region { get; set; } = "us-east-1";
    public string S3Bucket { get; set; } = string.Empty;
    public string S3AccessKeyId { get; set; } = string.Empty;
    public string S3SecretAccessKey { get; set; } = string.Empty;

    /// <summary>The container's Shared Access Signature URL (it contains <c>?sv=…&amp;sig=…</c>) - the whole thing is the credential.</summary>
    public string AzureContainerSasUrl { get; set; } = string.Empty;

    public string SftpHost { get; set; } = string.Empty;
    /// <summary>
    /// Location leaves out the port when it is 22 or 0.
    /// </summary>
    public int SftpPort { get; set; } = 22;
    public string SftpUser { get; set; } = string.Empty;
    public string SftpPassword { get; set; } = string.Empty;
    public string SftpPrivateKeyPath { get; set; } = string.Empty;
    public string SftpPrivateKeyPassphrase { get; set; } = string.Empty;

    /// <summary>A subfolder or key prefix under the destination; empty puts the copies at its top.</summary>
    public string Prefix { get; set; } = string.Empty;

    /// <summary>The SFTP server's host key fingerprint, e.g. "sha256:…".</summary>
    public string SftpHostKey { get; set; } = string.Empty;

    /// <summary>How many to keep - one a week, one a month, one a year.</summary>
    public int KeepWeekly { get; set; } = 8;
    public int KeepMonthly { get; set; } = 12;
    /// <summary>
    /// Setting all three counts to zero makes IsEnabled false.
    /// </summary>
    public int KeepYearly { get; set; } = 5;

    /// <summary>Whether any copies are kept at all.</summary>
    [JsonIgnore]
    public bool IsEnabled => KeepWeekly > 0 || KeepMonthly > 0 || KeepYearly > 0;

    /// <summary>Where the copies go: the folder, or the bucket/container address - for the settings page and a job's log.</summary>
    [JsonIgnore]
    public string Location => Kind switch
    {
        OffsiteKind.Folder => Folder.Trim(),
        OffsiteKind.S3 => (string.IsNullOrWhiteSpace(S3Endpoint) ? "s3://" : S3Endpoint.Trim().TrimEnd('/') + "/") + S3Bucket.Trim() + PrefixPart,
        OffsiteKind.Sftp => "sftp://" + SftpUser.Trim() + "@" + SftpHost.Trim() + (SftpPort is 0 or 22 ? "" : $":{SftpPort}")
            + (SftpFolder.StartsWith('/') ? SftpFolder : "/~" + (SftpFolder.Length == 0 ? "" : "/" + SftpFolder)),
        _ => AzureContainerBase + PrefixPart
    };

    /// <summary>The prefix as an SFTP folder: forward slashes and no trailing slash, or "/" for the root.</summary>
    [JsonIgnore]
    public string SftpFolder
    {
        get
        {
            var p = Prefix.Trim().Replace('\\', '/');
            // E.g. "\backups\" gives "/backups", "/" stays "/", and blank gives "". Location shows
            // blank as "/~", "a/b" as "/~/a/b", and "/srv" as is.
            return p == "/" ? "/" : p.TrimEnd('/');
        }
    }

    /// <summary>The container URL without the SAS query string, as it's displayed.</summary>
    [JsonIgnore]
    public string AzureContainerBase
    {
        get
        {
            string s = AzureContainerSasUrl.Trim();
            int q = s.IndexOf('?');
            return (q < 0 ? s : s[..q]).TrimEnd('/');
        }
    }

    /// <summary>
    /// E.g. " \daily\db\ " gives "daily/db". A prefix of only slashes becomes empty.
    /// </summary>
    [JsonIgnore]
    public string NormalizedPrefix => Prefix.Trim().Replace('\\', '/').Trim('/');

    /// <summary>
    /// Either empty or the prefix with a single leading slash, e.g. "/daily/db".
    /// </summary>
    private string PrefixPart => NormalizedPrefix.Length == 0 ? string.Empty : "/" + NormalizedPrefix;
}

/// <summary>What the offsite log remembers about each copy made, for the retention to apply by name - e.g. "Staging_20260601_080000.backup".</summary>
public class OffsiteCopy
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string JobId { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>Its globals companion, when one was sent along with this copy.</summary>
    public string? GlobalsName { get; set; }

    /// <summary>When the backup this is a copy of was taken.</summary>
    public DateTime BackupStartedAt { get; set; }

    public DateTime CopiedAt { get; set; }
    public long SizeBytes { get; set; }
    public bool Weekly { get; set; }
    public bool Monthly { get; set; }
    public bool Yearly { get; set; }
}
