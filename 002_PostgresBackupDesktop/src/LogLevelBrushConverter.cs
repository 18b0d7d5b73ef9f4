/*
 * Colours a log line by its level name. The brushes are static, so every conversion shares the
 * same three instances.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PostgresBackup.Desktop;

public partial class LogLevelBrushConverter : IValueConverter
{
    private static readonly Brush Error = Frozen("#F87171");
    private static readonly Brush Warning = Frozen("#FBBF24");
    private static readonly Brush Info = Frozen("#60A5FA");

    /// <summary>
    /// Matching is exact and case-sensitive, so "error", null or any other text gets the Info
    /// brush.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string) switch
        {
            "Error" => Error,
            "Warning" => Warning,
            _ => Info,
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
