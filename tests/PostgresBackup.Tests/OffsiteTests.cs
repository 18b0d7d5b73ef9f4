using System.Security.Cryptography;
using System.Text;
using PostgresBackup.Core;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Offsite;

namespace PostgresBackup.Tests;

/// <summary>
/// Offsite copies against the local servers .ci/run starts: moto (S3), Azurite (Azure Blob) and
/// OpenSSH (SFTP), each on 127.0.0.1.
/// </summary>
public class OffsiteTests
{
    /// <summary>
    /// An unset variable falls back to the address .ci/run uses.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;
    private static readonly string S3Endpoint = Env("POSTGRESBACKUP_TEST_S3", "http://127.0.0.1:5000");
    private static readonly string AzureAccount = Env("POSTGRESBACKUP_TEST_AZURE", "http://127.0.0.1:10000/devstoreaccount1");
    private static readonly string SftpKey = Env("POSTGRESBACKUP_TEST_SFTP_KEY", "/tmp/pgb-sftp/id_ed25519");
    private static readonly string SftpHome = Env("POSTGRESBACKUP_TEST_SFTP_HOME", "/home/pgbsftp");
    private static readonly HttpClient Http = new();

    private static (BackupJob Job, BackupRecord Record) Backup(TestData data, OffsiteTarget target, DateTime takenAt)
    {
        // The name carries the time taken, so two backups of different times get different files
        // and offsite names.
        var file = Path.Combine(data.Folder, $"Nightly_{takenAt:yyyyMMdd_HHmmss}.backup");
        // The content carries the time too, so a read-back proves which backup arrived.
        File.WriteAllText(file, "PGDMP backup " + takenAt);
        var job = new BackupJob { Id = "job", Name = "Nightly", Offsite = target };
        return (job, new BackupRecord { JobId = "job", FilePath = file, StartedAt = takenAt, Succeeded = true, Message = "" });
    }

    private static OffsiteTarget S3(string bucket) => new()
    {
        Kind = OffsiteKind.S3, S3Endpoint = S3Endpoint, S3Bucket = bucket, S3AccessKeyId = "test", S3SecretAccessKey = "test", Prefix = "daily",
        KeepWeekly = 1, KeepMonthly = 0, KeepYearly = 0,
    };

    [Fact]
    public async Task A_backup_run_copies_to_a_folder_and_reports_it()
    {
        using var data = new TestData();
        var database = TestData.CreateDatabase("pgb_offsite", rows: 5);
        var offsiteFolder = Path.Combine(data.Folder, "offsite");
        var job = new BackupJob { Id = "job", Name = "Nightly", ConnectionId = "server", DatabaseName = database, BackupFolder = Path.Combine(data.Folder, "b"),
            Offsite = new OffsiteTarget { Kind = OffsiteKind.Folder, Folder = offsiteFolder } };
        data.Settings.Update(s => { s.Connections.Add(TestData.Server()); s.Jobs.Add(job); });

        var record = await new BackupScheduler(new PostgresService(data.Log), data.Settings, data.Log).RunNowAsync(job, null, CancellationToken.None);

        Assert.True(record.Succeeded, record.Message);
        Assert.Contains("Copied offsite", record.Message);
        Assert.True(File.Exists(Path.Combine(offsiteFolder, Path.GetFileName(record.FilePath))));
        Assert.Equal(Path.GetFileName(record.FilePath), Assert.Single(data.Settings.Load().OffsiteCopies).Name);
    }

    /// <summary>A signed GET, since the bucket's objects are private.</summary>
    private static async Task<HttpResponseMessage> S3Get(string bucket, string key)
    {
        var uri = new Uri($"{S3Endpoint}/{bucket}/{key}");
        var now = DateTime.UtcNow;
        // The signed headers must equal those sent; x-amz-date is taken from this dictionary for
        // both. host is signed but not added, since HttpClient sends it from the URI.
        var headers = new Dictionary<string, string> { ["host"] = uri.Authority, ["x-amz-content-sha256"] = AwsSigV4.EmptyPayloadHash, ["x-amz-date"] = AwsSigV4.AmzDate(now) };
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Add("x-amz-content-sha256", AwsSigV4.EmptyPayloadHash);
        request.Headers.Add("x-amz-date", headers["x-amz-date"]);
        // Added without validation, so HttpClient doesn't try to parse the signature value.
        request.Headers.TryAddWithoutValidation("Authorization", AwsSigV4.Authorization("GET", uri.AbsolutePath, new Dictionary<string, string>(), headers, AwsSigV4.EmptyPayloadHash, "test", "test", "us-east-1", now));
        return await Http.SendAsync(request);
    }

    [Fact]
    public async Task S3_copies_go_into_the_bucket_and_last_weeks_copy_is_thinned()
    {
        using var data = new TestData();
        // A bucket of its own, "pgb" plus 8 hex characters, so runs share no objects.
        var bucket = "pgb-" + Guid.NewGuid().ToString("N")[..8];
        (await Http.PutAsync($"{S3Endpoint}/{bucket}", null)).EnsureSuccessStatusCode();
        var target = S3(bucket);
        var service = new OffsiteService(data.Settings, data.Log);

        // Seven days apart, so each copy is a weekly one; with KeepWeekly 1 the second copy makes
        // the first expire.
        var (job, lastWeek) = Backup(data, target, DateTime.Now.AddDays(-7));
        var first = await service.CopyAsync(job, lastWeek);
        var (_, today) = Backup(data, target, DateTime.Now);
        var second = await service.CopyAsync(job, today);

        Assert.Null(first.Warning);
        Assert.Contains("Deleted 1 older offsite copy", second.Note);
        var copy = Assert.Single(data.Settings.Load().OffsiteCopies);
        Assert.Equal("daily/" + Path.GetFileName(today.FilePath), copy.Name);
        Assert.Equal(File.ReadAllText(today.FilePath), await (await S3Get(bucket, copy.Name)).Content.ReadAsStringAsync());
        // The 404 shows the expired copy left the bucket, not only the settings.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await S3Get(bucket, "daily/" + Path.GetFileName(lastWeek.FilePath))).StatusCode);
        // This bucket is never created, so the server's NoSuchBucket reaches the test message.
        Assert.Contains("NoSuchBucket", await OffsiteService.TestAsync(S3("pgb-missing-bucket")));
    }

    [Fact]
    public async Task S3_sends_a_large_file_in_parts()
    {
        var bucket = "pgb-" + Guid.NewGuid().ToString("N")[..8];
        (await Http.PutAsync($"{S3Endpoint}/{bucket}", null)).EnsureSuccessStatusCode();
        var file = Path.GetTempFileName();
        // One byte over a chunk would already need two parts; 1000 over makes the second part
        // clearly partial.
        var bytes = RandomNumberGenerator.GetBytes(OffsiteStores.ChunkSize(0) + 1000);
        await File.WriteAllBytesAsync(file, bytes);
        long last = 0;
        // SyncProgress reports on this thread, so last holds the final count once UploadAsync
        // returns.
        await new S3Store(S3(bucket)).UploadAsync(file, "big.backup", new SyncProgress(n => last = n), CancellationToken.None);
        File.Delete(file);

        // The last progress is the whole file size.
        Assert.Equal(bytes.Length, last);
        Assert.Equal(bytes, await (await S3Get(bucket, "big.backup")).Content.ReadAsByteArrayAsync());
    }

    /// <summary>An account SAS for Azurite's development account, signed with its published key.</summary>
    private static string AccountSas(bool wrongKey = false)
    {
        const string key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        var expiry = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        // The values here must match the query built below: permissions racwdl, service b,
        // resource types sco, the expiry and version 2019-12-12; the blank lines are fields the
        // query leaves out.
        var toSign = $"devstoreaccount1\nracwdl\nb\nsco\n\n{expiry}\n\n\n2019-12-12\n";
        // With wrongKey an "x" is added to the string signed, so the signature no longer matches
        // the query and the server refuses it.
        var signature = Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(key), Encoding.UTF8.GetBytes(wrongKey ? toSign + "x" : toSign)));
        return $"sv=2019-12-12&ss=b&srt=sco&sp=racwdl&se={Uri.EscapeDataString(expiry)}&sig={Uri.EscapeDataString(signature)}";
    }

    [Fact]
    public async Task Azure_copies_go_into_the_container_and_a_bad_signature_is_refused()
    {
        using var data = new TestData();
        // The account URL plus "/pgb" and 32 hex characters, less the last 24, leaves "pgb" and 8
        // hex characters.
        var container = $"{AzureAccount}/pgb{Guid.NewGuid():N}"[..^24];
        var create = new HttpRequestMessage(HttpMethod.Put, $"{container}?restype=container&{AccountSas()}");
        create.Headers.Add("x-ms-version", "2021-08-06");
        (await Http.SendAsync(create)).EnsureSuccessStatusCode();
        var target = new OffsiteTarget { Kind = OffsiteKind.AzureBlob, AzureContainerSasUrl = $"{container}?{AccountSas()}" };

        var (job, record) = Backup(data, target, DateTime.Now);
        var outcome = await new OffsiteService(data.Settings, data.Log).CopyAsync(job, record);

        Assert.Null(outcome.Warning);
        var copy = Assert.Single(data.Settings.Load().OffsiteCopies);
        // Read back with the account SAS, since the container's objects are private.
        Assert.Equal(File.ReadAllText(record.FilePath), await Http.GetStringAsync($"{container}/{copy.Name}?{AccountSas()}"));
        var refused = await OffsiteService.TestAsync(new OffsiteTarget { Kind = OffsiteKind.AzureBlob, AzureContainerSasUrl = $"{container}?{AccountSas(wrongKey: true)}" });
        Assert.Contains("403", refused);
        // The refusal message must not carry the SAS signature.
        Assert.DoesNotContain("sig=", refused);
    }

    private static OffsiteTarget Sftp(string hostKey) => new()
    {
        Kind = OffsiteKind.Sftp, SftpHost = "127.0.0.1", SftpPort = 2222, SftpUser = "pgbsftp", SftpPrivateKeyPath = SftpKey,
        SftpHostKey = hostKey, Prefix = "copies/nightly",
    };

    [Fact]
    public async Task Sftp_copies_go_to_the_pinned_server_and_another_host_key_is_refused()
    {
        using var data = new TestData();
        // Read with no key pinned, then pinned in the targets below.
        var hostKey = await SftpStore.ReadHostKeyAsync(Sftp(""));
        Assert.StartsWith("SHA256:", hostKey);

        var (job, record) = Backup(data, Sftp(hostKey), DateTime.Now);
        var outcome = await new OffsiteService(data.Settings, data.Log).CopyAsync(job, record);

        Assert.Null(outcome.Warning);
        // SftpHome is the SFTP user's home on this machine, so the copy is read straight from disk
        // under the prefix.
        var remote = Path.Combine(SftpHome, "copies/nightly", Path.GetFileName(record.FilePath));
        Assert.Equal(File.ReadAllText(record.FilePath), File.ReadAllText(remote));
        Assert.Null(await OffsiteService.TestAsync(Sftp(hostKey)));
        // A fingerprint other than the server's is refused, and so is an empty pin.
        Assert.Contains("host key", await OffsiteService.TestAsync(Sftp("SHA256:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")));
        Assert.Contains("host key", await OffsiteService.TestAsync(Sftp("")));
    }

    [Fact]
    public void A_new_copy_takes_the_levels_no_copy_holds_and_thinning_keeps_the_newest_of_each()
    {
        var target = new OffsiteTarget { KeepWeekly = 2, KeepMonthly = 1, KeepYearly = 0 };
        var monday = new DateTime(2026, 6, 1);
        var existing = new[] { new OffsiteCopy { BackupStartedAt = monday, Weekly = true, Monthly = true } };
        // Two days on is in the same week and month as the copy that already holds both levels, so
        // it takes none; seven days on starts a new week; thirty days on starts a new week and
        // month. KeepYearly 0 never gives a yearly level.
        Assert.Equal(new OffsiteService.Tiers(false, false, false), OffsiteService.TiersFor(target, monday.AddDays(2), existing));
        Assert.Equal(new OffsiteService.Tiers(true, false, false), OffsiteService.TiersFor(target, monday.AddDays(7), existing));
        Assert.Equal(new OffsiteService.Tiers(true, true, false), OffsiteService.TiersFor(target, monday.AddDays(30), existing));

        // Four weekly copies at 0, 7, 14 and 21 days back; only the oldest is also monthly.
        var copies = Enumerable.Range(0, 4).Select(i => new OffsiteCopy { BackupStartedAt = monday.AddDays(-7 * i), Weekly = true, Monthly = i == 3 }).ToList();
        // KeepWeekly 2 keeps the two newest, KeepMonthly 1 keeps the oldest as the monthly copy,
        // so only the one 14 days back expires.
        var expired = OffsiteService.SelectExpired(target, copies);
        Assert.Equal(new[] { copies[2] }, expired);
    }

    /// <summary>Reports on the caller's thread, so the last value is there when the upload returns.</summary>
    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
