/*
 * Implements every UI service interface on one object and installs it into the static UiServices
 * slots when constructed, so each new instance replaces the previous test's. Work sent to the UI
 * thread runs synchronously on the caller. Messages are recorded in Shown as "title: message",
 * Confirm returns ConfirmAnswer, and pickers return empty strings. Each window call hands its view
 * model to a settable callback through which the test drives the window. Background-service calls
 * report nothing installed and return false.
 */
using System.Collections;
using PostgresBackup.Core.Services;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Tests;

/// <summary>
/// Plain fakes of the UI services the view models use: the UI thread runs work inline, dialogs
/// answer yes and remember what they showed, and each window is a step the test supplies.
/// </summary>
public sealed class UiFakes : IDialogs, IUiThread, ICommandRequery, ICollectionViews, IWindows, IPlatform
{
    /// <summary>
    /// The slots are static, so this must run before any view model reads UiServices.
    /// </summary>
    public UiFakes()
    {
        UiServices.Dialogs = this;
        UiServices.UiThread = this;
        UiServices.Requery = this;
        UiServices.Views = this;
        UiServices.Windows = this;
        UiServices.Platform = this;
    }

    /// <summary>
    /// Entries read "title: message", so tests match a title with StartsWith.
    /// </summary>
    public List<string> Shown { get; } = new();
    public List<string> Trashed { get; } = new();
    public bool ConfirmAnswer { get; set; } = true;

    /// <summary>
    /// By default edit windows act as cancelled and relocation returns null.
    /// </summary>
    public Func<ConnectionEditModel, bool> ConnectionEdit { get; set; } = _ => false;
    public Func<BackupJobEditModel, bool> BackupJobEdit { get; set; } = _ => false;
    public Action<RestoreViewModel> Restore { get; set; } = _ => { };
    public Action<CloneViewModel> Clone { get; set; } = _ => { };
    public Func<RelocateBackupViewModel, BackupRelocator.Result> Relocate { get; set; } = _ => null!;
    public Action<UnlockViewModel> Unlock { get; set; } = _ => { };

    public void Show(string message, string title, DialogIcon icon, DialogOwner owner = DialogOwner.None) => Shown.Add(title + ": " + message);
    public bool Confirm(string message, string title, DialogIcon icon = DialogIcon.Question, DialogOwner owner = DialogOwner.None, bool defaultNo = false) => ConfirmAnswer;
    public string PickFolder(string title, string initialDirectory) => string.Empty;
    public string PickFile(string title, IReadOnlyList<FileFilter> filters, string? initialDirectory = null) => string.Empty;

    /// <summary>
    /// Posted work runs before the call returns, so code after a Post already sees its effect.
    /// </summary>
    public void Post(Action action) => action();
    public void Invoke(Action action) => action();
    /// <summary>
    /// The returned timer never ticks; the tick action is dropped.
    /// </summary>
    public IUiTimer CreateTimer(TimeSpan interval, Action tick) => new Timer { Interval = interval };

    public event EventHandler? RequerySuggested;
    public void Invalidate() => RequerySuggested?.Invoke(this, EventArgs.Empty);

    public IFilteredView CreateFilteredView(IEnumerable source, Predicate<object> filter) => new FilteredView(source, filter);

    public void ShowClone(CloneViewModel vm) => Clone(vm);
    public void ShowRestore(RestoreViewModel vm) => Restore(vm);
    public bool ShowBackupJobEdit(BackupJobEditModel model) => BackupJobEdit(model);
    public bool ShowConnectionEdit(ConnectionEditModel model) => ConnectionEdit(model);
    public BackupRelocator.Result ShowRelocateBackup(RelocateBackupViewModel vm) => Relocate(vm);
    /// <summary>
    /// Blocks until the loaded callback finishes, so the update window's loading is done when this
    /// returns.
    /// </summary>
    public void ShowUpdate(UpdateViewModel vm, Func<Task> loaded) => loaded().GetAwaiter().GetResult();
    public void ShowUnlock(UnlockViewModel vm) => Unlock(vm);

    public bool ServiceExeAvailable => false;
    public BackgroundServiceState GetServiceState() => BackgroundServiceState.NotInstalled;
    public Task<bool> InstallServiceAsync() => Task.FromResult(false);
    public Task<bool> StartServiceAsync() => Task.FromResult(false);
    public Task<bool> StopServiceAsync() => Task.FromResult(false);
    public Task<bool> UninstallServiceAsync() => Task.FromResult(false);
    /// <summary>
    /// Deletes outright, so tests can assert the file is gone, and records the path in Trashed.
    /// </summary>
    public void MoveToTrash(string path)
    {
        File.Delete(path);
        Trashed.Add(path);
    }

    private sealed class Timer : IUiTimer
    {
        public TimeSpan Interval { get; set; }
        public void Start() { }
        public void Stop() { }
    }

    private sealed class FilteredView(IEnumerable source, Predicate<object> filter) : IFilteredView
    {
        /// <summary>
        /// View returns the object itself, which tests enumerate as IEnumerable.
        /// </summary>
        public object View => this;
        /// <summary>
        /// Each enumeration reapplies the filter to the current source, which is why Refresh has
        /// nothing to do.
        /// </summary>
        public bool IsEmpty => !GetEnumerator().MoveNext();
        public void Refresh() { }
        public IEnumerator GetEnumerator() => source.Cast<object>().Where(o => filter(o)).GetEnumerator();
    }
}
