using System.Globalization;
using Avalonia.Data.Converters;

namespace PostgresBackup.Desktop;

public class FileSizeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value becomes 0, so it shows as a dash like a zero size.
        var bytes = System.Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture);
        if (bytes <= 0)
        {
            return "—";
        }

        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var index = 0;
        // Stops at TB, so larger values stay in TB; e.g. 1536 becomes "1.5 KB" and 500 becomes
        // "500 B".
        while (bytes >= 1024 && index < units.Length - 1)
        {
            bytes /= 1024;
            index++;
        }

        return index == 0 ? $"{bytes:F0} {units[index]}" : $"{bytes:F1} {units[index]}";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
