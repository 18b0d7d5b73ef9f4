/*
 * Dialog that focuses its code box on opening, rewrites typed text in upper case without moving
 * the caret, and closes from a click handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PostgresBackup.Desktop;

public partial class UnlockWindow : PostgresBackup.Desktop.Dialogs.DialogWindow
{
    public UnlockWindow()
    {
        InitializeComponent();
        Opened += (_, _) => CodeBox.Focus();
        CodeBox.TextChanged += (_, _) =>
        {
            var t = CodeBox.Text;
            if (t is null)
                return;
            var upper = t.ToUpperInvariant();
            // Reassigning only when the case differs keeps the handler, which fires again on that
            // assignment, from looping.
            if (upper != t)
            {
                // Setting Text can move the caret, so its position is saved and put back.
                var caret = CodeBox.CaretIndex;
                CodeBox.Text = upper;
                CodeBox.CaretIndex = caret;
            }
        };
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
