using System.Diagnostics;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Backs UnlockWindow: shows this PC's license standing (trial days left, licensed, or trial
/// ended) and activates a purchased code.
/// </summary>
public class UnlockViewModel : ViewModelBase
{
    private readonly LicenseService _license;

    /// <summary>Fires once this PC has been licensed.</summary>
    public event Action? Activated;

    /// <param name="reason">Why the window is shown right now (e.g. "You clicked Save on a paid feature."), or null.</param>
    /// <param name="summary">What this machine blocked (e.g. "Wrote 12 schedules; blocked from 20 more…"), or null.</param>
    public UnlockViewModel(LicenseService license, string? reason = null, string? summary = null)
    {
        _license = license;
        Reason = reason;
        Summary = summary;
        // Runs in the constructor so StatusText and IsLicensed are filled before the window first
        // binds.
        RefreshStatus();

        BuyCommand = new RelayCommand(_ => OpenInBrowser(LicenseService.BuyUrl));
        // The code must be non-blank and no check may be running.
        ActivateCommand = new AsyncRelayCommand(
            ActivateAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Code));
    }

    /// <summary>Why the window is shown right now, or null.</summary>
    public string? Reason { get; }

    /// <summary>What this machine blocked, or null.</summary>
    public string? Summary { get; }

    /// <summary>The price terms in effect now, from LicenseService.</summary>
    public string PriceText => LicenseService.PriceTermsAt(DateTime.UtcNow);

    /// <summary>The offer site's host, shown as plain text under the buy button.</summary>
    public string SiteText => new Uri(LicenseService.SiteUrl).Host;

    private string _statusText = string.Empty;
    /// <summary>Current standing: trial days remaining / licensed / free-forever-with-trial-ended.</summary>
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    private bool _isLicensed;
    /// <summary>True when this PC carries any valid license.</summary>
    public bool IsLicensed { get => _isLicensed; private set => SetProperty(ref _isLicensed, value); }

    private string _code = string.Empty;
    /// <summary>The unlock code entered by the user.</summary>
    public string Code { get => _code; set => SetProperty(ref _code, value); }

    /// <summary>Opens the purchase page in the browser.</summary>
    public RelayCommand BuyCommand { get; }

    /// <summary>Validates the code online and applies the license.</summary>
    public AsyncRelayCommand ActivateCommand { get; }

    /// <summary>True while the online check runs.</summary>
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    private bool _isBusy;

    /// <summary>The last attempt's message — success or what went wrong.</summary>
    public string? Message { get => _message; private set => SetProperty(ref _message, value); }
    private string? _message;

    /// <summary>True when the last attempt succeeded (so the view can colour the message green).</summary>
    public bool Succeeded { get => _succeeded; private set => SetProperty(ref _succeeded, value); }
    private bool _succeeded;

    /// <summary>
    /// Validates the entered code online and applies the license. The status refresh runs
    /// before Activated fires.
    /// </summary>
    private async Task ActivateAsync()
    {
        IsBusy = true;
        Message = "Checking your code…";
        // Cleared first so a previous success doesn't keep its green colour during a new check.
        Succeeded = false;
        try
        {
            // If this throws, IsBusy is still reset, but Message keeps the "checking" text.
            var result = await _license.ActivateAsync(Code);
            Succeeded = result.Ok;
            Message = result.Message;
            if (result.Ok)
            {
                // Refreshed before Activated fires, so handlers already see IsLicensed as true.
                RefreshStatus();
                Activated?.Invoke();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RefreshStatus()
    {
        // Read again each time rather than cached, so it reflects a just-applied activation.
        var info = _license.Load();
        var status = LicenseService.StatusOf(info);
        // Any status other than Trial or Licensed falls to the default arm, the trial-ended text.
        IsLicensed = status == LicenseStatus.Licensed;
        // State facts only. The window opens because of something the user did (reason, when
        // given) or a routine launch check — it must not sound accusatory.
        StatusText = status switch
        {
            LicenseStatus.Trial =>
                $"Free forever, with a scheduling trial: {LicenseService.TrialDaysLeft(info)} day(s) left. Manual backups, clones and restores never need a license; a license keeps scheduled backups running after the trial.",
            LicenseStatus.Licensed =>
                $"Licensed with {info.UnlockCode}. Thank you!",
            _ =>
                "The scheduling trial has ended, so scheduled backups are paused. Manual backups, clones and restores are free forever.",
        };
    }

    /// <summary>
    /// UseShellExecute must be true on .NET for a URL to open in the default browser. Without it
    /// the URL is treated as a program to run.
    /// </summary>
    private static void OpenInBrowser(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
