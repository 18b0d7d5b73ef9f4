/*
 * Lets the main window come and go without stopping the app: minimising hides the window and shows
 * a tray icon, and clicking the icon or its Open item brings the window back. The icon's
 * visibility also serves as the "window is hidden" flag, so backup-finished notices and other
 * notices only pop up while the window is out of sight. View-model property changes refresh the
 * tooltip and the scheduler menu item. Scheduler completions are posted to the UI thread before
 * they reach the notification code. Dispose unhooks the view-model property handler and removes
 * the icon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using PostgresBackup.Core.Models;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>
/// The app is the scheduler of record, so closing the window has to leave the scheduler running — a
/// user whose 2 a.m. backup quietly stops because they clicked the X is the failure this exists to prevent.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Window _window;
    private readonly MainViewModel _vm;
    private readonly Avalonia.Controls.TrayIcon _icon;
    private readonly NativeMenuItem _schedulerItem;
    private bool _explainedOnce;
    /// <summary>
    /// Recorded on every non-minimised state change, so Restore can return a minimised window to
    /// Normal or Maximized as it was before.
    /// </summary>
    private WindowState _stateBeforeMinimize;

    public TrayIcon(Window window, MainViewModel vm, Mvvm.AppContext ctx)
    {
        _window = window;
        _vm = vm;

        var open = new NativeMenuItem("Open PostgresBackup");
        open.Click += (_, _) => Restore();
        // The header starts empty and UpdateMenu fills it in at the end of the constructor.
        _schedulerItem = new NativeMenuItem(string.Empty);
        _schedulerItem.Click += (_, _) => _vm.ToggleScheduleCommand.Execute(null);
        var exit = new NativeMenuItem(OperatingSystem.IsMacOS() ? "Quit PostgresBackup" : "Exit");
        exit.Click += (_, _) => Exit();

        // Starts invisible because the window is showing at this point; MinimizeToTray and
        // StartInTray turn it on.
        _icon = new Avalonia.Controls.TrayIcon
        {
            Icon = LoadIcon(),
            Menu = new NativeMenu { Items = { open, _schedulerItem, new NativeMenuItemSeparator(), exit } },
            IsVisible = false
        };
        _icon.Clicked += (_, _) => Restore();
        Avalonia.Controls.TrayIcon.SetIcons(Avalonia.Application.Current!, new TrayIcons { _icon });

        // Minimising shows up as a WindowState change.
        _window.PropertyChanged += (_, e) =>
        {
            if (e.Property != Window.WindowStateProperty) return;
            // Posting defers the hide until after the state change has finished. The window may be
            // restored again before the posted call runs, which is why MinimizeToTray checks the
            // state a second time.
            if (_window.WindowState == WindowState.Minimized)
                Avalonia.Threading.Dispatcher.UIThread.Post(MinimizeToTray);
            else
                _stateBeforeMinimize = _window.WindowState;
        };

        // A reopen (e.g. a dock click on macOS) while the window is hidden has to bring it back.
        if (Avalonia.Application.Current?.TryGetFeature<Avalonia.Controls.ApplicationLifetimes.IActivatableLifetime>() is { } activatable)
            activatable.Activated += (_, e) =>
            {
                if (e.Kind == Avalonia.Controls.ApplicationLifetimes.ActivationKind.Reopen && !_window.IsVisible)
                    Restore();
            };

        _vm.PropertyChanged += OnViewModelChanged;
        ctx.Scheduler.JobCompleted += record => Avalonia.Threading.Dispatcher.UIThread.Post(() => NotifyBackupFinished(record)); // scheduler raises this off the UI thread
        _vm.BackupFinishedInService += NotifyBackupFinished; // started here, so already on it
        UpdateMenu();
        UpdateTooltip();
    }

    /// <summary>
    /// True exactly while the icon shows: MinimizeToTray and StartInTray set it, and Restore clears
    /// it, so icon visibility tracks the hidden window.
    /// </summary>
    private bool Hidden => _icon.IsVisible;

    private void MinimizeToTray()
    {
        if (_window.WindowState != WindowState.Minimized)
            return; // restored again before this ran

        _window.Hide();
        _icon.IsVisible = true;
        UpdateTooltip();

        // The explanation is shown once per session; its text only mentions scheduled backups when
        // the scheduler is running.
        if (!_explainedOnce)
        {
            _explainedOnce = true; // once per session
            var where = OperatingSystem.IsMacOS() ? "the PostgresBackup icon in the menu bar or the Dock" : "the tray icon";
            Notifications.Show("PostgresBackup is still running", _vm.SchedulerRunning
                ? $"Scheduled backups will keep running. Click {where} to open the app."
                : $"Click {where} to open the app.", NotificationKind.Info, TimeSpan.FromSeconds(4), Restore);
        }
    }

    /// <summary>The no-window launch (boot, login item): keep the scheduler spinning somewhere out of the way.</summary>
    public void StartInTray()
    {
        // Setting the flag here stops a tray-started session from ever showing the first-minimise
        // explanation.
        _explainedOnce = true; // nobody needs telling twice
        _icon.IsVisible = true;
        UpdateTooltip();
    }

    public void Restore()
    {
        _window.Show();
        // The window is shown before its state is reset, so a minimised window returns to its
        // remembered state instead of staying minimised.
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = _stateBeforeMinimize;
        _window.Activate();
        // Hiding the icon also flips Hidden to false, which stops tray notifications while the
        // window is visible.
        _icon.IsVisible = false;
    }

    private void Exit()
    {
        // Restore puts the window back and hides the icon first, so Close acts on a visible
        // window.
        Restore();
        _window.Close();
    }

    public void NotifyUpdateAvailable(string version, Action open)
    {
        // Unlike the other notices, this one is shown whether or not the window is hidden.
        // Clicking it restores the window before running the caller's action.
        Notifications.Show("PostgresBackup update available", $"Version {version} is ready to install. Click here to see what's new.", NotificationKind.Info, TimeSpan.FromSeconds(8), () => { Restore(); open(); });
    }

    /// <summary>Only shown while the app sits in the tray.</summary>
    public void NotifyNotice(string title, string text)
    {
        if (!Hidden)
            return;
        Notifications.Show(title, text, NotificationKind.Info, TimeSpan.FromSeconds(10), Restore);
    }

    private void NotifyBackupFinished(BackupRecord record)
    {
        if (!Hidden)
            return;

        // Warning is checked before success, so a run that succeeded with a warning gets the
        // "needs a look" title instead of "complete".
        if (record.HasWarning)
            Notifications.Show("Backup needs a look", $"{record.JobName}: {record.Warning}", NotificationKind.Warning, TimeSpan.FromSeconds(10), Restore);
        else if (record.Succeeded)
            Notifications.Show("Backup complete", $"{record.JobName}: {record.Message}", NotificationKind.Info, TimeSpan.FromSeconds(4), Restore);
        else
            Notifications.Show("Backup failed", $"{record.JobName}: {record.Message}", NotificationKind.Warning, TimeSpan.FromSeconds(8), Restore);
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these four properties feed the tooltip or the menu. Other changes are ignored, so
        // the enabled state of the scheduler item is only re-read when one of them fires.
        if (e.PropertyName is nameof(MainViewModel.IsBusy) or nameof(MainViewModel.BusyTitle) or nameof(MainViewModel.BusyDetail) or nameof(MainViewModel.SchedulerRunning))
        {
            UpdateTooltip();
            UpdateMenu();
        }
    }

    private void UpdateMenu()
    {
        _schedulerItem.Header = _vm.SchedulerRunning ? "Stop scheduler" : "Start scheduler";
        _schedulerItem.IsEnabled = _vm.ToggleScheduleCommand.CanExecute(null);
    }

    private void UpdateTooltip()
    {
        // Tray tooltips are kept to 127 characters.
        var tip = _vm.IsBusy ? $"PostgresBackup — {_vm.BusyTitle}\n{_vm.BusyDetail}" : $"PostgresBackup — scheduler {(_vm.SchedulerRunning ? "running" : "stopped")}";
        // Longer text is cut to 126 characters plus an ellipsis. For example, a 200-character busy
        // detail becomes 126 + 1 = 127 characters.
        _icon.ToolTipText = tip.Length <= 127 ? tip : tip[..126] + "…";
    }

    private static WindowIcon LoadIcon()
    {
        // Windows gets the .ico asset, and every other platform gets the 256-pixel PNG.
        var asset = OperatingSystem.IsWindows() ? "PostgresBackup.ico" : "PostgresBackup_256.png";
        using var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://PostgresBackup/Assets/" + asset));
        return new WindowIcon(stream);
    }

    public void Dispose()
    {
        _vm.PropertyChanged -= OnViewModelChanged;
        _icon.IsVisible = false;
        _icon.Dispose();
    }
}
