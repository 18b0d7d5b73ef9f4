using System.Text.Json.Serialization;

namespace PostgresBackup.Core.Models;

/// <summary>
/// A place backups are copied to, saved by name so it stops being retyped: a folder, an S3 compatible bucket, an Azure Blob container, or
/// an SFTP server. The offsite settings of a job sit in <see cref="OffsiteTarget"/>, which a destination provides through <see cref="ToTarget"/>.
/// </summary>
public class OffsiteDestination
{
    /// <summary>
    /// FromTarget gives a new Id rather than reusing the target's DestinationId.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public OffsiteKind Kind { get; set; }

    public string Folder { get; set; } = string.Empty;
    public string S3Endpoint { get; set; } = string.Empty;
    public string S3Region { get; set; } = "us-east-1";
    public string S3Bucket { get; set; } = string.Empty;
    public string S3AccessKeyId { get; set; } = string.Empty;
    public string S3SecretAccessKey { get; set; } = string.Empty;
    public string AzureContainerSasUrl { get; set; } = string.Empty;
    public string SftpHost { get; set; } = string.Empty;
    public int SftpPort { get; set; } = 22;
    public string SftpUser { get; set; } = string.Empty;
    public string SftpPassword { get; set; } = string.Empty;
    public string SftpPrivateKeyPath { get; set; } = string.Empty;
    public string SftpPrivateKeyPassphrase { get; set; } = string.Empty;
    public string SftpHostKey { get; set; } = string.Empty;

    /// <summary>Where the destination points - a folder, an s3:// address, an Azure container or an sftp:// address.</summary>
    [JsonIgnore]
    public string Summary => ToTarget(null).Location;

    /// <summary>The name to pick it by, with where it points after it once there is one.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Summary : Name.Trim() + " (" + Summary + ")";

    /// <summary>
    /// The offsite settings this destination contributes to a job. Retention belongs to a job rather than a destination, so an existing
    /// job's counts are kept from wherever it was taken; without one the job gets the <see cref="OffsiteTarget"/> defaults.
    /// </summary>
    public OffsiteTarget ToTarget(OffsiteTarget? job)
    {
        // Every text field is trimmed except the password and passphrase, which are copied
        // exactly. The port is copied without the range check FromTarget applies. The prefix comes
        // from the job, or is empty without one.
        var target = new OffsiteTarget
        {
            DestinationId = Id,
            Kind = Kind,
            Folder = Folder.Trim(),
            S3Endpoint = S3Endpoint.Trim(),
            S3Region = string.IsNullOrWhiteSpace(S3Region) ? "us-east-1" : S3Region.Trim(),
            S3Bucket = S3Bucket.Trim(),
            S3AccessKeyId = S3AccessKeyId.Trim(),
            S3SecretAccessKey = S3SecretAccessKey.Trim(),
            AzureContainerSasUrl = AzureContainerSasUrl.Trim(),
            SftpHost = SftpHost.Trim(),
            SftpPort = SftpPort,
            SftpUser = SftpUser.Trim(),
            SftpPassword = SftpPassword,
            SftpPrivateKeyPath = SftpPrivateKeyPath.Trim(),
            SftpPrivateKeyPassphrase = SftpPrivateKeyPassphrase,
            SftpHostKey = SftpHostKey.Trim(),
            Prefix = job?.Prefix.Trim() ?? string.Empty
        };

        // Only the three counts are taken from the job. Without a job the target keeps the
        // OffsiteTarget defaults of 8, 12 and 5.
        if (job is not null)
        {
            target.KeepWeekly = job.KeepWeekly;
            target.KeepMonthly = job.KeepMonthly;
            target.KeepYearly = job.KeepYearly;
        }

        // A folder destination has no separate prefix, so the prefix becomes a subfolder of the folder.
        if (Kind == OffsiteKind.Folder)
        {
            // E.g. folder "D:\Offsite" and prefix "/nightly/db1/" give "D:\Offsite\nightly\db1" on
            // Windows.
            var prefix = target.NormalizedPrefix.Replace('/', Path.DirectorySeparatorChar);
            if (prefix.Length > 0 && target.Folder.Length > 0)
                target.Folder = Path.Combine(target.Folder, prefix);
            // Cleared even when the folder is empty, so a prefix with no folder is simply dropped.
            // Clearing it keeps the prefix from being applied twice.
            target.Prefix = string.Empty;
        }

        return target;
    }

    /// <summary>A destination with the same connection settings as the given target.</summary>
    public static OffsiteDestination FromTarget(OffsiteTarget t) => new()
    {
        Kind = t.Kind,
        Folder = t.Folder.Trim(),
        S3Endpoint = t.S3Endpoint.Trim(),
        S3Region = string.IsNullOrWhiteSpace(t.S3Region) ? "us-east-1" : t.S3Region.Trim(),
        S3Bucket = t.S3Bucket.Trim(),
        S3AccessKeyId = t.S3AccessKeyId.Trim(),
        S3SecretAccessKey = t.S3SecretAccessKey.Trim(),
        AzureContainerSasUrl = t.AzureContainerSasUrl.Trim(),
        SftpHost = t.SftpHost.Trim(),
        SftpPort = t.SftpPort is > 0 and < 65536 ? t.SftpPort : 22,
        SftpUser = t.SftpUser.Trim(),
        SftpPassword = t.SftpPassword,
        SftpPrivateKeyPath = t.SftpPrivateKeyPath.Trim(),
        SftpPrivateKeyPassphrase = t.SftpPrivateKeyPassphrase,
        SftpHostKey = t.SftpHostKey.Trim()
    };

    /// <summary>Whether this points at exactly where <paramref name="o"/> does, with the same credentials.</summary>
    public bool SameConnectionAs(OffsiteDestination o)
    {
        // Ordinal comparison is for bucket names, keys, users and host keys. The case-insensitive
        // one is for folders, endpoints, regions and hosts.
        static bool Eq(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.Ordinal);
        static bool EqI(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        // Destinations of different kinds never match, even with identical field values.
        if (Kind != o.Kind) return false;

        // Folders match regardless of trailing separators and case, e.g. "D:\Backups\" and
        // "d:\backups". Passwords and passphrases must match exactly, untrimmed. An unknown kind
        // never matches.
        return Kind switch
        {
            OffsiteKind.Folder => EqI(Folder.TrimEnd('\\', '/'), o.Folder.TrimEnd('\\', '/')),
            OffsiteKind.S3 => EqI(S3Endpoint.TrimEnd('/'), o.S3Endpoint.TrimEnd('/')) && EqI(S3Region, o.S3Region) && Eq(S3Bucket, o.S3Bucket)
                              && Eq(S3AccessKeyId, o.S3AccessKeyId) && Eq(S3SecretAccessKey, o.S3SecretAccessKey),
            OffsiteKind.AzureBlob => Eq(AzureContainerSasUrl, o.AzureContainerSasUrl),
            OffsiteKind.Sftp => EqI(SftpHost, o.SftpHost) && SftpPort == o.SftpPort && Eq(SftpUser, o.SftpUser) && SftpPassword == o.SftpPassword
                                && Eq(SftpPrivateKeyPath, o.SftpPrivateKeyPath) && SftpPrivateKeyPassphrase == o.SftpPrivateKeyPassphrase
                                && Eq(SftpHostKey, o.SftpHostKey),
            _ => false
        };
    }

    /// <summary>A default name, confirmed in the editor.</summary>
    public string SuggestName() => Kind switch
    {
        OffsiteKind.Folder => "Folder " + Folder.Trim(),
        OffsiteKind.S3 => (S3Endpoint.Contains("r2.cloudflarestorage", StringComparison.OrdinalIgnoreCase) ? "R2"
                           : S3Endpoint.Contains("backblaze", StringComparison.OrdinalIgnoreCase) ? "B2"
                           : S3Endpoint.Contains("wasabi", StringComparison.OrdinalIgnoreCase) ? "Wasabi" : "S3")
                          + " bucket " + S3Bucket.Trim(),
        OffsiteKind.AzureBlob => "Azure " + ToTarget(null).AzureContainerBase.Replace("https://", "").Replace(".blob.core.windows.net", ""),
        OffsiteKind.Sftp => "SFTP " + SftpUser.Trim() + "@" + SftpHost.Trim(),
        _ => "Offsite destination"
    };

    /// <summary>Why it can't be saved yet, or null when it can.</summary>
    public string? Problem()
    {
        // Checks run in order and the first failure is returned. For SFTP that means host and
        // user, then a password or key, then the host key.
        switch (Kind)
        {
            case OffsiteKind.Folder when Folder.Trim().Length == 0:
                return "Choose the folder for offsite copies.";
            case OffsiteKind.S3 when S3Bucket.Trim().Length == 0 || S3AccessKeyId.Trim().Length == 0 || S3SecretAccessKey.Trim().Length == 0:
                return "Fill in the bucket, access key ID and secret access key.";
            // This only looks for "sig=" anywhere in the text, case-sensitively. It does not parse
            // the URL.
            case OffsiteKind.AzureBlob when !AzureContainerSasUrl.Contains("sig=", StringComparison.Ordinal):
                return "Paste the container's whole SAS URL (it contains sig=…).";
            case OffsiteKind.Sftp when SftpHost.Trim().Length == 0 || SftpUser.Trim().Length == 0:
                return "Fill in the SFTP server and user name.";
            // The password is not trimmed here, so a password of only spaces counts as given.
            case OffsiteKind.Sftp when SftpPassword.Length == 0 && SftpPrivateKeyPath.Trim().Length == 0:
                return "Enter the SFTP password, or choose a private key file.";
            // A destination cannot be saved without a host key, even when everything else is
            // filled in.
            case OffsiteKind.Sftp when SftpHostKey.Trim().Length == 0:
                return "Click Test once, so PostgresBackup can confirm the SFTP server's host key.";
        }

        return null;
    }

    /// <summary>A shallow copy, for editing without touching the original.</summary>
    public OffsiteDestination Clone() => (OffsiteDestination)MemberwiseClone();
}
