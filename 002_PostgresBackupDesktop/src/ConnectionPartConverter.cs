using System.Windows.Data;
using Npgsql;

namespace PostgresBackup.Desktop;

/// <summary>
/// Shows one piece of a PostgreSQL connection string in its card.
///
/// The whole string contains the password, so the card only shows the host,
/// database, or user name.
/// </summary>
public class ConnectionPartConverter : IValueConverter
{
    /// <summary>
    /// Only the chosen part is returned, never the whole string, so the password is never
    /// displayed.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        try
        {
            var builder = new NpgsqlConnectionStringBuilder(value as string ?? string.Empty);

            // An unknown or missing parameter gives "host:port", e.g. "db1:5432".
            return (parameter as string) switch
            {
                "database" => builder.Database ?? string.Empty,
                "host" => builder.Host ?? string.Empty,
                "user" => builder.Username ?? string.Empty,
                _ => $"{builder.Host}:{builder.Port}",
            };
        }
        catch
        {
            // A string Npgsql cannot parse shows as blank instead of failing the binding.
            return string.Empty;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
