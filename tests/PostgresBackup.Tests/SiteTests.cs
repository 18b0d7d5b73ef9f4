/*
 * Runs UpdateService and LicenseService against a local SiteStandIn HTTP server that serves a
 * manifest file from the test's data folder. The constructor writes the manifest and installer,
 * starts the server on a free port and points LicenseService.SiteUrlVariable at it; Dispose clears
 * the variable, then disposes the server and data. The variable and the data folder are
 * process-wide, so these tests rely on the assembly-wide disabled parallelisation in TestData.
 * Some tests rewrite the manifest or installer while the server runs, and the next request sees
 * the new content.
 */
using PostgresBackup.Core.Services;
using PostgresBackup.Stubs;

namespace PostgresBackup.Tests;

/// <summary>Update checks and licence activation against the site stand-in on 127.0.0.1.</summary>
public sealed class SiteTests : IDisposable
{
    private readonly TestData _data = new();
    private readonly SiteStandIn _site;
    private readonly string _manifest;

    public SiteTests()
    {
        _manifest = Path.Combine(_data.Folder, "manifest.json");
        // The file name matches the manifest's "download" entry.
        File.WriteAllText(Path.Combine(_data.Folder, "PostgresBackup-1.5.0.exe"), "installer bytes");
        WriteManifest("1.5.0");
        _site = new SiteStandIn(_manifest, TestData.FreePort());
        Environment.SetEnvironmentVariable(LicenseService.SiteUrlVariable, _site.Url);
    }

    /// <summary>
    /// Only the top-level version changes between calls; download and releases stay fixed. From
    /// 1.4.0, only 1.5.0 and 1.4.2 count as newer notes: 1.3.0 is older and "soon" does not parse.
    /// </summary>
    private void WriteManifest(string version) => File.WriteAllText(_manifest, $$"""
        { "version": "{{version}}", "download": "PostgresBackup-1.5.0.exe",
          "releases": [ { "version": "1.5.0", "title": "Five", "date": "2026-11-01", "changes": [ { "type": "new", "text": "Clone" } ] },
                        { "version": "1.4.2", "title": "Four", "date": "2026-09-01", "changes": [] },
                        { "version": "1.3.0", "title": "Three", "date": "2026-05-01", "changes": [] },
                        { "version": "soon", "title": "Bad", "date": "", "changes": [] } ] }
        """);

    public void Dispose()
    {
        // The variable is cleared so later tests do not reach this server's URL after it is
        // disposed.
        Environment.SetEnvironmentVariable(LicenseService.SiteUrlVariable, null);
        _site.Dispose();
        _data.Dispose();
    }

    [Fact]
    public async Task A_check_reports_a_newer_version_an_up_to_date_one_and_an_unreadable_answer()
    {
        var newer = await new UpdateService("1.4.0").CheckAsync();
        Assert.True(newer.UpdateAvailable);
        Assert.Equal("1.5.0", newer.Manifest!.Version);
        Assert.Equal(new[] { "1.5.0", "1.4.2" }, UpdateService.NotesNewerThan(newer.Manifest, "1.4.0").Select(n => n.Version));

        var current = await new UpdateService("1.5.0").CheckAsync();
        Assert.False(current.UpdateAvailable);
        Assert.Null(current.Error);

        // An unparsable top-level version yields a null manifest and an error message rather than
        // an exception.
        WriteManifest("not a version");
        var unreadable = await new UpdateService("1.4.0").CheckAsync();
        Assert.Null(unreadable.Manifest);
        Assert.Contains("doesn't understand", unreadable.Error);
    }

    [Fact]
    public async Task A_download_is_verified_and_one_that_changed_after_the_check_is_refused()
    {
        var service = new UpdateService("1.4.0", install: new InstallIdentity { InstallId = "abc" });
        var manifest = (await service.CheckAsync()).Manifest!;
        var file = await service.DownloadAsync(manifest);
        Assert.Equal("installer bytes", File.ReadAllText(file));

        // The manifest comes from the earlier check, so the changed file no longer matches it. The
        // second download must throw with a checksum message and leave no file at the path the
        // first download used.
        File.WriteAllText(Path.Combine(_data.Folder, "PostgresBackup-1.5.0.exe"), "tampered");
        var refused = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAsync(manifest));
        Assert.Contains("checksum", refused.Message);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Activation_is_refused_by_the_licence_server_and_the_trial_stays()
    {
        var license = new LicenseService(_data.Settings);
        // The server refuses the code, so the status stays Trial and no UnlockCode is saved.
        var result = await license.ActivateAsync("abcd-efgh");
        Assert.False(result.Ok);
        Assert.Contains("not accepted", result.Message);
        Assert.Equal(LicenseStatus.Trial, license.GetStatus());
        Assert.Null(license.Load().UnlockCode);

        // Nothing listens on loopback port 1, so activation fails to connect; Dispose restores the
        // variable.
        Environment.SetEnvironmentVariable(LicenseService.SiteUrlVariable, "http://127.0.0.1:1");
        Assert.Contains("Couldn't reach", (await license.ActivateAsync("abcd")).Message);
    }

    [Fact]
    public void The_trial_runs_14_days_from_the_first_use_and_frequent_schedules_need_a_licence()
    {
        var license = new LicenseService(_data.Settings);
        var info = license.Load();
        // A fresh data folder starts the trial on first Load, so all 14 days remain, and the
        // InstallId stays stable across loads.
        Assert.Equal(14, LicenseService.TrialDaysLeft(info));
        Assert.True(license.ScheduledBackupsAllowed);
        Assert.False(license.FrequentBackupsAllowed);
        Assert.Equal(info.InstallId, license.Load().InstallId);

        // 12 days in leaves 2, which counts as ending soon; at 14.5 days the status is Expired
        // with 0 left, and expired no longer counts as ending soon.
        info.TrialStartedUtc = DateTime.UtcNow.AddDays(-12);
        Assert.True(LicenseService.IsTrialEndingSoon(info));
        info.TrialStartedUtc = DateTime.UtcNow.AddDays(-14.5);
        Assert.Equal((LicenseStatus.Expired, 0), (LicenseService.StatusOf(info), LicenseService.TrialDaysLeft(info)));
        Assert.False(LicenseService.IsTrialEndingSoon(info));
    }

    [Fact]
    public void A_check_is_due_a_day_after_a_success_and_an_hour_after_a_failure()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        // Both times null means due. Both 23 hours back is not due, under a day. The second
        // argument 30 hours back with the third only 20 minutes back is still not due. The third
        // 61 minutes back is due.
        Assert.True(UpdateService.IsCheckDue(now, null, null));
        Assert.False(UpdateService.IsCheckDue(now, now.AddHours(-23), now.AddHours(-23)));
        Assert.False(UpdateService.IsCheckDue(now, now.AddHours(-30), now.AddMinutes(-20)));
        Assert.True(UpdateService.IsCheckDue(now, now.AddHours(-30), now.AddMinutes(-61)));
    }
}
