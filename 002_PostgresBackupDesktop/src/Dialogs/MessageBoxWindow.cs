using Avalonia.Controls;
using Avalonia.Layout;
using PostgresBackup.Desktop.Controls;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop.Dialogs;

/// <summary>A plain message box: the message with its icon, and OK or Yes/No. Returns once answered.</summary>
public static class MessageBoxWindow
{
    public static void Show(string message, string title, DialogIcon icon = DialogIcon.None, Window? owner = null) =>
        Open(message, title, icon, owner, question: false, defaultNo: false);

    /// <summary>True for Yes; No, Escape and closing the window are all false.</summary>
    public static bool Confirm(string message, string title, DialogIcon icon = DialogIcon.Question, bool defaultNo = false, Window? owner = null) =>
        Open(message, title, icon, owner, question: true, defaultNo) == true;

    private static bool? Open(string message, string title, DialogIcon icon, Window? owner, bool question, bool defaultNo)
    {
        var window = new DialogWindow
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            MaxWidth = 640,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        Button Add(string text, bool result, bool isDefault)
        {
            var button = new Button { Content = text, IsDefault = isDefault, IsCancel = !result || !question, MinWidth = 80 };
            button.Click += (_, _) => window.CloseDialog(result);
            buttons.Children.Add(button);
            return button;
        }
        Button focused;
        if (question)
        {
            var yes = Add("Yes", true, !defaultNo);
            var no = Add("No", false, defaultNo);
            focused = defaultNo ? no : yes;
        }
        else
        {
            focused = Add("OK", true, true);
        }
        // The box takes the keyboard on its default button, so Return and Escape answer it.
        window.Opened += (_, _) =>
        {
            window.Activate();
            focused.Focus();
        };

        var glyph = icon switch
        {
            DialogIcon.Information => "\uE946",
            DialogIcon.Warning => "\uE7BA",
            DialogIcon.Error => "\uE783",
            DialogIcon.Question => "\uE897",
            _ => null,
        };
        var body = new DockPanel { Margin = new Avalonia.Thickness(20), LastChildFill = true };
        DockPanel.SetDock(buttons, Dock.Bottom);
        buttons.Margin = new Avalonia.Thickness(0, 16, 0, 0);
        body.Children.Add(buttons);
        if (glyph is not null)
        {
            var mark = new AppIcon { Glyph = glyph, FontSize = 24, Margin = new Avalonia.Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(mark, Dock.Left);
            body.Children.Add(mark);
        }
        body.Children.Add(new SelectableTextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 560 });
        window.Content = body;
        return Modal.Show(window, owner ?? AvaloniaUiServices.ActiveWindow);
    }
}
