using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace PostgresBackup.Core.Services;

/// <summary>
/// Checks whether a newer release of the app is available, and downloads its installer.
///
/// 1.  It asks the small version manifest on the app's own site.
/// 2.  The manifest's version is compared with this build's <see cref="CurrentVersion"/>.
/// 3.  The installer the manifest points to is downloaded, verified against the
///     published checksum, and can then be started with <see cref="StartInstaller"/>.
///
/// Checks run at most once a day (see <see cref="IsCheckDue"/>).
/// </summary>
public sealed class UpdateService
{
    /// <summary>The installed version, e.g. "1.1.0".</summary>
    public string CurrentVersion { get; }

    /// <summary>
    /// The client used for every request. Defaults to the shared one; injected so
    /// tests can substitute their own.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Who this install is, or null when unknown. The check still works without one.
    /// </summary>
    private readonly InstallIdentity? _install;

    /// <summary>
    /// A null client means the shared one with its 20-second timeout. An injected client keeps
    /// whatever timeout it was built with.
    /// </summary>
    public UpdateService(string currentVersion, HttpClient? http = null, InstallIdentity? install = null)
    {
        CurrentVersion = currentVersion;
        _http = http ?? SharedClient;
        _install = install;
    }

    /// <summary>The manifest the app asks for what's out. A single small file.</summary>
    public static string ManifestUrl => LicenseService.SiteUrl + "/api/version";

    /// <summary>How long a successful check stays good before the next one is due.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>Between retries while the server keeps failing. Stops every tick from hammering it.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromHours(1);

    // The manifest URL with the version, the platform and, when known, the install id.
    public string CheckUrl => ManifestUrl + ReportQuery();

    /// <summary>
    /// Only the version is escaped. Platform is always letters, digits and a dash. The result
    /// starts with '?', which DownloadAsync strips before reusing it.
    /// </summary>
    private string ReportQuery() =>
        "?v=" + Uri.EscapeDataString(CurrentVersion)
              + "&os=" + Platform
              + (_install == null ? "" : "&id=" + _install.InstallId);

    /// <summary>
    /// Which build of the app this is: "win-x64", "win-arm64", "osx-arm64",
    /// "linux-x64" and so on — the same identifiers `dotnet publish -r` uses.
    /// </summary>
    public static string Platform =>
        (OperatingSystem.IsMacOS() ? "osx" : OperatingSystem.IsWindows() ? "win" : "linux")
        + "-" + (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64");

    /// <summary>
    /// The kind of installer each machine runs, and so the kind of file the
    /// manifest's download link has to end in.
    /// </summary>
    public static string InstallerExtension => OperatingSystem.IsMacOS() ? ".dmg" : ".exe";

    /// <summary>
    /// Starts an installer. On Windows the installer runs in its silent mode;
    /// elsewhere the file is handed to "open".
    /// </summary>
    public static void StartInstaller(string installerPath)
    {
        // The argument-list form passes the path as a single argument, so a temp path with spaces
        // isn't split apart.
        var info = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(installerPath, "/SILENT /SP- /NORESTART") { UseShellExecute = true }
            : new ProcessStartInfo("open", [installerPath]) { UseShellExecute = false };
        Process.Start(info);
    }

    /// <summary>Where "what's new" and "email me when there's an update" point.</summary>
    public static string ReleaseNotesUrl => LicenseService.SiteUrl + "/changelog";

    public static string EmailUpdatesUrl => LicenseService.SiteUrl + "/updates?from=app";

    /// <summary>
    /// Whether a fresh check should run. Kept a static pure function of the two
    /// timestamps and "now" so tests can drive it without waiting on the wall clock.
    /// </summary>
    /// <param name="nowUtc">The current UTC time, passed in so tests can fast-forward.</param>
    /// <param name="lastSuccessUtc">When we last got a real answer from the server, or null if never.</param>
    /// <param name="lastAttemptUtc">When we last asked, whatever the outcome, or null if never.</param>
    public static bool IsCheckDue(DateTime nowUtc, DateTime? lastSuccessUtc, DateTime? lastAttemptUtc)
    {
        // A recent success wins outright. After that, a recent attempt holds off retries. With a
        // success 30 hours ago and a failed try 20 minutes ago, nothing is due for another 40
        // minutes. A timestamp in the future gives a negative gap, so the check stays not due
        // until the clock catches up.
        if (lastSuccessUtc is { } ok && nowUtc - ok < CheckInterval) return false;
        if (lastAttemptUtc is { } tried && nowUtc - tried < RetryInterval) return false;
        return true;
    }

    /// <summary>
    /// A shared client, so the timeout below applies to every check.
    /// </summary>
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Web defaults match JSON property names case-insensitively and in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Asks the update server whether a newer version is out.
    ///
    /// Never throws into the caller (other than on cancellation): if the server can't
    /// be reached, or it answers with something that isn't a version manifest at all,
    /// the result carries a reason to show instead of an update.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CheckUrl);
            request.Headers.UserAgent.ParseAdd("PostgresBackup/" + CurrentVersion);
            using var response = await _http.SendAsync(request, ct);
            // A 404 or 500 throws HttpRequestException here, so it is reported as "couldn't
            // reach", just like a network failure.
            response.EnsureSuccessStatusCode();
            var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>(Json, ct);

            // Only an answer with a readable version counts.
            if (manifest == null || ParseVersion(manifest.Version) == null)
            {
                return new UpdateCheckResult(null, false,
                    "The update server sent an answer PostgresBackup doesn't understand.");
            }

            // The manifest is returned even when it isn't newer. IsNewer is false whenever
            // CurrentVersion itself doesn't parse.
            return new UpdateCheckResult(manifest, IsNewer(manifest.Version, CurrentVersion), null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Caller cancellation is filtered out above, so a TaskCanceledException reaching this
            // point comes from the client's timeout. A JsonException from a malformed body falls
            // to the second message.
            var reason = ex is HttpRequestException or TaskCanceledException
                ? "Couldn't reach the update server. Check your internet connection and try again."
                : "The update check failed: " + ex.Message;
            return new UpdateCheckResult(null, false, reason);
        }
    }

    /// <summary>
    /// Reads a version the way people write one: "v1.2", "1.2.3" and
    /// "1.2.3-beta-2" all parse. Anything after '+', '-' or a space is ignored, and
    /// only major, minor and build are kept.
    /// Returns null for a version that isn't one at all.
    /// </summary>
    public static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var trimmed = text.Trim().TrimStart('v', 'V');
        // Only the first separator counts: "1.2.3-beta-2" becomes "1.2.3", and "2 rc" becomes "2".
        var separator = trimmed.IndexOfAny(new[] { '+', '-', ' ' });
        if (separator >= 0) trimmed = trimmed[..separator];
        // System.Version needs at least two parts ("1.2"); pad one out rather than
        // rejecting a perfectly sensible "v2".
        if (!Version.TryParse(trimmed.Contains('.') ? trimmed : trimmed + ".0", out var parsed))
            return null;
        return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
    }

    /// <summary>True only when both versions parse and the first is strictly higher.</summary>
    public static bool IsNewer(string? candidate, string? current)
    {
        var candidateVersion = ParseVersion(candidate);
        var currentVersion = ParseVersion(current);
        return candidateVersion != null && currentVersion != null && candidateVersion > currentVersion;
    }

    /// <summary>
    /// The release notes the current version is missing, newest first.
    /// Entries that don't parse as versions are left out.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> NotesNewerThan(UpdateManifest manifest, string? current) =>
        (manifest.Releases ?? [])
            .Where(r => IsNewer(r.Version, current))
            .OrderByDescending(r => ParseVersion(r.Version))
            .ToList();

    /// <summary>
    /// Downloads the installer for a manifest into a folder of its own in the user's
    /// temp folder, reporting progress, and checks it against the SHA-256 the update
    /// server published before returning its path.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        var source = CheckDownloadUrl(manifest.Download);
        var expected = (manifest.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
        // A SHA-256 is 32 bytes, which is 64 hex characters. It is lowercased above so that a
        // checksum published in upper case still matches the lowercased digest below.
        if (expected.Length != 64 || !expected.All(Uri.IsHexDigit))
        {
            throw new UpdateException(
                "The update server didn't publish a valid checksum for this version, so it can't be verified.");
        }

        // The folder name is the same on every run, which is why the old files in it are cleared
        // first.
        var folder = Path.Combine(Path.GetTempPath(), "PostgresBackup-Update");
        Directory.CreateDirectory(folder);

        // Only one is ever worth keeping: the installer about to run.
        foreach (var old in Directory.EnumerateFiles(folder))
        {
            // A file still held open, such as an installer that is running, is left in place.
            try { File.Delete(old); } catch { /* best effort */ }
        }

        // CheckDownloadUrl has already rejected file names with invalid characters, so this path
        // stays inside the folder.
        var destination = Path.Combine(folder, Path.GetFileName(source.LocalPath));
        try
        {
            // The same report query the manifest check sends.
            var request = new UriBuilder(source) { Query = ReportQuery()[1..] }.Uri;
            using var message = new HttpRequestMessage(HttpMethod.Get, request);
            message.Headers.UserAgent.ParseAdd("PostgresBackup/" + CurrentVersion);
            using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // Redirects are followed, so the place the bytes actually came from must
            // still be the app's own site.
            if (response.RequestMessage?.RequestUri is { } arrived && !SameSite(arrived))
            {
                throw new UpdateException(
                    "The download was redirected away from the PostgresBackup website, so it was stopped.");
            }

            var total = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The file is hashed while it is written, in one pass. Both streams close before the
            // checksum comparison, so the handle is released by the time the catch deletes the
            // file.
            await using (var body = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write,
                             FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    // Progress is reported only when the length is known. The Min keeps the value
                    // at 1.0 if more bytes arrive than were announced.
                    if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total.Value));
                }
            }

            if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != expected)
            {
                // A file that doesn't match what was published never gets run; the
                // catch below deletes it before the error reaches the user.
                throw new UpdateException(
                    "The downloaded installer didn't match the checksum published on the website, so it was deleted. Please try again later.");
            }

            progress?.Report(1.0);
            return destination;
        }
        catch (Exception ex)
        {
            // Every failure removes the partial file, including cancellation. Cancellation and
            // UpdateException propagate unchanged; anything else is wrapped with a generic
            // message.
            TryDelete(destination);
            if (ex is UpdateException || ct.IsCancellationRequested) throw;
            throw new UpdateException(
                "Couldn't download the update. Check your internet connection and try again.", ex);
        }
    }

    /// <summary>
    /// The download link must come from our own site and must look like an
    /// installer, so a manifest pointing at some other page can't be used.
    /// </summary>
    private static Uri CheckDownloadUrl(string? download)
    {
        // TryCreate fails on null. The scheme must match exactly, so an http link is refused when
        // the site is https.
        if (!Uri.TryCreate(download, UriKind.Absolute, out var url) || !SameSite(url))
        {
            throw new UpdateException(
                "The update's download link doesn't point to the PostgresBackup website, so it wasn't used.");
        }

        var fileName = Path.GetFileName(url.LocalPath);
        // The extension check ignores case, so ".EXE" is accepted.
        if (!fileName.EndsWith(InstallerExtension, StringComparison.OrdinalIgnoreCase) ||
            fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new UpdateException(
                "The update's download link isn't an installer, so it wasn't used.");
        }
        return url;
    }

    /// <summary>
    /// The app's own site, with or without a leading www.
    /// </summary>
    private static bool SameSite(Uri url)
    {
        var site = new Uri(LicenseService.SiteUrl);
        return url.Scheme == site.Scheme
            && string.Equals(BareHost(url.Host), BareHost(site.Host), StringComparison.OrdinalIgnoreCase)
            && url.Port == site.Port;
    }

    private static string BareHost(string host) =>
        host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }
}
