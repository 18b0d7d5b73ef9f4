/*
 * Turns a byte count into readable text, and shows a dash when there is no size.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Desktop;

public class FileSizeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null is treated as 0. Any numeric type is read as a double, and the fraction is dropped
        // by the cast to long.
        var bytes = System.Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture);
        // e.g. 1536 becomes "1.5 KB" and 500 becomes "500 B", as in the core's sentences.
        return bytes <= 0 ? "—" : TrialSummary.FormatSize((long)bytes);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
