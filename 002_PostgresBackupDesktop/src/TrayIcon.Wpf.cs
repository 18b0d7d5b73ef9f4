using System.Drawing;
using System.IO;
using System.Windows;
using WinForms = System.Windows.Forms;
using PostgresBackup.Core.Models;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>
/// The icon a scheduled backup lives under once the window is closed. Without it the
/// only way back to the app is the taskbar, which is exactly what disappears.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Window _window;
    private readonly MainViewModel _vm;
    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ToolStripMenuItem _schedulerItem;
    private bool _explainedOnce;
    private Action? _onBalloonClick;
    private WindowState _stateBeforeMinimize;

    public TrayIcon(Window window, MainViewModel vm, Mvvm.AppContext ctx)
    {
        _window = window;
        _vm = vm;

        // Clicking a balloon brings the window back and runs whatever the balloon offered.
        _icon = new WinForms.NotifyIcon { Icon = LoadIcon(), Visible = false };
        _icon.DoubleClick += (_, _) => Restore();
        // The callback is cleared before it runs, so each balloon's action fires at most once.
        _icon.BalloonTipClicked += (_, _) =>
        {
            Restore();
            var open = _onBalloonClick;
            _onBalloonClick = null;
            open?.Invoke();
        };

        // Remembers the last non-minimized state, so Restore can bring back a maximized window as
        // maximized.
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Minimized) MinimizeToTray();
            else _stateBeforeMinimize = window.WindowState;
        };

        vm.PropertyChanged += OnViewModelChanged;

        // Scheduled backups carry on with the window closed, so a balloon is how their
        // result gets back to the person at the keyboard.
        ctx.Scheduler.JobCompleted += record =>
            Application.Current?.Dispatcher.BeginInvoke(() => NotifyBackupFinished(record));

        vm.BackupFinishedInService += NotifyBackupFinished;

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(new WinForms.ToolStripMenuItem("Open PostgresBackup", null,
            (_, _) => Restore()) { Font = new Font(menu.Font, System.Drawing.FontStyle.Bold) });
        _schedulerItem = new WinForms.ToolStripMenuItem(string.Empty, null,
            (_, _) => _vm.ToggleScheduleCommand.Execute(null));
        menu.Items.Add(_schedulerItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(new WinForms.ToolStripMenuItem("Exit", null, (_, _) => Exit()));
        // The menu text is refreshed on each open, so it never shows a stale scheduler state.
        menu.Opening += (_, _) => UpdateMenu();
        _icon.ContextMenuStrip = menu;

        UpdateTooltip();
    }

    private void MinimizeToTray()
    {
        _window.Hide();
        _icon.Visible = true;
        UpdateTooltip();
        // The hint balloon appears on the first minimize only.
        if (_explainedOnce) return;
        _explainedOnce = true;
        _icon.ShowBalloonTip(4000, "PostgresBackup is still running",
            _vm.SchedulerRunning
                ? "Scheduled backups will keep running. Double-click the tray icon to open the app."
                : "Double-click the tray icon to open the app.",
            WinForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// The icon is shown before the window ever is, so the host isn't left with no
    /// window and nothing in the taskbar between those two moments.
    /// </summary>
    public void StartInTray()
    {
        // Started hidden: the balloon tells the person *that* it hid, so repeating it
        // would be telling them something they asked for.
        _explainedOnce = true;
        _icon.Visible = true;
        UpdateTooltip();
    }

    public void Restore()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = _stateBeforeMinimize;
        _window.Activate();
        // The icon exists only while the window is hidden, so notices are never shown while the
        // window is open.
        _icon.Visible = false;
    }

    private void Exit()
    {
        // The window is shown again before closing, so the close guard's prompt has a visible
        // owner.
        Restore();
        _window.Close();
    }

    public void NotifyUpdateAvailable(string version, Action open)
    {
        // Only when the icon exists to click, or the action waits for a later balloon.
        if (!_icon.Visible) return;
        // Replaces any pending action, so a click on an older balloon now opens this update.
        _onBalloonClick = open;
        _icon.ShowBalloonTip(8000, "PostgresBackup update available",
            $"Version {version} is ready to install. Click here to see what's new.",
            WinForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Shows a notice as a balloon while the app sits in the tray.
    /// </summary>
    public void NotifyNotice(string title, string text)
    {
        // Only when the icon exists to click, or the balloon waits for somewhere else.
        if (!_icon.Visible) return;
        // Clears the action left by an update balloon, so clicking this notice only restores the
        // window.
        _onBalloonClick = null;
        _icon.ShowBalloonTip(10_000, title, Fit(text), WinForms.ToolTipIcon.Info);
    }

    private void NotifyBackupFinished(BackupRecord record)
    {
        if (!_icon.Visible) return;
        _onBalloonClick = null;
        // A warning takes priority even when the record also succeeded.
        if (record.HasWarning)
        {
            _icon.ShowBalloonTip(10_000, "Backup needs a look", Fit($"{record.JobName}: {record.Warning}"),
                WinForms.ToolTipIcon.Warning);
            return;
        }
        if (record.Succeeded)
        {
            _icon.ShowBalloonTip(4000, "Backup complete", Fit($"{record.JobName}: {record.Message}"),
                WinForms.ToolTipIcon.Info);
            return;
        }
        _icon.ShowBalloonTip(8000, "Backup failed", Fit($"{record.JobName}: {record.Message}"),
            WinForms.ToolTipIcon.Warning);
    }

    /// <summary>
    /// Balloon text is capped at 255 characters: 254 plus an ellipsis.
    /// </summary>
    private static string Fit(string text) =>
        text.Length <= 255 ? text : text[..254] + "…";

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsBusy) or nameof(MainViewModel.BusyTitle)
            or nameof(MainViewModel.BusyDetail) or nameof(MainViewModel.SchedulerRunning))
        {
            UpdateTooltip();
        }
    }

    private void UpdateMenu()
    {
        _schedulerItem.Text = _vm.SchedulerRunning ? "Stop scheduler" : "Start scheduler";
        _schedulerItem.Enabled = _vm.ToggleScheduleCommand.CanExecute(null);
    }

    private void UpdateTooltip()
    {
        // NotifyIcon.Text is capped at 127 characters.
        var text = _vm.IsBusy
            ? $"PostgresBackup — {_vm.BusyTitle}\n{_vm.BusyDetail}"
            : $"PostgresBackup — scheduler {(_vm.SchedulerRunning ? "running" : "stopped")}";
        // A 200-character detail becomes 126 characters plus "…".
        _icon.Text = text.Length <= 127 ? text : text[..126] + "…";
    }

    private static Icon LoadIcon()
    {
        // Asks for the small-icon size, so the tray gets the frame drawn for it.
        using var stream = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/PostgresBackup.ico")).Stream;
        return new Icon(stream, WinForms.SystemInformation.SmallIconSize);
    }

    public void Dispose()
    {
        // Scheduler and BackupFinishedInService handlers are not detached here.
        _vm.PropertyChanged -= OnViewModelChanged;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
