/*
 * Shows only the last part of a path.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace PostgresBackup.Desktop;

public class FileNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var path = value as string;
        // Null or empty gives an empty string. Otherwise a path like C:\backups\db.dump becomes
        // db.dump.
        return path is { Length: > 0 } ? Path.GetFileName(path) : string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
