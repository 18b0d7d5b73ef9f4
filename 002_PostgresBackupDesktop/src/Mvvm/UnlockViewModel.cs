/*
 * Drives the unlock view. It reads the stored license through LicenseService to show trial or
 * license status, opens the purchase page, and submits an entered code for activation. A
 * successful activation refreshes the status and raises Activated so the host can react.
 */
using System.Diagnostics;
using System.Net.Http;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Wraps <see cref="LicenseService"/> for the unlock page/dialog: shows where a trial
/// stands, lets the user buy, paste their unlock code, and makes sure it works.
/// </summary>
public class UnlockViewModel : ViewModelBase
{
    private readonly LicenseService _license;

    public UnlockViewModel(LicenseService license, string? reason = null, string? summary = null)
    {
        _license = license;
        Reason = reason;
        Summary = summary;

        // Status is loaded once at construction and again only after a successful activation.
        RefreshStatus();

        BuyCommand = new RelayCommand(_ => OpenInBrowser(LicenseService.BuyUrl));
        // Activation can run only while no attempt is in progress and the code is not blank.
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Code));
    }

    /// <summary>Why the unlock view was opened, if there was a reason.</summary>
    public string? Reason { get; }

    /// <summary>Optional explanation shown under the reason.</summary>
    public string? Summary { get; }

    /// <summary>
    /// Recomputed against the current UTC time on every read.
    /// </summary>
    public string PriceText => LicenseService.PriceTermsAt(DateTime.UtcNow);
    /// <summary>
    /// Shows only the host part of the site URL.
    /// </summary>
    public string SiteText => new Uri(LicenseService.SiteUrl).Host;

    private string _statusText = string.Empty;
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    private bool _isLicensed;
    public bool IsLicensed { get => _isLicensed; private set => SetProperty(ref _isLicensed, value); }

    private string _code = string.Empty;
    public string Code { get => _code; set => SetProperty(ref _code, value); }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

    private string? _message;
    public string? Message { get => _message; private set => SetProperty(ref _message, value); }

    private bool _succeeded;
    /// <summary>True when the last attempt worked.</summary>
    public bool Succeeded { get => _succeeded; private set => SetProperty(ref _succeeded, value); }

    /// <summary>Raised once a code has been accepted, so the host can unblock and close.</summary>
    public event Action? Activated;

    public RelayCommand BuyCommand { get; }
    public AsyncRelayCommand ActivateCommand { get; }

    private async Task ActivateAsync()
    {
        // Succeeded is cleared before the call, so a failed or thrown attempt never leaves an
        // earlier success showing. An exception from ActivateAsync propagates, but IsBusy is still
        // reset.
        IsBusy = true;
        Message = "Checking your code…";
        Succeeded = false;
        try
        {
            var result = await _license.ActivateAsync(Code);
            Succeeded = result.Ok;
            Message = result.Message;
            if (result.Ok)
            {
                // The status is refreshed before Activated fires, so handlers see the licensed
                // state.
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
        var info = _license.Load();
        var status = LicenseService.StatusOf(info);
        // Only Active counts as licensed. Any status other than Active or InTrial falls into the
        // trial-ended text.
        IsLicensed = status == LicenseStatus.Active;
        StatusText = status switch
        {
            LicenseStatus.Active => $"Licensed with {info.UnlockCode}. Thank you!",
            LicenseStatus.InTrial => $"Free forever, with a scheduling trial: {LicenseService.TrialDaysLeft(info)} day(s) left. Manual backups, clones and restores never need a license; a license keeps scheduled backups running after the trial.",
            _ => "The scheduling trial has ended, so scheduled backups are paused. Manual backups, clones and restores are free forever."
        };
    }

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler instead of treating it as an
    /// executable.
    /// </summary>
    private static void OpenInBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
