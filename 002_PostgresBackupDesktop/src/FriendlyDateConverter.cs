/*
 * Formats a timestamp relative to the local calendar day, with "Today", "Yesterday" or "Tomorrow"
 * plus the time.
 */
using System.Globalization;
using System.Windows.Data;

namespace PostgresBackup.Desktop;

public class FriendlyDateConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value, a non-DateTime value or the default DateTime all show a dash.
        if (value is not DateTime date || date == default)
        {
            return "—";
        }

        var today = DateTime.Today;
        // Only the date part is compared, so any time of day still counts as the same day.
        if (date.Date == today)
        {
            return $"Today {date:HH:mm}";
        }
        if (date.Date == today.AddDays(-1))
        {
            return $"Yesterday {date:HH:mm}";
        }
        if (date.Date == today.AddDays(1))
        {
            return $"Tomorrow {date:HH:mm}";
        }

        // Dates in the current year omit the year. Month names follow the binding culture.
        return date.Year == today.Year
            ? date.ToString("MMM d, HH:mm", culture)
            : date.ToString("MMM d yyyy, HH:mm", culture);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
