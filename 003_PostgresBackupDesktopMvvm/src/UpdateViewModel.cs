/*
 * Drives the update window, moving between the checking, up-to-date, available, failed,
 * downloading and installing states while showing versions and release notes. A check result comes
 * either from the constructor or from CheckAsync, and Apply stores its manifest and rebuilds
 * Releases. InstallAsync downloads the installer under a cancellable token, starts it, then sets
 * ExitForInstall and asks the window to close. The State setter re-raises every property derived
 * from it, and each command's can-execute delegate reads State, so bindings and buttons follow
 * each transition.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Update Center. If a startup check already found a manifest it is shown straight away;
/// otherwise the view-model starts in the checking state.
/// </summary>
public class UpdateViewModel : ViewModelBase
{
    private readonly AppContext _ctx;
    private readonly UpdateService _updates;
    /// <summary>
    /// Queried just before installing; when it returns true the install is refused with a message
    /// and State is left unchanged.
    /// </summary>
    private readonly Func<bool> _isBusyElsewhere;
    private UpdateManifest _manifest;
    /// <summary>
    /// Non-null only while DownloadAsync is awaited, because the finally block disposes and clears
    /// it; cancelling at any other time does nothing.
    /// </summary>
    private CancellationTokenSource _download;
    private UpdateState _state;
    /// <summary>
    /// Set only when a check fails and read by Detail; null falls back to a generic
    /// unreachable-server message.
    /// </summary>
    private string _checkError;
    private string _message;
    private double _progress;

    public ObservableCollection<ReleaseNoteItem> Releases { get; } = new();

    public UpdateViewModel(
        AppContext ctx,
        UpdateService updates,
        UpdateCheckResult known,
        Func<bool> isBusyElsewhere)
    {
        _ctx = ctx;
        _updates = updates;
        _isBusyElsewhere = isBusyElsewhere;

        // CancelDownload is enabled only in Downloading, not Installing, so once the installer is
        // being started it can no longer be cancelled from here.
        CheckCommand = new AsyncRelayCommand(CheckAsync, () => !IsWorking);
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => State == UpdateState.Available);
        SkipCommand = new RelayCommand(Skip, () => State == UpdateState.Available);
        CancelDownloadCommand = new RelayCommand(() => _download?.Cancel(), () => State == UpdateState.Downloading);
        // Opens the loaded manifest's notes URL if there is one, otherwise the fixed release-notes
        // page, through the shell.
        OpenWebNotesCommand = new RelayCommand(() => Process.Start(
            new ProcessStartInfo(_manifest?.NotesUrl ?? UpdateService.ReleaseNotesUrl) { UseShellExecute = true }));
        OpenEmailUpdatesCommand = new RelayCommand(() => Process.Start(
            new ProcessStartInfo(UpdateService.EmailUpdatesUrl) { UseShellExecute = true }));

        // A startup result that carries a manifest is shown at once with no network call;
        // otherwise the view-model only enters Checking, and the constructor itself starts no
        // check.
        if (known?.Manifest != null)
            Apply(known);
        else
            State = UpdateState.Checking;
    }

    public string CurrentVersion => _updates.CurrentVersion;

    public UpdateState State
    {
        get => _state;
        private set
        {
            // SetProperty notifies only State, so every computed property is raised here; an
            // unchanged value returns early and raises nothing.
            if (!SetProperty(ref _state, value)) return;
            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(IsDownloading));
            OnPropertyChanged(nameof(IsWorking));
            OnPropertyChanged(nameof(Headline));
            OnPropertyChanged(nameof(Detail));
            OnPropertyChanged(nameof(HeaderGlyph));
        }
    }

    public bool IsAvailable => State == UpdateState.Available;
    /// <summary>
    /// Stays true through Installing as well as Downloading.
    /// </summary>
    public bool IsDownloading => State is UpdateState.Downloading or UpdateState.Installing;
    public bool IsWorking => State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing;

    /// <summary>
    /// Falls back to the installed version until a manifest has been applied.
    /// </summary>
    public string LatestVersion => _manifest?.Version ?? CurrentVersion;

    public string Headline => State switch
    {
        UpdateState.Checking => "Checking for updates…",
        UpdateState.Available => "PostgresBackup " + LatestVersion + " is available",
        UpdateState.Downloading => "Downloading PostgresBackup " + LatestVersion + "…",
        UpdateState.Installing => "Starting the installer…",
        UpdateState.Failed => "Couldn't check for updates",
        _ => "You're up to date",
    };

    public string Detail => State switch
    {
        UpdateState.Checking => "You have version " + CurrentVersion + ".",
        UpdateState.Available => "You have version " + CurrentVersion + ". Here's what's new:",
        UpdateState.Downloading => "The installer is checked against the website's published checksum before it runs.",
        UpdateState.Installing => "PostgresBackup will close, update, and open again. Your servers, jobs, backups and license are kept.",
        UpdateState.Failed => _checkError ?? "The update server couldn't be reached.",
        _ => "Version " + CurrentVersion + " is the latest.",
    };

    // Segoe MDL2: ArrowDownload 0xE896, Warning 0xE7BA, Refresh 0xE895, CheckMark 0xE73E
    public string HeaderGlyph => State switch
    {
        UpdateState.Available or UpdateState.Downloading or UpdateState.Installing => "\uE896",
        UpdateState.Failed => "\uE7BA",
        UpdateState.Checking => "\uE895",
        _ => "\uE73E"
    };

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public bool CheckForUpdates
    {
        // Reads and writes the shared app model directly; a change is saved at once, while
        // assigning the same value neither saves nor notifies.
        get => _ctx.Model.CheckForUpdates;
        set
        {
            if (_ctx.Model.CheckForUpdates == value) return;
            _ctx.Model.CheckForUpdates = value;
            _ctx.Save();
            OnPropertyChanged(nameof(CheckForUpdates));
        }
    }

    public AsyncRelayCommand CheckCommand { get; }
    public AsyncRelayCommand InstallCommand { get; }
    public RelayCommand SkipCommand { get; }
    public RelayCommand CancelDownloadCommand { get; }
    public RelayCommand OpenWebNotesCommand { get; }
    public RelayCommand OpenEmailUpdatesCommand { get; }

    /// <summary>Raised with the result of every check.</summary>
    public event Action<UpdateCheckResult> Checked;

    /// <summary>Raised after the user skipped the offered version.</summary>
    public event Action Skipped;

    /// <summary>
    /// Raised after the installer has been started and after a skip.
    /// </summary>
    public event Action CloseRequested;

    /// <summary>True when closing should shut PostgresBackup down so the installer can overwrite its files.</summary>
    public bool ExitForInstall { get; private set; }

    public async Task CheckAsync()
    {
        State = UpdateState.Checking;
        Message = null;
        UpdateCheckResult result = await _updates.CheckAsync();
        Checked?.Invoke(result);

        // A missing manifest means the check failed. Detail is raised explicitly because State may
        // already be Failed, in which case the setter raises nothing and the new error text would
        // not show.
        if (result.Manifest == null)
        {
            _checkError = result.Error;
            State = UpdateState.Failed;
            OnPropertyChanged(nameof(Detail));
            return;
        }
        Apply(result);
    }

    private void Apply(UpdateCheckResult result)
    {
        _manifest = result.Manifest;
        // Raised here because the version text changes even when State does not.
        OnPropertyChanged(nameof(LatestVersion));

        Releases.Clear();
        // Sorted newest first by the value ParseVersion returns rather than by the raw string; a
        // null release list yields an empty collection.
        foreach (ReleaseNote note in (_manifest.Releases ?? new List<ReleaseNote>())
            .OrderByDescending(r => UpdateService.ParseVersion(r.Version)))
            Releases.Add(new ReleaseNoteItem(note, CurrentVersion));

        State = result.UpdateAvailable ? UpdateState.Available : UpdateState.UpToDate;
        // Raised again because LatestVersion may have changed while State stayed the same, and
        // both texts embed it.
        OnPropertyChanged(nameof(Headline));
        OnPropertyChanged(nameof(Detail));
    }

    private async Task InstallAsync()
    {
        if (_manifest == null) return;

        if (_isBusyElsewhere())
        {
            Message = "A backup, clone or restore is running. Install the update when it has finished.";
            return;
        }

        Message = null;
        Progress = 0;
        State = UpdateState.Downloading;
        // Created before the await so that CancelDownloadCommand and OnClosing can reach it while
        // the download runs.
        _download = new CancellationTokenSource();
        string file;
        try
        {
            // Reports are scaled by 100, so a reported 0.42 shows as 42.
            var progress = new Progress<double>(p => Progress = p * 100);
            file = await _updates.DownloadAsync(_manifest, progress, _download.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled download returns to Available, so the offer stays open for another try.
            State = UpdateState.Available;
            Message = "Download cancelled.";
            return;
        }
        catch (UpdateException e)
        {
            State = UpdateState.Available;
            Message = e.Message;
            _ctx.Logger.Warn("Update", "Update to " + _manifest.Version + " failed: " + e.Message);
            return;
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the token source never outlives its
            // download.
            _download.Dispose();
            _download = null;
        }

        State = UpdateState.Installing;
        try
        {
            UpdateService.StartInstaller(file);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            State = UpdateState.Available;
            Message = "The update wasn't installed because Windows' permission prompt was declined. Click Download and install to try again.";
            return;
        }
        catch (Exception ex)
        {
            State = UpdateState.Available;
            Message = "Couldn't start the installer: " + ex.Message;
            _ctx.Logger.Warn("Update", "Couldn't start the " + _manifest.Version + " installer: " + ex.Message);
            return;
        }

        _ctx.Logger.Info("Update", "Installing PostgresBackup " + _manifest.Version + " (was " + CurrentVersion + "); the app closes and reopens.");
        // Set before CloseRequested fires so that whatever handles closing can already read it.
        ExitForInstall = true;
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Stores the skipped version in the app model and saves it, then raises Skipped before
    /// CloseRequested.
    /// </summary>
    private void Skip()
    {
        if (_manifest == null) return;
        _ctx.Model.SkippedUpdateVersion = _manifest.Version;
        _ctx.Save();
        _ctx.Logger.Info("Update", "Skipped version " + _manifest.Version + ".");
        Skipped?.Invoke();
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// During a download this makes InstallAsync take the OperationCanceledException branch;
    /// otherwise it does nothing.
    /// </summary>
    public void OnClosing() => _download?.Cancel();
}
