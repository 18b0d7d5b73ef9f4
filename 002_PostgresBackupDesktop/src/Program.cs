using Avalonia;
using Avalonia.Controls;

namespace PostgresBackup.Desktop;

public static class Program
{
    /// <summary>
    /// The app decides itself when to end: hiding the window to the tray must not end it, and
    /// closing the main window does (see <see cref="App"/>).
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);

    /// <summary>Also what the previewer and the headless tests start from.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
