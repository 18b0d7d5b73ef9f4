/*
 * Copies files to an SFTP folder and deletes them from it with SSH.NET. Each operation opens its
 * own client in WithClientAsync. The connection goes ahead only when the fingerprint the server
 * presents matches the pinned SftpHostKey; the work then runs, and connection-type errors become
 * OffsiteException. ReadHostKeyAsync is the separate step that fetches a fingerprint to pin: it
 * connects, notes the key and refuses to trust it. An upload creates any missing folders, writes
 * to a ".partial" name, refuses to replace an existing file and then renames.
 */
using System.Net.Sockets;
using PostgresBackup.Core.Models;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace PostgresBackup.Core.Offsite;

/// <summary>
/// A folder on an SFTP server, logged into with a password or a private key. Copies only go to a
/// server that presents the pinned host key, so they can't be sent to an impostor; each file is
/// written under a ".partial" name and renamed when complete.
/// </summary>
public sealed class SftpStore : IOffsiteStore
{
    private readonly OffsiteTarget _target;

    public SftpStore(OffsiteTarget target) => _target = target;

    public async Task UploadAsync(string localFile, string name, IProgress<long>? bytesSent, CancellationToken ct)
    {
        await WithClientAsync(async client =>
        {
            await CreateFoldersAsync(client, name, ct).ConfigureAwait(false);
            // "nightly/sales.backup" is first written as "nightly/sales.backup.partial".
            var partial = name + ".partial";
            await using (var source = File.OpenRead(localFile))
            {
                // SSH.NET's running total of uploaded bytes is passed on as a long.
                var progress = bytesSent is null ? null : new Progress<UploadFileProgressReport>(r => bytesSent.Report((long)r.TotalBytesUploaded));
                await client.UploadFileAsync(source, partial, true, progress, ct).ConfigureAwait(false);
            }
            // The check comes after the upload, so an existing file is never replaced; the partial
            // copy is removed and the copy fails.
            if (await client.ExistsAsync(name, ct).ConfigureAwait(false))
            {
                await client.DeleteFileAsync(partial, ct).ConfigureAwait(false);
                throw new OffsiteException($"'{name}' is already on {_target.SftpHost}.");
            }
            await client.RenameFileAsync(partial, name, ct).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>A file that isn't there counts as deleted.</summary>
    public Task DeleteAsync(string name, CancellationToken ct) =>
        WithClientAsync(async client =>
        {
            if (await client.ExistsAsync(name, ct).ConfigureAwait(false))
                await client.DeleteFileAsync(name, ct).ConfigureAwait(false);
        }, ct);

    /// <summary>Connects once and returns the server's host key fingerprint as OpenSSH prints it, "SHA256:…".</summary>
    public static async Task<string> ReadHostKeyAsync(OffsiteTarget target, CancellationToken ct = default)
    {
        string? fingerprint = null;
        using var client = new SftpClient(new ConnectionInfo(target.SftpHost.Trim(), Port(target), target.SftpUser.Trim(), new NoneAuthenticationMethod(target.SftpUser.Trim())));
        // The handler records the fingerprint and then refuses it, so ConnectAsync fails once the
        // key has been seen.
        client.HostKeyReceived += (_, e) =>
        {
            fingerprint = "SHA256:" + e.FingerPrintSHA256;
            // Reading the key is all this is for; the login is not attempted.
            e.CanTrust = false;
        };
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (fingerprint is null && IsConnectionFailure(ex))
        {
            throw new OffsiteException($"Couldn't reach {target.SftpHost}: {ex.Message}");
        }
        catch (Exception ex) when (IsConnectionFailure(ex)) { }
        return fingerprint ?? throw new OffsiteException($"{target.SftpHost} presented no host key.");
    }

    private async Task WithClientAsync(Func<SftpClient, Task> work, CancellationToken ct)
    {
        // Without a pinned key no connection is attempted.
        if (string.IsNullOrWhiteSpace(_target.SftpHostKey))
            throw new OffsiteException("No host key is pinned for this server. Test the destination to read and accept its key.");

        string? presented = null;
        var trusted = false;
        // ToArray reads the private key before connecting, so a key that can't be read throws its
        // own OffsiteException, outside the try below.
        using var client = new SftpClient(new ConnectionInfo(_target.SftpHost.Trim(), Port(_target), _target.SftpUser.Trim(), Logins().ToArray()));
        client.HostKeyReceived += (_, e) =>
        {
            presented = "SHA256:" + e.FingerPrintSHA256;
            // The pin matches in two forms: "SHA256:" plus the fingerprint, compared ignoring
            // case, or the bare fingerprint, compared exactly.
            trusted = string.Equals(presented, _target.SftpHostKey.Trim(), StringComparison.OrdinalIgnoreCase)
                      || string.Equals(e.FingerPrintSHA256, _target.SftpHostKey.Trim(), StringComparison.Ordinal);
            e.CanTrust = trusted;
        };
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
            // The work runs inside the try, so errors of the listed types raised during the
            // transfer are wrapped too.
            await work(client).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsConnectionFailure(ex))
        {
            // A failure after a key that didn't match is reported as a key mismatch, not as a
            // plain connection error.
            if (presented is not null && !trusted)
                throw new OffsiteException($"{_target.SftpHost} presented the host key {presented}, not the pinned {_target.SftpHostKey}. If the server's key really changed, clear it and test again.");
            throw new OffsiteException($"SFTP to {_target.SftpHost}: {ex.Message}");
        }
    }

    private IEnumerable<AuthenticationMethod> Logins()
    {
        var user = _target.SftpUser.Trim();
        // The key login is offered before the password; when both are set, both are offered.
        if (!string.IsNullOrWhiteSpace(_target.SftpPrivateKeyPath))
        {
            PrivateKeyFile key;
            try
            {
                key = string.IsNullOrEmpty(_target.SftpPrivateKeyPassphrase)
                    ? new PrivateKeyFile(_target.SftpPrivateKeyPath.Trim())
                    : new PrivateKeyFile(_target.SftpPrivateKeyPath.Trim(), _target.SftpPrivateKeyPassphrase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SshException or ArgumentException)
            {
                throw new OffsiteException($"The private key {_target.SftpPrivateKeyPath} couldn't be read: {ex.Message}");
            }
            yield return new PrivateKeyAuthenticationMethod(user, key);
        }
        if (!string.IsNullOrEmpty(_target.SftpPassword))
            yield return new PasswordAuthenticationMethod(user, _target.SftpPassword);
    }

    /// <summary>Creates each missing folder of the name's path, relative to the login's home unless it starts with '/'.</summary>
    private static async Task CreateFoldersAsync(SftpClient client, string name, CancellationToken ct)
    {
        // [..^1] drops the file name: "a/b/f.backup" creates "./a" and then "./a/b", and
        // "/x/f.backup" skips the empty first segment and creates "/x".
        var folders = name.Split('/')[..^1];
        var path = name.StartsWith('/') ? "" : ".";
        foreach (var folder in folders.Where(f => f.Length > 0))
        {
            path = path + "/" + folder;
            if (!await client.ExistsAsync(path, ct).ConfigureAwait(false))
                await client.CreateDirectoryAsync(path, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An unset port (0) or one above 65535 falls back to 22.
    /// </summary>
    private static int Port(OffsiteTarget target) => target.SftpPort is > 0 and < 65536 ? target.SftpPort : 22;

    /// <summary>
    /// This list decides which errors become OffsiteException in both WithClientAsync and
    /// ReadHostKeyAsync; other exceptions pass through unchanged.
    /// </summary>
    private static bool IsConnectionFailure(Exception ex) =>
        ex is SshException or SocketException or IOException or TimeoutException or InvalidOperationException or ProxyException;
}
