namespace PostgresBackup.Core.Offsite;

/// <summary>
/// Somewhere backups get copied to, e.g. a network folder or an S3/S3-compatible bucket. Upload and delete are by plain name
/// (no path), so the same pruning code works whatever the transport is.
/// </summary>
public interface IOffsiteStore
{
    /// <summary>
    /// The name is a plain file name with no path. bytesSent may be null, so it must be checked
    /// before progress is reported.
    /// </summary>
    Task UploadAsync(string localFile, string name, IProgress<long>? bytesSent, CancellationToken ct);
    Task DeleteAsync(string name, CancellationToken ct);
}
