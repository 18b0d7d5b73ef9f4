/*
 * Declares the enums and interfaces that view-models use to reach the UI without referencing it.
 * These cover dialog owners and icons, the states of the background service and of an update,
 * re-evaluation of commands, posting to the UI thread and timers, message and picker dialogs, and
 * opening the secondary windows.
 */
namespace PostgresBackup.Desktop.Mvvm;

public enum DialogOwner
{
    None,
    MainWindow,
}

public enum DialogIcon
{
    None,
    Information,
    Warning,
    Error,
    Question,
}

public enum BackgroundServiceState
{
    NotInstalled,
    Stopped,
    Starting,
    Running,
    Stopping,
}

/// <summary>
/// UpdateViewModel maps these states to its commands and flags: Checking, Downloading and
/// Installing count as working, and only Available enables install and skip.
/// </summary>
public enum UpdateState
{
    Checking,
    UpToDate,
    Available,
    Failed,
    Downloading,
    Installing,
}

public interface ICommandRequery
{
    event EventHandler RequerySuggested;
    void Invalidate();
}

public interface IUiThread
{
    void Post(Action action);

    void Invoke(Action action);

    IUiTimer CreateTimer(TimeSpan interval, Action tick);
}

public interface IUiTimer
{
    TimeSpan Interval { get; set; }
    void Start();
    void Stop();
}

public interface IDialogs
{
    void Show(string message, string title, DialogIcon icon, DialogOwner owner = DialogOwner.None);

    bool Confirm(string message, string title, DialogIcon icon = DialogIcon.Question,
        DialogOwner owner = DialogOwner.None, bool defaultNo = false);

    string PickFolder(string title, string initialDirectory);

    string PickFile(string title, IReadOnlyList<FileFilter> filters, string? initialDirectory = null);
}

public interface IWindows
{
    void ShowClone(CloneViewModel vm);
    void ShowRestore(RestoreViewModel vm);

    bool ShowBackupJobEdit(BackupJobEditModel model);

    bool ShowConnectionEdit(ConnectionEditModel model);
    PostgresBackup.Core.Services.BackupRelocator.Result ShowRelocateBackup(RelocateBackupViewModel vm);

    void ShowUpdate(UpdateViewModel vm, Func<Task> loaded);

    void ShowUnlock(UnlockViewModel vm);
}
