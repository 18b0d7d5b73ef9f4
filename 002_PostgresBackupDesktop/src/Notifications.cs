using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace PostgresBackup.Desktop;

public enum NotificationKind
{
    Info,
    Warning
}

/// <summary>
/// A small pop-up near the corner of the screen that closes by itself after its time; clicking it
/// runs its action. Used while the main window sits in the tray.
/// </summary>
public static class Notifications
{
    public static void Show(string title, string text, NotificationKind kind, TimeSpan duration, Action onClick)
    {
        var popup = new Window
        {
            Title = title,
            Topmost = true,
            ShowInTaskbar = false,
            CanResize = false,
            SystemDecorations = SystemDecorations.BorderOnly,
            Width = 360,
            SizeToContent = SizeToContent.Height,
            Content = new StackPanel
            {
                Margin = new Thickness(14),
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = (kind == NotificationKind.Warning ? "⚠ " : "") + title, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                },
            },
        };
        var closed = false;
        popup.Closed += (_, _) => closed = true;
        popup.PointerPressed += (_, _) =>
        {
            popup.Close();
            onClick();
        };
        popup.Opened += (_, _) =>
        {
            // Bottom right of the screen the pop-up is on, clear of a taskbar.
            if (popup.Screens.ScreenFromWindow(popup) is { } screen)
            {
                var area = screen.WorkingArea;
                var scale = screen.Scaling;
                popup.Position = new PixelPoint(area.Right - (int)((popup.Width + 16) * scale), area.Bottom - (int)((popup.Bounds.Height + 16) * scale));
            }
        };
        popup.Show();
        DispatcherTimer.RunOnce(() => { if (!closed) popup.Close(); }, duration);
    }
}
