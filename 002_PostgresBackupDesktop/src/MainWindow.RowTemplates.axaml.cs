/*
 * Builds the control trees shown for each backup row and each log row of the window's lists. Each
 * template factory ignores its arguments and calls a builder, so every item gets a fresh tree
 * whose text and colours come from bindings to the item's properties. Brushes, the monospace font
 * and converters are looked up from resources when each row is built.
 */
using PostgresBackup.Desktop.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace PostgresBackup.Desktop;

/// <summary>
/// Code-behind for the Avalonia <see cref="MainWindow"/>.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Item template for a backup row: icon, name and friendly date.</summary>
    private FuncDataTemplate<object> CreateBackupRowTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildBackupRow());

    /// <summary>Item template for a log row: time, level, source and message.</summary>
    private FuncDataTemplate<object> CreateLogRowTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildLogRow());

    private Control BuildBackupRow()
    {
        // The border draws only a top edge, so stacked rows get a separator line between them,
        // with vertical padding for spacing.
        var row = new Border
        {
            BorderBrush = this.FindResource("BorderBrush") as IBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 10)
        };

        // The icon and date columns size to their content and the name takes the remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.Child = grid;

        // No column is set for the icon, so it stays in column 0.
        var icon = new AppIcon
        {
            Glyph = "\uE74E",
            Foreground = this.FindResource("PrimaryBrush") as IBrush
        };
        grid.Children.Add(icon);

        var name = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var date = new TextBlock
        {
            Foreground = this.FindResource("TextSecondaryBrush") as IBrush,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(date, 2);
        // CreatedAt is passed through the FriendlyDate converter from resources before it is
        // shown.
        date.Bind(TextBlock.TextProperty, new Binding("CreatedAt")
        {
            Converter = this.FindResource("FriendlyDate") as IValueConverter
        });
        grid.Children.Add(date);

        return row;
    }

    private Control BuildLogRow()
    {
        // The font is looked up once and applied to each cell only when found, so otherwise the
        // cells keep their default font.
        var mono = this.FindResource("MonoFont") as FontFamily;

        // The fixed widths for time, level and source keep columns aligned across every log row,
        // and the message fills the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("112,76,120,*") };

        var time = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF64748B)),
            FontSize = 12
        };
        if (mono is not null) time.FontFamily = mono;
        // The format shows month-day and 24-hour time and drops the year.
        time.Bind(TextBlock.TextProperty, new Binding("Timestamp") { StringFormat = "{0:MM-dd HH:mm:ss}" });
        grid.Children.Add(time);

        var level = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        if (mono is not null) level.FontFamily = mono;
        Grid.SetColumn(level, 1);
        level.Bind(TextBlock.TextProperty, new Binding("Level"));
        // Level is bound twice, once as text and once through LogLevelBrush to pick its colour.
        level.Bind(TextBlock.ForegroundProperty, new Binding("Level")
        {
            Converter = this.FindResource("LogLevelBrush") as IValueConverter
        });
        grid.Children.Add(level);

        // A long source is cut with an ellipsis to fit its 120-wide column, while the message
        // wraps instead.
        var source = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFA5B4CF)),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        if (mono is not null) source.FontFamily = mono;
        Grid.SetColumn(source, 2);
        source.Bind(TextBlock.TextProperty, new Binding("Source"));
        grid.Children.Add(source);

        var message = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFE2E8F0)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        if (mono is not null) message.FontFamily = mono;
        Grid.SetColumn(message, 3);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        grid.Children.Add(message);

        // The grid is returned without a border, so log rows have no separator line, unlike backup
        // rows.
        return grid;
    }
}
