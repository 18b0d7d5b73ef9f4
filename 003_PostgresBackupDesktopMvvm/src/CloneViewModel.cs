using System.Diagnostics;
using PostgresBackup.Core;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Desktop.Mvvm;

/// <summary>
/// Backs CloneWindow: copy one database into another, on the same server or another one, with
/// pg_dump/pg_restore when installed or with the slower managed copy.
/// </summary>
public class CloneViewModel : ViewModelBase
{
    private readonly AppContext _ctx;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Pg tools are on by default only when they were found.
    /// </summary>
    private bool _isBusy, _succeeded, _hasResult, _createTargetIfMissing = true, _usePgTools = PsqlTools.IsAvailable;
    private int _restoreJobs;
    private string _tempFolder = string.Empty, _toolsInfo;
    private string? _resultMessage;

    public CloneViewModel(AppContext ctx, DatabaseConnection server)
    {
        _ctx = ctx;
        Source = new DatabasePicker(ctx.Service, ctx.Model.Connections) { Server = server };
        // Only the target picker may name a database that doesn't exist yet.
        Target = new DatabasePicker(ctx.Service, ctx.Model.Connections, createMissingTarget: true) { Server = server };
        // CanClone reads both selections, so either change refreshes it.
        Source.SelectionChanged += () => OnPropertyChanged(nameof(CanClone));
        Target.SelectionChanged += () => OnPropertyChanged(nameof(CanClone));
        _toolsInfo = PsqlTools.IsAvailable
            ? "Using " + PsqlTools.Describe() + "."
            : "pg_dump / pg_restore not found: the managed copy is used.";
    }

    public DatabasePicker Source { get; }
    public DatabasePicker Target { get; }

    public bool CreateTargetIfMissing { get => _createTargetIfMissing; set => SetProperty(ref _createTargetIfMissing, value); }

    /// <summary>pg_dump / pg_restore (recommended); off means the managed copy that needs no tools.</summary>
    public bool UsePgTools { get => _usePgTools; set => SetProperty(ref _usePgTools, value); }

    public IReadOnlyList<RestoreJobsOption> RestoreJobsOptions => RestoreJobsOption.All;
    public int RestoreJobs { get => _restoreJobs; set => SetProperty(ref _restoreJobs, value); }

    /// <summary>Where the intermediate dump goes; blank is the system's temporary folder.</summary>
    public string TempFolder
    {
        get => _tempFolder;
        // Null is stored as empty. The hint is refreshed only when the value really changed.
        set { if (SetProperty(ref _tempFolder, value ?? string.Empty)) OnPropertyChanged(nameof(TempFolderHint)); }
    }

    public string TempFolderHint => string.IsNullOrWhiteSpace(TempFolder) ? PlatformText.Current.DefaultTempFolder : string.Empty;

    /// <summary>Which tools are used, then each step of a running clone.</summary>
    public string ToolsInfo { get => _toolsInfo; private set => SetProperty(ref _toolsInfo, value); }

    public bool Succeeded { get => _succeeded; private set => SetProperty(ref _succeeded, value); }
    public bool HasResult { get => _hasResult; private set => SetProperty(ref _hasResult, value); }
    public string? ResultMessage { get => _resultMessage; private set => SetProperty(ref _resultMessage, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsNotBusy));
            OnPropertyChanged(nameof(CanClone));
        }
    }

    public bool IsNotBusy => !IsBusy;

    /// <summary>Both ends chosen, and not the same database.</summary>
    public bool CanClone => !IsBusy && Source.Selected is { } source && Target.Selected is { } target
                            && !(source.Id == target.Id && string.Equals(source.DefaultDatabase, target.DefaultDatabase, StringComparison.Ordinal));

    /// <summary>Asks before overwriting, then clones; the outcome lands in <see cref="ResultMessage"/>.</summary>
    public async Task CloneAsync()
    {
        // Checked again because CloneAsync can be called without the button; the patterns also
        // capture both selections.
        if (!CanClone || Source.Selected is not { } source || Target.Selected is not { } target) return;
        // Each clone gets a new source, so a cancel from an earlier clone doesn't cancel this one.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // Set before the confirmation, so a second clone can't start while the question is open.
        IsBusy = true;
        // Hides the previous result while this clone runs.
        HasResult = false;
        try
        {
            if (!await OverwriteConfirmation.ConfirmAsync(_ctx.Service, target, "Clone", $"database '{source.DefaultDatabase}'"))
            {
                ToolsInfo = "Clone cancelled.";
                // Leaving here still clears IsBusy in the finally; HasResult stays false.
                return;
            }
            var options = new CloneOptions
            {
                CreateTargetDatabaseIfMissing = CreateTargetIfMissing,
                PreferPsqlTools = UsePgTools,
                RestoreJobs = RestoreJobs,
                TempFolder = TempFolder.Trim(),
            };
            // Progress<T> posts to the context it was created on, so step text reaches ToolsInfo
            // on the UI thread.
            var progress = new Progress<string>(step => ToolsInfo = step);
            var result = await _ctx.Service.CloneDatabaseAsync(source, target, options, _cts.Token, progress);
            Succeeded = result.Succeeded;
            ResultMessage = result.Message ?? "Unknown result.";
            ToolsInfo = result.Succeeded ? "Clone complete." : "Clone failed.";
            HasResult = true;
        }
        finally
        {
            // An exception from the clone passes on after this, with HasResult left false.
            IsBusy = false;
        }
    }

    /// <summary>Cancels the running clone, waits up to <paramref name="timeout"/> for it to stop, then ends leftover tools.</summary>
    public async Task CancelAndWaitAsync(TimeSpan timeout)
    {
        ToolsInfo = "Cancelling…";
        _cts?.Cancel();
        var clock = Stopwatch.StartNew();
        // IsBusy clears in CloneAsync's finally. Polling every 100 ms, a 5-second timeout makes at
        // most about 50 checks.
        while (IsBusy && clock.Elapsed < timeout)
            await Task.Delay(100);
        // Runs whether or not the clone stopped in time.
        PsqlTools.KillAll();
    }

    public void BrowseForTempFolder()
    {
        // With no folder set, the picker opens at the system temporary folder.
        var folder = UiServices.Dialogs.PickFolder("Choose a folder for the temporary dump", string.IsNullOrWhiteSpace(TempFolder) ? Path.GetTempPath() : TempFolder);
        // A cancelled picker keeps the current folder.
        if (!string.IsNullOrEmpty(folder)) TempFolder = folder;
    }

    public void ShowResultDialog()
    {
        // Nothing to show until a clone has produced a result.
        if (!HasResult) return;
        UiServices.Dialogs.Show(ResultMessage ?? string.Empty, Succeeded ? "Clone complete" : "Clone failed",
            Succeeded ? DialogIcon.Information : DialogIcon.Error);
    }
}
