using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Offsite;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>Editor for an offsite destination (both Add and Edit). Create it, edit it
/// the same way, then use it from backup jobs' offsite pickers.</summary>
public class OffsiteDestinationEditModel : ViewModelBase
{
    /// <summary>
    /// Identity copied from the source so Build keeps it; a new destination keeps whatever Id a
    /// fresh OffsiteDestination holds.
    /// </summary>
    private readonly string _id;
    private int _kindIndex;
    private string _offsiteTestResult;
    private bool _offsiteTestOk;
    private bool _testing;
    private string _name = string.Empty;

    /// <summary>
    /// The order must match the OffsiteKind values, because KindIndex and Kind convert by casting:
    /// position 0 is Folder, then S3, AzureBlob, Sftp.
    /// </summary>
    public IReadOnlyList<string> KindChoices { get; } = new[]
    {
        "Another folder or network share",
        "Amazon S3, Cloudflare R2 or other S3-compatible storage",
        "Azure Blob Storage container",
        "SFTP server"
    };

    private string _folder = string.Empty;
    private string _s3Endpoint = string.Empty;
    private string _s3Region = "us-east-1";
    private string _s3Bucket = string.Empty;
    private string _s3AccessKeyId = string.Empty;

    public string S3SecretAccessKey { get; set; } = string.Empty;
    private string _azureSasUrl = string.Empty;

    private string _sftpHost = string.Empty;
    private int _sftpPort = 22;
    private string _sftpUser = string.Empty;

    public string SftpPassword { get; set; } = string.Empty;
    private string _sftpPrivateKeyPath = string.Empty;

    public string SftpPrivateKeyPassphrase { get; set; } = string.Empty;
    private string _sftpHostKey = string.Empty;
    public OffsiteDestinationEditModel(OffsiteDestination source, IReadOnlyList<string> usedBy)
    {
        IsNew = source is null;
        UsedBy = usedBy;
        // A new destination starts as S3, so the editor opens on the S3 fields.
        var d = source ?? new OffsiteDestination { Kind = OffsiteKind.S3 };
        _id = d.Id;

        Title = IsNew ? "New offsite destination" : "Edit offsite destination";
        Name = d.Name;
        // The KindIndex setter clamps, so an out-of-range stored kind shows as the nearest choice
        // (e.g. 7 becomes 3).
        KindIndex = (int)d.Kind;
        Folder = d.Folder;
        S3Endpoint = d.S3Endpoint;
        S3Region = d.S3Region;
        S3Bucket = d.S3Bucket;
        S3AccessKeyId = d.S3AccessKeyId;
        S3SecretAccessKey = d.S3SecretAccessKey;
        AzureSasUrl = d.AzureContainerSasUrl;
        SftpHost = d.SftpHost;
        SftpPort = d.SftpPort;
        SftpUser = d.SftpUser;
        SftpPassword = d.SftpPassword;
        SftpPrivateKeyPath = d.SftpPrivateKeyPath;
        SftpPrivateKeyPassphrase = d.SftpPrivateKeyPassphrase;
        // Must stay after SftpHost and SftpPort: their setters clear the host key when they
        // change, so assigning it earlier would be wiped.
        SftpHostKey = d.SftpHostKey;
        OffsiteTestResult = null;
    }

    public bool IsNew { get; }
    public string Title { get; }
    public IReadOnlyList<string> UsedBy { get; }

    /// <summary>Note shown above the save buttons: editing a shared destination changes
    /// every job that copies there, so name them before you save. Empty (and hidden) when
    /// no other job uses it.</summary>
    public string UsageNote => UsedBy.Count switch
    {
        0 => null,
        1 => $"The job '{UsedBy[0]}' also copies here. Changes apply to it too.",
        _ => $"{UsedBy.Count} other jobs also copy here " +
             $"({string.Join(", ", UsedBy.Select(n => $"'{n}'"))}). Changes apply to them too."
    };

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    public int KindIndex
    {
        get => _kindIndex;
        set
        {
            // Clamped to 0..3. Nothing is raised when the value is unchanged. A kind switch drops
            // the old test result because it described another kind.
            if (!SetProperty(ref _kindIndex, System.Math.Clamp(value, 0, KindChoices.Count - 1))) return;
            OnPropertyChanged(nameof(IsFolder));
            OnPropertyChanged(nameof(IsS3));
            OnPropertyChanged(nameof(IsAzure));
            OnPropertyChanged(nameof(IsSftp));
            OffsiteTestResult = null;
        }
    }

    public OffsiteKind Kind => (OffsiteKind)KindIndex;
    public bool IsFolder => Kind == OffsiteKind.Folder;
    public bool IsS3 => Kind == OffsiteKind.S3;
    public bool IsAzure => Kind == OffsiteKind.AzureBlob;
    public bool IsSftp => Kind == OffsiteKind.Sftp;
    public string Folder { get => _folder; set => SetProperty(ref _folder, value); }
    public string S3Endpoint { get => _s3Endpoint; set => SetProperty(ref _s3Endpoint, value); }
    public string S3Region { get => _s3Region; set => SetProperty(ref _s3Region, value); }
    public string S3Bucket { get => _s3Bucket; set => SetProperty(ref _s3Bucket, value); }
    public string S3AccessKeyId { get => _s3AccessKeyId; set => SetProperty(ref _s3AccessKeyId, value); }
    public string AzureSasUrl { get => _azureSasUrl; set => SetProperty(ref _azureSasUrl, value); }
    public string SftpHost
    {
        get => _sftpHost;
        // A different host is a different server, so the trusted key no longer applies; an empty
        // key makes the next test fetch one.
        set { if (SetProperty(ref _sftpHost, value)) SftpHostKey = string.Empty; }
    }

    public int SftpPort
    {
        get => _sftpPort;
        // Clamped to 1..65535 (0 becomes 1, 70000 becomes 65535). A changed port also clears the
        // trusted key.
        set { if (SetProperty(ref _sftpPort, System.Math.Clamp(value, 1, 65535))) SftpHostKey = string.Empty; }
    }

    public string SftpUser { get => _sftpUser; set => SetProperty(ref _sftpUser, value); }
    public string SftpPrivateKeyPath { get => _sftpPrivateKeyPath; set => SetProperty(ref _sftpPrivateKeyPath, value); }
    /// <summary>
    /// Null becomes empty and spaces are trimmed, so TestAsync's Length check never meets null.
    /// </summary>
    public string SftpHostKey { get => _sftpHostKey; set => SetProperty(ref _sftpHostKey, value?.Trim() ?? string.Empty); }
    public string OffsiteTestResult { get => _offsiteTestResult; private set => SetProperty(ref _offsiteTestResult, value); }
    public bool OffsiteTestOk { get => _offsiteTestOk; private set => SetProperty(ref _offsiteTestOk, value); }
    public bool Testing { get => _testing; private set => SetProperty(ref _testing, value); }

    public OffsiteDestination Build()
    {
        // Passwords and passphrases are not trimmed, since spaces can belong to them. A blank
        // region falls back to us-east-1.
        var d = new OffsiteDestination
        {
            Id = _id,
            Name = Name.Trim(),
            Kind = Kind,
            Folder = Folder.Trim(),
            S3Endpoint = S3Endpoint.Trim(),
            S3Region = string.IsNullOrWhiteSpace(S3Region) ? "us-east-1" : S3Region.Trim(),
            S3Bucket = S3Bucket.Trim(),
            S3AccessKeyId = S3AccessKeyId.Trim(),
            S3SecretAccessKey = S3SecretAccessKey.Trim(),
            AzureContainerSasUrl = AzureSasUrl.Trim(),
            SftpHost = SftpHost.Trim(),
            SftpPort = SftpPort,
            SftpUser = SftpUser.Trim(),
            SftpPassword = SftpPassword,
            SftpPrivateKeyPath = SftpPrivateKeyPath.Trim(),
            SftpPrivateKeyPassphrase = SftpPrivateKeyPassphrase,
            SftpHostKey = SftpHostKey
        };
        // Secrets for other kinds are blanked so switching kind does not keep unused credentials.
        // Plain fields such as host or bucket are kept.
        if (d.Kind != OffsiteKind.S3) d.S3SecretAccessKey = string.Empty;
        if (d.Kind != OffsiteKind.AzureBlob) d.AzureContainerSasUrl = string.Empty;
        if (d.Kind != OffsiteKind.Sftp)
        {
            d.SftpPassword = string.Empty;
            d.SftpPrivateKeyPassphrase = string.Empty;
        }
        // Checked after the trim, so a name of only spaces is also replaced by SuggestName.
        if (d.Name.Length == 0) d.Name = d.SuggestName();
        return d;
    }

    /// <summary>First field to fix before a save (descriptive, mirrors the job rule), or
    /// null when Save may proceed.</summary>
    public string Problem() => Build().Problem();

    /// <summary>Connects to the destination without saving it: writes a test file at the top
    /// level and deletes it, then reports success or the exact error (bad keys, missing
    /// permission, wrong bucket...).</summary>
    public async Task TestAsync()
    {
        // Test exactly what Save would store (same trims and folder rules as the store), so
        // a destination that tests OK behaves the way it was tested in backup jobs.
        var target = Build().ToTarget(null);
        Testing = true;
        OffsiteTestResult = "Testing…";
        try
        {
            // First connection to an unknown SSH server: fetch its host key now, so this
            // test proves the whole setup and the saved destination can prepare later
            // (offsite copies run as the Windows service, where read-only fetching inside
            // a job would have to re-trust an unknown server every time). The host key is
            // not a secret, and it survives new passwords or keys; replacing an
            // already-trusted key stays manual.
            string newHostKey = null;
            // A fetch happens only when no key is stored yet; an already-trusted key is never
            // replaced here.
            if (target.Kind == OffsiteKind.Sftp && target.SftpHostKey.Length == 0)
            {
                try { newHostKey = await SftpStore.ReadHostKeyAsync(target); }
                catch (OffsiteException ex)
                {
                    // A failed fetch ends the test here; the finally block still resets Testing.
                    OffsiteTestOk = false;
                    OffsiteTestResult = ex.Message;
                    return;
                }

                // The test runs against the fetched key on the target copy. The model takes the
                // key only after the test.
                target.SftpHostKey = newHostKey;
            }
            var problem = await OffsiteService.TestAsync(target);
            OffsiteTestOk = problem == null;
            // Kept even when the test fails, so a retry does not fetch the key again.
            if (newHostKey != null) SftpHostKey = newHostKey;
            var keyNote = newHostKey == null
                ? string.Empty
                : $" The server's host key {newHostKey} is now trusted; check it matches the server's (ssh-keygen -l -f on its host key). " +
                  "If it ever changes, offsite copies stop until you test again.";
            // The top-level hint is added only for failed S3, Azure and SFTP tests. The
            // service-account hint is added only for a successful folder test on a \\ share path.
            OffsiteTestResult = problem != null
                ? problem + ((target.Kind is OffsiteKind.S3 or OffsiteKind.AzureBlob or OffsiteKind.Sftp)
                    ? " (This test writes at the top level. If the credentials only allow a job's " +
                      "folder, test from that job instead.)"
                    : string.Empty) + keyNote
                : $"Works: PostgresBackup wrote a test file to {target.Location} and deleted it again." + keyNote
                  + (target.Kind == OffsiteKind.Folder && target.Folder.StartsWith("\\\\", System.StringComparison.Ordinal)
                    ? " This test ran as you; scheduled backups run as the PostgresBackup service, " +
                      "so make sure this PC's computer account can write to the share too."
                    : string.Empty);
        }
        finally
        {
            Testing = false;
        }
    }
}
