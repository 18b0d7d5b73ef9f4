/*
 * Stateless WPF binding converters: two map values to Visibility, one negates a bool in both
 * directions, and one labels a job's target from a server id, a database name and the known
 * connections.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PostgresBackup.Core.Models;

namespace PostgresBackup.Desktop;

public class NotNullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Null and "" collapse; whitespace, false or any other value shows the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not (null or "") ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// The job grid's Target column: the server's name and the database, or a warning
/// when the job's server no longer exists.
/// </summary>
public class JobTargetConverter : IMultiValueConverter
{
    public const string Missing = "⚠ Server missing — edit this job";

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // ElementAtOrDefault and as turn a short or mistyped values array into nulls instead of
        // throwing.
        var id = values.ElementAtOrDefault(0) as string;
        var database = values.ElementAtOrDefault(1) as string;
        var connections = values.ElementAtOrDefault(2) as IEnumerable<DatabaseConnection>;
        var connection = connections?.FirstOrDefault(s => s.Id == id);
        if (connection is null) return Missing;
        // A blank database falls back to the connection's default: name "Prod", database " ",
        // default "app" gives "Prod · app".
        return $"{connection.Name} · {(string.IsNullOrWhiteSpace(database) ? connection.DefaultDatabase : database)}";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public class NotConverter : IValueConverter
{
    /// <summary>
    /// Anything but true, null included, becomes true, and ConvertBack applies the same rule.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(value is bool b && b);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(value is bool b && b);
}

public class AllTrueToVisibilityConverter : IMultiValueConverter
{
    /// <summary>
    /// Every value must be a boxed true; an empty array shows the element, since All holds on no
    /// elements.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.All(v => v is bool b && b) ? Visibility.Visible : Visibility.Collapsed;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
