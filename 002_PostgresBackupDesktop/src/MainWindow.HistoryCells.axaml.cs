/*
 * Builds in code the status badge and the action-button row used as cells in the backup history
 * list, each bound to the history row it sits in. The badge takes its style classes and tooltip
 * from the row's FileExists, FileMissing and Status values. Each action button sends its row as
 * the command parameter to a command on the window's data context, which WindowCommand finds by
 * walking up to the enclosing Window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using PostgresBackup.Desktop.Controls;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a bordered dot badge whose "ok" or "warn" class follows the row's FileExists and
    /// FileMissing flags, with the row's Status text as its tooltip.
    /// </summary>
    private static Control BuildHistoryStatusBadge()
    {
        Border badge = new Border();
        badge.Classes.Add("badge");
        badge.Classes.Add("histStatus");
        badge.BindClass("ok", new Binding("FileExists"), null);
        badge.BindClass("warn", new Binding("FileMissing"), null);
        badge[!ToolTip.TipProperty] = new Binding("Status");
        badge.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Margin = new Thickness(0, 0, 6, 0)
                },
                new TextBlock()
            }
        };
        return badge;
    }

    private static Control BuildHistoryActions()
    {
        Button restoreButton = new Button
        {
            MinHeight = 30,
            Padding = new Thickness(12, 4, 12, 4)
        };
        restoreButton.Classes.Add("secondary");
        // Restore can only be clicked while the backup file exists on disk.
        restoreButton[!Button.IsEnabledProperty] = new Binding("FileExists");
        ToolTip.SetTip(restoreButton, "Restore this backup into a database");
        AutomationProperties.SetName(restoreButton, "Restore this backup");
        // The command lives on the window's data context, not on the row, so it is looked up
        // through the ancestor Window.
        restoreButton[!Button.CommandProperty] = WindowCommand("ConfirmRestoreCommand");
        // An empty Binding resolves to the cell's own data context, so the command receives the
        // whole history entry.
        restoreButton[!Button.CommandParameterProperty] = new Binding();
        restoreButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new AppIcon { Glyph = "\uE777", FontSize = 12, Margin = new Thickness(0, 0, 6, 0) },
                new TextBlock { Text = "Restore" }
            }
        };

        Button locationButton = new Button
        {
            Margin = new Thickness(6, 0, 0, 0)
        };
        locationButton.Classes.Add("icon");
        ToolTip.SetTip(locationButton, "Change this backup's location (move the file, or point to where you moved it)");
        AutomationProperties.SetName(locationButton, "Change backup location");
        locationButton[!Button.CommandProperty] = WindowCommand("PromptChangeBackupLocationCommand");
        locationButton[!Button.CommandParameterProperty] = new Binding();
        locationButton.Content = new AppIcon { Glyph = "\uE8DE" };

        Button deleteButton = new Button
        {
            Margin = new Thickness(6, 0, 0, 0)
        };
        deleteButton.Classes.Add("dangerIcon");
        // This tooltip binds to PlatformText.Current instead of the row.
        deleteButton[!ToolTip.TipProperty] = new Binding("DeleteBackupTooltip") { Source = PlatformText.Current };
        AutomationProperties.SetName(deleteButton, "Delete this backup");
        deleteButton[!Button.CommandProperty] = WindowCommand("PromptDeleteBackupCommand");
        deleteButton[!Button.CommandParameterProperty] = new Binding();
        deleteButton.Content = new AppIcon { Glyph = "\uE74D" };

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                restoreButton,
                locationButton,
                deleteButton
            }
        };
    }

    /// <summary>
    /// Turns a command name into a path off the nearest Window's DataContext. For example,
    /// "PromptDeleteBackupCommand" becomes "DataContext.PromptDeleteBackupCommand". It resolves
    /// only once the control sits inside a Window.
    /// </summary>
    private static Binding WindowCommand(string commandName)
    {
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };
    }
}
