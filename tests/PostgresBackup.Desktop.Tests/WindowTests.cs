using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;
using PostgresBackup.Desktop;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;
using AppContext = PostgresBackup.Desktop.Mvvm.AppContext;

[assembly: AvaloniaTestApplication(typeof(PostgresBackup.Desktop.Tests.WindowTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PostgresBackup.Desktop.Tests;

/// <summary>The desktop app's windows, headless: the app's own start and each dialog with its real view model.</summary>
public class WindowTests
{
    /// <summary>The app as Program builds it, on the headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>The dialogs opened while a test runs, newest last.</summary>
    private static readonly List<Window> Opened = new();

    /// <summary>
    /// Registered once, for every Window of every test; Opened is never cleared, so tests use only
    /// its last entry.
    /// </summary>
    static WindowTests() => Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));

    /// <summary>The app's own start-up under a desktop lifetime, with a data folder of its own.</summary>
    private static MainWindow StartApp()
    {
        // A new folder for each start, named with 8 hex characters of a Guid, so one test's
        // settings never reach another.
        var data = Path.Combine(Path.GetTempPath(), "pgb-desktop-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable(SettingsService.DataDirectoryVariable, data);
        ((App)Application.Current!).Start(new ClassicDesktopStyleApplicationLifetime { Args = [], ShutdownMode = ShutdownMode.OnExplicitShutdown });
        return Assert.IsType<MainWindow>(AvaloniaUiServices.MainWindow);
    }

    private static IEnumerable<string> Texts(Window window) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? string.Empty);

    [AvaloniaFact]
    public void The_app_starts_with_its_main_window_and_one_instance_per_settings_file()
    {
        var window = StartApp();

        Assert.True(window.IsVisible);
        Assert.IsType<MainViewModel>(window.DataContext);
        Assert.Contains("Set up my first backup", window.GetLogicalDescendants().OfType<Button>().Select(b => b.Content as string));
        // The started app already holds the claim on its own settings file, so a second claim gets
        // null.
        Assert.Null(SingleInstance.TryClaim(new SettingsService().SettingsPath));
        // A bare file name is a settings file in the current folder.
        using (var claim = SingleInstance.TryClaim("settings.json"))
            Assert.NotNull(claim);
    }

    [AvaloniaFact]
    public void Each_dialog_opens_with_its_real_view_model()
    {
        StartApp();
        var ctx = new AppContext();
        // CloneViewModel below is given this server.
        ctx.Model.Connections.Add(new DatabaseConnection { Name = "Local", ConnectionString = "Host=127.0.0.1;Username=postgres" });
        var record = new BackupRecord { JobName = "Nightly", FilePath = Path.Combine(Path.GetTempPath(), "Nightly_1.backup"), Succeeded = true, Message = "" };
        var service = new UpdateService("1.0.0");
        var dialogs = new (Window Window, string Shows)[]
        {
            (new BackupJobEditWindow { DataContext = new BackupJobEditModel(ctx) }, "New backup job"),
            (new CloneWindow { DataContext = new CloneViewModel(ctx, ctx.Model.Connections[0]) }, "Server"),
            (new RestoreWindow { DataContext = new RestoreViewModel(ctx) }, "No backups in the history. Use Browse… to pick a backup file."),
            (new RelocateBackupWindow(new RelocateBackupViewModel(record)), "Nightly_1.backup"),
            (new OffsiteDestinationEditWindow { DataContext = new OffsiteDestinationEditModel(null!, []) }, "Name"),
            (new UnlockWindow { DataContext = new UnlockViewModel(ctx.License) }, LicenseService.PriceTermsAt(DateTime.UtcNow)),
            (new UpdateWindow(new UpdateViewModel(ctx, service, null, () => false)), "Release notes"),
            (new ConnectionEditWindow { DataContext = new ConnectionEditModel { Name = "Reports" } }, "Host"),
        };

        foreach (var (window, shows) in dialogs)
        {
            window.Show();
            // Runs the work Show queued, such as bindings and layout, before the texts are read.
            Dispatcher.UIThread.RunJobs();
            // A Label's string content is not a TextBlock among the logical descendants, so labels
            // are searched as well.
            Assert.Contains(Texts(window).Concat(window.GetLogicalDescendants().OfType<Label>().Select(l => l.Content as string ?? "")), t => t.Contains(shows));
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Closing_while_work_runs_asks_first_and_stays_open_on_no()
    {
        var window = StartApp();
        var vm = (MainViewModel)window.DataContext!;
        // While busy, closing asks before it goes.
        vm.IsBusy = true;
        string? asked = null;
        // The question is answered from inside its own modal frame.
        Dispatcher.UIThread.Post(() =>
        {
            var box = (DialogWindow)Opened.Last();
            asked = box.Title;
            // false answers No.
            box.CloseDialog(false);
        });

        window.Close();

        Assert.Equal("Backup in progress", asked);
        // The No keeps the main window open.
        Assert.True(window.IsVisible);
        // Cleared so that nothing later is asked to confirm a close.
        vm.IsBusy = false;
    }
}
