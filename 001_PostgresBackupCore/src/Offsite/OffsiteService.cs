using System.Globalization;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Core.Offsite;

/// <summary>
/// Copies a finished backup file to an off-server place and handles
/// the copy's thinning: a grandfather-father-son tower — weekly, monthly, yearly —
/// with a separate count per level. A backup can qualify for several levels at
/// once; the remote copy is deleted once no level wants it any more, so with the
/// defaults the off-server set stays small.
/// </summary>
public sealed class OffsiteService
{
    private readonly SettingsService _settings;
    private readonly Logger _log;

    public OffsiteService(SettingsService settings, Logger log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// ISO 8601 week number (202621 = 2026, week 21), written so comparing with &gt; works.
    /// The year isn't always the calendar year (31 Dec 2025 is week 1 of 2026), so it
    /// uses GetYear rather than t.Year.
    /// </summary>
    private static long Week(DateTime t) => ISOWeek.GetYear(t) * 100 + ISOWeek.GetWeekOfYear(t);

    /// <summary>Calendar month number (202605 = May 2026).</summary>
    private static long Month(DateTime t) => t.Year * 100L + t.Month;

    /// <summary>
    /// Which levels a freshly taken backup qualifies for, given the copies that already
    /// exist. A level counts as covered when any existing copy already holds that role —
    /// that's what makes it "this week's/month's/year's copy" rather than today's one.
    /// Pure (no I/O, no clock) so the rule is testable on its own.
    /// </summary>
    public static Tiers TiersFor(OffsiteTarget target, DateTime takenAt, IEnumerable<OffsiteCopy> existing)
    {
        // Materialised once because each of the three level checks below walks the list.
        var copies = existing.ToList();
        // A level with a keep count of 0 or less never qualifies. Example: a weekly copy already
        // made in ISO week 202621 means a second backup that week is not weekly, though it may
        // still be the month's first.
        return new Tiers(
            target.KeepWeekly > 0 &&
                !copies.Any(c => c.Weekly && Week(c.BackupStartedAt) == Week(takenAt)),
            target.KeepMonthly > 0 &&
                !copies.Any(c => c.Monthly && Month(c.BackupStartedAt) == Month(takenAt)),
            target.KeepYearly > 0 &&
                !copies.Any(c => c.Yearly && c.BackupStartedAt.Year == takenAt.Year));
    }

    /// <summary>
    /// The merged thinning rule: walk the copies newest first and keep the first N of
    /// each role; what's left isn't wanted by any level any more and is deleted. A copy
    /// holding several roles still counts once (a set).
    /// </summary>
    public static List<OffsiteCopy> SelectExpired(OffsiteTarget target, IEnumerable<OffsiteCopy> copies)
    {
        // Newest first, so Take(N) keeps the N most recent copies of each role. A copy holding no
        // role is never kept and always expires.
        var newestFirst = copies.OrderByDescending(c => c.BackupStartedAt).ToList();
        var kept = new HashSet<OffsiteCopy>();
        void Keep(Func<OffsiteCopy, bool> role, int count)
        {
            foreach (var c in newestFirst.Where(role).Take(Math.Max(0, count)))
                kept.Add(c);
        }
        Keep(c => c.Weekly, target.KeepWeekly);
        Keep(c => c.Monthly, target.KeepMonthly);
        Keep(c => c.Yearly, target.KeepYearly);
        // Example: KeepWeekly 2 and three weekly copies; the oldest is returned unless a monthly
        // or yearly slot keeps it.
        return newestFirst.Where(c => !kept.Contains(c)).ToList();
    }

    /// <summary>What a finished offsite copy did, to put in the run report.</summary>
    public sealed record Outcome(string? Note, string? Warning);

    /// <summary>Which level(s) a new copy qualifies for. Any == at least one level still wants it.</summary>
    public readonly record struct Tiers(bool Weekly, bool Monthly, bool Yearly)
    {
        public bool Any => Weekly || Monthly || Yearly;

        public override string ToString()
        {
            var names = new List<string>(3);
            if (Weekly) names.Add("weekly");
            if (Monthly) names.Add("monthly");
            if (Yearly) names.Add("yearly");
            // All three levels read "weekly, monthly and yearly", one reads "weekly", and none
            // gives an empty string.
            return names.Count > 1
                ? string.Join(", ", names[..^1]) + " and " + names[^1]
                : string.Concat(names);
        }
    }

    /// <summary>
    /// Copies the just-finished backup to the job's destination, then makes room by
    /// deleting copies it no longer wants. Failures never throw: the backup itself
    /// succeeded, so the problem is reported and the next backup tries again —
    /// nothing is remembered about it.
    /// </summary>
    public async Task<Outcome> CopyAsync(BackupJob job, BackupRecord record,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var target = job.Offsite;
        // Having nothing to copy is not a problem, so there is no note and no warning.
        if (target is null || !target.IsEnabled || !record.Succeeded || !File.Exists(record.FilePath))
            return new Outcome(null, null);

        AppSettings current;
        // One settings snapshot supplies both the destinations and the existing copies used below.
        try { current = _settings.Load(); }
        catch (Exception ex)
        {
            return new Outcome(null, "The offsite copy was skipped: the settings couldn't be read (" +
                                     ex.Message + "). The next backup will try again.");
        }

        // A job on a shared destination copies to that destination's live settings —
        // editing the destination re-points every job that uses it. One that's gone has nowhere to go.
        OffsiteTarget resolved;
        try { resolved = Resolve(job.Offsite!, current.OffsiteDestinations); }
        catch (OffsiteException ex)
        {
            _log.Warn("Offsite", $"Job '{job.Name}': offsite copy not made: {ex.Message}");
            return new Outcome(null, "The offsite copy wasn't made: " + ex.Message);
        }

        var location = resolved.Location;

        // Only this job's copies at this exact location count, both for the levels and for
        // thinning. Copies recorded under another location are left alone here.
        var existing = current.OffsiteCopies.Where(c => c.JobId == job.Id && c.Location == location).ToList();
        var tiers = TiersFor(resolved, record.StartedAt, existing);
        // Every level already has its copy for this period, so nothing is uploaded and nothing is
        // thinned.
        if (!tiers.Any)
            return new Outcome(null, null);

        IOffsiteStore store;
        try { store = OffsiteStores.Create(resolved); }
        catch (OffsiteException ex)
        {
            _log.Warn("Offsite", $"Job '{job.Name}': offsite copy not made: {ex.Message}");
            return new Outcome(null, "The offsite copy wasn't made: " + ex.Message);
        }

        var name = NameFor(resolved, Path.GetFileName(record.FilePath));
        var size = new FileInfo(record.FilePath).Length;
        string? globalsName = null;
        try
        {
            progress?.Report($"Copying the {tiers} backup offsite…");
            // Large files report every few percent rather than per chunk (tens to
            // hundreds of callbacks otherwise; on a UI consumer hundreds of tiny marshals).
            // Band -1, so the first callback reports even below 5 percent.
            var lastReported = -5;
            var reporter = new Progress<long>(sent =>
            {
                // The percent is taken against the size read before the upload, and an empty file
                // counts as done. Example: 50 MB of 200 MB is 25. Only a move into another 5-point
                // band reports again, so 25 to 29 report once.
                var percent = size == 0 ? 100 : (int)(sent * 100 / size);
                if (percent / 5 == lastReported / 5) return;
                lastReported = percent;
                progress?.Report($"Copying offsite: {percent}% ({TrialSummary.FormatSize(sent)} of {TrialSummary.FormatSize(size)})");
            });
            await store.UploadAsync(record.FilePath, name, reporter, ct).ConfigureAwait(false);

            // Without the globals (roles and the like) a fresh server has to have them
            // recreated before any database can be restored into it — exactly the
            // server the off-server copy exists for.
            var globalsPath = record.GlobalsFilePath;
            if (globalsPath is not null && File.Exists(globalsPath))
            {
                globalsName = NameFor(resolved, Path.GetFileName(globalsPath));
                // The globals file goes up only after the main file succeeded, and without
                // progress.
                await store.UploadAsync(globalsPath, globalsName, null, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OffsiteException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            var reason = ex is OperationCanceledException ? "it was canceled" : ex.Message;
            _log.Warn("Offsite", $"Job '{job.Name}': offsite copy to {location} failed: {reason}");
            return new Outcome(null, $"The {tiers} offsite copy to {location} failed: {reason} The next backup will try again.");
        }

        var copy = new OffsiteCopy
        {
            JobId = job.Id, Location = location, Name = name, GlobalsName = globalsName,
            BackupStartedAt = record.StartedAt, CopiedAt = DateTime.Now, SizeBytes = size,
            Weekly = tiers.Weekly, Monthly = tiers.Monthly, Yearly = tiers.Yearly,
        };
        // The copy is recorded before any deletion, so a crash during thinning still leaves the
        // new copy in the settings.
        _settings.Update(s => s.OffsiteCopies.Add(copy));
        // This is display text only. For kinds other than Folder the path prefix is dropped and
        // only the file name follows the location.
        var placed = resolved.Kind == OffsiteKind.Folder
            ? Path.Combine(location, name)
            : location + "/" + Path.GetFileName(name);
        _log.Info("Offsite", $"Job '{job.Name}': copied the {tiers} backup to {placed}.");

        var note = $"Copied offsite as the {tiers} copy: {placed}.";

        // Thinning after a successful copy. Deleted only after the new copy exists:
        // losing the newest backup must never be preceded by losing the older ones —
        // if the process dies between upload and deletion, the next backup cleans up.
        var expired = SelectExpired(resolved, existing.Append(copy));
        var deleted = new List<string>();
        string? cleanupWarning = null;

        // Deletions run one at a time. A failure skips that copy and the loop goes on; only
        // cancellation stops it.
        foreach (var old in expired)
        {
            try
            {
                // The main file goes first. If the globals delete then fails, the record stays and
                // the next run deletes both again. A missing file is not a failure, so that retry
                // works.
                await store.DeleteAsync(old.Name, ct).ConfigureAwait(false);
                // The globals sidecar doesn't expire on its own schedule — it does with the
                // copy, or it lingers forever.
                if (old.GlobalsName is not null)
                    await store.DeleteAsync(old.GlobalsName, ct).ConfigureAwait(false);
                // Only a copy whose files were all deleted loses its record.
                deleted.Add(old.Id);
                _log.Info("Offsite", $"Job '{job.Name}': deleted old offsite copy {old.Name}.");
            }
            catch (Exception ex) when (ex is OffsiteException or OperationCanceledException)
            {
                // Cancel breaks out of the loop: no further blocking requests on an
                // already canceling run; the next backup picks up what's left.
                var why = ex is OperationCanceledException ? "it was canceled" : ex.Message;
                _log.Warn("Offsite", $"Job '{job.Name}': couldn't delete old offsite copy {old.Name}: {why}");
                // With several failures only the last reason reaches the report, though each one
                // is logged.
                cleanupWarning = "An old offsite copy couldn't be deleted (" + why + "); it will be tried again next time.";
                if (ex is OperationCanceledException)
                    break;
            }
        }

        // Only the copies whose delete went through leave the settings, by Id.
        if (deleted.Count > 0)
        {
            // Removal matches by Id inside the update rather than reusing the snapshot read at the
            // start.
            _settings.Update(s => s.OffsiteCopies.RemoveAll(c => deleted.Contains(c.Id)));
            note += deleted.Count == 1 ? " Deleted 1 older offsite copy." : $" Deleted {deleted.Count} older offsite copies.";
        }

        return new Outcome(note, cleanupWarning);
    }

    /// <summary>
    /// The destination a job copies to right now. A job that uses a shared destination
    /// gets that destination's live settings, so editing a destination re-points every
    /// job that uses it, while each job keeps its own retention and its own place in the
    /// thinning. A job with its own settings (no destination id) is returned unchanged.
    /// Throws <see cref="OffsiteException"/> when the job's destination has gone.
    /// </summary>
    public static OffsiteTarget Resolve(OffsiteTarget job, IEnumerable<OffsiteDestination> destinations)
    {
        // A null or empty id means the job carries its own settings.
        if (string.IsNullOrEmpty(job.DestinationId)) return job;
        var destination = destinations.FirstOrDefault(d => d.Id == job.DestinationId)
            ?? throw new OffsiteException("its offsite destination has been deleted. Edit the job and choose another one.");
        return destination.ToTarget(job);
    }

    /// <summary>The location-relative name for a file, honouring the target's path prefix.</summary>
    public static string NameFor(OffsiteTarget target, string fileName)
    {
        // SFTP's prefix is rooted at the login directory and an object key may itself
        // contain forward slashes, so both are joined with '/' rather than Path.Combine.
        switch (target.Kind)
        {
            case OffsiteKind.Folder:
                // FolderStore applies the folder itself, so the name stays the bare file name.
                return fileName;
            case OffsiteKind.Sftp:
                // A trailing slash is trimmed so it isn't doubled. Example: "backups/" and
                // "db.dump" give "backups/db.dump".
                return target.SftpFolder.Length == 0 ? fileName : target.SftpFolder.TrimEnd('/') + "/" + fileName;
            default:
                return target.NormalizedPrefix.Length == 0 ? fileName : target.NormalizedPrefix + "/" + fileName;
        }
    }

    /// <summary>Uploads a tiny file and removes it again; null on success, otherwise a short reason.</summary>
    public static async Task<string?> TestAsync(OffsiteTarget target, CancellationToken ct = default)
    {
        // A fresh GUID per test keeps the remote name from matching an existing file, which
        // FolderStore would refuse.
        var temp = Path.Combine(Path.GetTempPath(), $"postgresbackup-test-{Guid.NewGuid():N}.txt");
        try
        {
            await File.WriteAllTextAsync(temp, $"PostgresBackup offsite test, {DateTime.Now:u}. Safe to delete.", ct).ConfigureAwait(false);
            var store = OffsiteStores.Create(target);
            var name = NameFor(target, Path.GetFileName(temp));
            await store.UploadAsync(temp, name, null, ct).ConfigureAwait(false);
            // If this delete fails after the upload, the test reports that failure and the test
            // file may remain at the destination.
            await store.DeleteAsync(name, ct).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex) when (ex is OffsiteException or IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
        finally
        {
            // The local temp file is removed whatever happened, and a failure to delete it must
            // not replace the result.
            try { File.Delete(temp); } catch { }
        }
    }
}
