/*
 * Returns a bool rather than a Visibility. It is true only for an int above zero, and "invert"
 * flips the result.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace PostgresBackup.Desktop;

public class CountToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-int value, such as a long, counts as zero. So 0 gives false, and with
        // "invert" gives true.
        var visible = value is int count && count > 0;
        if ((parameter as string) == "invert")
        {
            visible = !visible;
        }
        return visible;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
