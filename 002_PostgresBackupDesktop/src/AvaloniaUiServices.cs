using System.Collections;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PostgresBackup.Core.Services;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>
/// The UI services the view models use, done with Avalonia: message boxes and pickers, the UI
/// thread and its timers, command re-queries, filtered views and the dialogs. Every call that
/// returns an answer waits for it in a nested dispatcher frame, as the callers read it right away.
/// </summary>
public sealed class AvaloniaUiServices : IDialogs, IUiThread, ICommandRequery, ICollectionViews, IWindows
{
    /// <summary>The owner of dialogs that ask for the main window.</summary>
    public static Window? MainWindow { get; set; }

    /// <summary>The window in front, to own a dialog with no owner of its own.</summary>
    public static Window? ActiveWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.LastOrDefault(w => w.IsActive && w.IsVisible)
        ?? MainWindow;

    /// <summary>Sets every <see cref="UiServices"/> member; must run before the main view model is made.</summary>
    public static void Install()
    {
        var services = new AvaloniaUiServices();
        UiServices.Dialogs = services;
        UiServices.UiThread = services;
        UiServices.Requery = services;
        UiServices.Views = services;
        UiServices.Windows = services;
        UiServices.Platform = OperatingSystem.IsWindows()
            ? new WindowsPlatform()
            : new PostgresBackup.Stubs.ServiceHostStandIn(new SettingsService().DataDirectory);
    }

    private AvaloniaUiServices()
    {
        // Avalonia has no command manager: what a button's state depends on is looked at again
        // after every click and key press, and every second for what changes in the background.
        InputElement.PointerReleasedEvent.AddClassHandler<TopLevel>((_, _) => Invalidate(), handledEventsToo: true);
        InputElement.KeyUpEvent.AddClassHandler<TopLevel>((_, _) => Invalidate(), handledEventsToo: true);
        DispatcherTimer.Run(() => { Invalidate(); return true; }, TimeSpan.FromSeconds(1));
    }

    // ---- IDialogs ----

    private static Window? Owner(DialogOwner owner) => owner == DialogOwner.MainWindow ? MainWindow : ActiveWindow;

    public void Show(string message, string title, DialogIcon icon, DialogOwner owner = DialogOwner.None) =>
        MessageBoxWindow.Show(message, title, icon, Owner(owner));

    public bool Confirm(string message, string title, DialogIcon icon = DialogIcon.Question, DialogOwner owner = DialogOwner.None, bool defaultNo = false) =>
        MessageBoxWindow.Confirm(message, title, icon, defaultNo, Owner(owner));

    /// <summary>The chosen folder, or null when the picker was dismissed.</summary>
    public string PickFolder(string title, string initialDirectory) => Wait(async storage =>
    {
        var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, SuggestedStartLocation = await StartAt(storage, initialDirectory) });
        return picked.FirstOrDefault()?.TryGetLocalPath();
    })!;

    /// <summary>The chosen file, or null when the picker was dismissed.</summary>
    public string PickFile(string title, IReadOnlyList<FileFilter> filters, string? initialDirectory = null) => Wait(async storage =>
    {
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = await StartAt(storage, initialDirectory),
            FileTypeFilter = filters.Select(f => new FilePickerFileType(f.Name) { Patterns = f.Patterns }).ToList(),
        });
        return picked.FirstOrDefault()?.TryGetLocalPath();
    })!;

    private static async Task<IStorageFolder?> StartAt(IStorageProvider storage, string? folder) =>
        string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) ? null : await storage.TryGetFolderFromPathAsync(folder);

    private static string? Wait(Func<IStorageProvider, Task<string?>> pick)
    {
        if (ActiveWindow is not { } window) return null;
        var task = pick(window.StorageProvider);
        var frame = new DispatcherFrame();
        task.ContinueWith(_ => Dispatcher.UIThread.Post(() => frame.Continue = false));
        Dispatcher.UIThread.PushFrame(frame);
        return task.IsCompletedSuccessfully ? task.Result : null;
    }

    // ---- IUiThread ----

    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    public void Invoke(Action action) => Dispatcher.UIThread.Invoke(action);

    public IUiTimer CreateTimer(TimeSpan interval, Action tick) => new Timer(interval, tick);

    private sealed class Timer : IUiTimer
    {
        private readonly DispatcherTimer _timer;

        public Timer(TimeSpan interval, Action tick)
        {
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += (_, _) => tick();
        }

        public TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }
        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();
    }

    // ---- ICommandRequery ----

    public event EventHandler? RequerySuggested;

    public void Invalidate() => Dispatcher.UIThread.Post(() => RequerySuggested?.Invoke(this, EventArgs.Empty));

    // ---- ICollectionViews ----

    public IFilteredView CreateFilteredView(IEnumerable source, Predicate<object> filter) => new FilteredView(source, filter);

    private sealed class FilteredView : IFilteredView
    {
        private readonly DataGridCollectionView _view;

        public FilteredView(IEnumerable source, Predicate<object> filter) => _view = new DataGridCollectionView(source) { Filter = o => filter(o) };

        public object View => _view;
        public bool IsEmpty => _view.IsEmpty;
        public void Refresh() => _view.Refresh();
        public IEnumerator GetEnumerator() => ((IEnumerable)_view).GetEnumerator();
    }

    // ---- IWindows: every dialog modal over the main window ----

    public void ShowClone(CloneViewModel vm) => Modal.Show(new CloneWindow { DataContext = vm }, MainWindow);

    public void ShowRestore(RestoreViewModel vm) => Modal.Show(new RestoreWindow { DataContext = vm }, MainWindow);

    public bool ShowBackupJobEdit(BackupJobEditModel model) => Modal.Show(new BackupJobEditWindow { DataContext = model }, MainWindow) == true;

    public bool ShowConnectionEdit(ConnectionEditModel model) => Modal.Show(new ConnectionEditWindow { DataContext = model }, MainWindow) == true;

    public BackupRelocator.Result ShowRelocateBackup(RelocateBackupViewModel vm)
    {
        var window = new RelocateBackupWindow(vm);
        Modal.Show(window, MainWindow);
        return window.Result;
    }

    /// <summary>The window runs <paramref name="loaded"/> once it is open, e.g. a check for updates.</summary>
    public void ShowUpdate(UpdateViewModel vm, Func<Task> loaded)
    {
        var window = new UpdateWindow(vm);
        window.Opened += async (_, _) => await loaded();
        Modal.Show(window, MainWindow);
    }

    public void ShowUnlock(UnlockViewModel vm) => Modal.Show(new UnlockWindow { DataContext = vm }, MainWindow);

    /// <summary>Windows: the background service under the service manager, and the Recycle Bin.</summary>
    private sealed class WindowsPlatform : IPlatform
    {
        public bool ServiceExeAvailable => BackgroundService.ServiceExeAvailable;
        public BackgroundServiceState GetServiceState() => BackgroundService.GetState();
        public Task<bool> InstallServiceAsync() => BackgroundService.InstallAsync();
        public Task<bool> StartServiceAsync() => BackgroundService.StartAsync();
        public Task<bool> StopServiceAsync() => BackgroundService.StopAsync();
        public Task<bool> UninstallServiceAsync() => BackgroundService.UninstallAsync();
        public void MoveToTrash(string path) => RecycleBin.Send(path);
    }
}
