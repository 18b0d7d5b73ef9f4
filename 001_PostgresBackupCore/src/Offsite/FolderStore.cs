/*
 * Copies a local file into the configured folder under a given name, writing a ".partial" file
 * first and renaming it only after the last chunk is written. It also deletes named files from
 * that folder. I/O and access errors become OffsiteException, and any upload failure removes the
 * partial file before the error leaves.
 */
namespace PostgresBackup.Core.Offsite;

/// <summary>
/// A folder somewhere else on disk — a second drive, a USB disk, or an SMB share
/// to a NAS (a UNC path or a mapped drive).
/// </summary>
public sealed class FolderStore : IOffsiteStore
{
    private string _folder;
    public FolderStore(string folder) => _folder = folder;

    public async Task UploadAsync(string localFile, string name,
        IProgress<long>? bytesSent, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_folder))
            throw new OffsiteException("No offsite folder is set.");

        var target = Path.Combine(_folder, name);
        var partial = target + ".partial";

        try
        {
            // The name may contain subfolders, so the target's own parent directory is created.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // This OffsiteException isn't matched by the I/O filter below, so it reaches the bare
            // catch and is rethrown unchanged.
            if (File.Exists(target))
                throw new OffsiteException($"'{name}' is already in {_folder}.");

            // Written under a .partial name first, so an interrupted copy never looks finished.
            await using (var source = File.OpenRead(localFile))
            await using (var dest = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
            {
                var buffer = new byte[1 << 20];
                long sent = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await dest.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    sent += read;
                    // Reports the running total: two full 1 MiB reads report 1048576, then
                    // 2097152.
                    bytesSent?.Report(sent);
                }
            }
            // With overwrite off, a file that appeared at the target meanwhile makes Move throw
            // IOException.
            File.Move(partial, target, overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(partial);
            throw new OffsiteException("Couldn't write to " + _folder + ": " + ex.Message);
        }
        catch
        {
            TryDelete(partial);
            throw;
        }
    }

    public Task DeleteAsync(string name, CancellationToken ct)
    {
        var path = Path.Combine(_folder, name);
        try
        {
            // A missing file is not an error, so a repeated delete succeeds.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new OffsiteException("Couldn't delete " + path + ": " + ex.Message);
        }
        return Task.CompletedTask;
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed so cleanup never replaces the exception being handled.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
