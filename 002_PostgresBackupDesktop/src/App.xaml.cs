using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>
/// WPF entry point. Deliberately small: real work happens in
/// <see cref="MainViewModel"/>.
/// </summary>
public partial class App : Application
{
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showRequest;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Instances are per settings file, not per machine. Launching with another
        // settings path runs a second profile alongside the first one.
        var instanceKey = InstanceKey(new PostgresBackup.Core.Services.SettingsService().SettingsPath);

        // The mutex is created already owned; "first" is false when another process holds a mutex
        // of the same name, which means the same settings path is already open.
        _instanceMutex = new Mutex(true, $@"Local\PostgresBackup.{instanceKey}", out var first);
        if (!first)
        {
            // Something else already has the settings file open. Ask it to come to
            // the front and quietly leave, rather than running two schedulers that
            // each back up every job.
            try { EventWaitHandle.OpenExisting($@"Local\PostgresBackup.{instanceKey}.Show").Set(); }
            catch { }
            Shutdown();
            return;
        }

        // Auto-reset, so each Set from a second launch wakes the listener exactly once and
        // restores the window once.
        _showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\PostgresBackup.{instanceKey}.Show");

        // Anything that escapes a handler gets a readable message in a dialog,
        // rather than the process simply vanishing.
        DispatcherUnhandledException += (_, args) =>
        {
            // Handled below keeps the process alive after the dialog, so state left half-updated
            // by the failed handler stays in use.
            MessageBox.Show($"An unexpected error occurred:\n{args.Exception}",
                "PostgresBackup — Error", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        var context = new Mvvm.AppContext();
        var vm = new MainViewModel(context);
        var window = new MainWindow { DataContext = vm };
        var tray = new TrayIcon(window, vm, context);

        // When the window goes away for real, the tray must go too or it lingers.
        window.Closed += (_, _) => tray.Dispose();

        // A found update is announced through the tray while the window is hidden.
        // With the window showing, the update window only opens when nothing else
        // is open over it and no work is running.
        vm.UpdateFound += version =>
        {
            if (!window.IsVisible)
            {
                tray.NotifyUpdateAvailable(version, vm.OpenUpdateWindow);
            }
            else if (window.OwnedWindows.Count == 0 && !vm.IsBusy)
            {
                vm.OpenUpdateWindow();
            }
        };

        vm.NoticeRaised += (title, text) => tray.NotifyNotice(title, text);

        vm.ExitForUpdateRequested += () =>
        {
            window.Close();
            Shutdown();
        };

        // A second launch signals the first instance rather than starting another
        // scheduler. Marshalled back to the UI thread — the listener runs on a
        // background thread and the tray must not be touched from there.
        var showRequest = _showRequest;
        // The thread blocks on WaitOne for the life of the process; IsBackground lets the process
        // exit without it being stopped.
        new Thread(() =>
        {
            while (showRequest.WaitOne())
                Dispatcher.BeginInvoke(tray.Restore);
        })
        { IsBackground = true, Name = "Single-instance listener" }.Start();

        // "--minimized" starts the app in the tray without popping a window over
        // whatever the user is doing. Everyone else gets the window like a normal
        // application start.
        var startMinimized = e.Args.Any(a =>
            a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

        if (startMinimized)
            tray.StartInTray();
        else
            window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing releases the name, so a later launch with the same settings path becomes the
        // first instance again.
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// A stable, filename-safe key for a settings file. Short on purpose — it feeds
    /// a named kernel object, which has a length limit.
    /// </summary>
    private static string InstanceKey(string settingsPath)
    {
        // Upper-casing first makes paths that differ only in letter case share one instance,
        // matching Windows' case-insensitive file names.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(settingsPath.ToUpperInvariant()));
        // Eight bytes give sixteen hex characters, so the mutex name is "Local\PostgresBackup."
        // plus sixteen characters.
        return Convert.ToHexString(hash, 0, 8);
    }
}
