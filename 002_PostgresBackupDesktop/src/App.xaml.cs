using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>
/// The app's entry point. Deliberately small: real work happens in
/// <see cref="MainViewModel"/>.
/// </summary>
public partial class App : Application
{
    private SingleInstance? _instance;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            Start(desktop);
    }

    /// <summary>Builds the app and opens its main window (or its tray icon) under a desktop lifetime.</summary>
    public void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {

        // Instances are per settings file, not per machine. Launching with another
        // settings path runs a second profile alongside the first one.
        // Null means another process holds the lock beside the same settings file.
        _instance = SingleInstance.TryClaim(new PostgresBackup.Core.Services.SettingsService().SettingsPath);
        if (_instance is null)
        {
            // Something else already has the settings file open. It has been asked to come to
            // the front; quietly leave, rather than running two schedulers that
            // each back up every job. The main loop has not started yet, so the shutdown waits for it.
            Dispatcher.UIThread.Post(() => desktop.Shutdown());
            return;
        }

        // Anything that escapes a handler gets a readable message in a dialog,
        // rather than the process simply vanishing.
        Dispatcher.UIThread.UnhandledException += (_, args) =>
        {
            // Handled below keeps the process alive after the dialog, so state left half-updated
            // by the failed handler stays in use.
            MessageBoxWindow.Show($"An unexpected error occurred:\n{args.Exception}",
                "PostgresBackup — Error", DialogIcon.Error);
            args.Handled = true;
        };

        // Every UI service is in place before the main view model, whose constructor uses them.
        AvaloniaUiServices.Install();
        var context = new Mvvm.AppContext();
        var vm = new MainViewModel(context);
        var window = new MainWindow { DataContext = vm };
        AvaloniaUiServices.MainWindow = window;
        var tray = new TrayIcon(window, vm, context);

        // When the window goes away for real, the tray must go too or it lingers, and the app ends.
        window.Closed += (_, _) =>
        {
            tray.Dispose();
            desktop.Shutdown();
        };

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
            desktop.Shutdown();
        };

        // A second launch signals the first instance rather than starting another
        // scheduler. Marshalled back to the UI thread — the listener runs on a
        // background thread and the tray must not be touched from there.
        _instance.Listen(() => Dispatcher.UIThread.Post(tray.Restore));
        // Disposing releases the lock, so a later launch with the same settings path becomes the
        // first instance again.
        desktop.Exit += (_, _) => _instance.Dispose();

        // "--minimized" starts the app in the tray without popping a window over
        // whatever the user is doing. Everyone else gets the window like a normal
        // application start.
        var startMinimized = (desktop.Args ?? []).Any(a =>
            a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

        if (startMinimized)
            tray.StartInTray();
        else
            window.Show();
    }

}
