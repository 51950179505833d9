/*
 * Turns a bound DateTime into an English "N units ago" label measured against the current UTC
 * time, by trying an ordered list of threshold rules and formatting with the first that matches;
 * any other input gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace NorbeTo.Converters;

public class RelativeTimeConverter : IValueConverter
{
    /// <summary>
    /// Order matters: First takes the earliest match, so each predicate needs only an upper bound,
    /// and the final catch-all keeps First from throwing. Example: 90 minutes fails TotalMinutes
    /// &lt; 60, then passes TotalHours 1.5 &lt; 24, giving "1 hour ago"; 20 days gives 20 / 7
    /// truncated to "2 weeks ago".
    /// </summary>
    private readonly List<(Func<TimeSpan, bool> Predicate, Func<TimeSpan, string> Formatter)> _formatters =
    [
        // Just now
        (diff => diff.TotalSeconds < 5, _ => "Just now"),

        // Second(s)
        (diff => diff.TotalSeconds < 60, diff => FormatPeriod((int)diff.TotalSeconds, "second")),

        // Minute(s)
        (diff => diff.TotalMinutes < 60, diff => FormatPeriod((int)diff.TotalMinutes, "minute")),

        // Hour(s)
        (diff => diff.TotalHours < 24, diff => FormatPeriod((int)diff.TotalHours, "hour")),

        // Day(s)
        (diff => diff.TotalDays < 7, diff => FormatPeriod((int)diff.TotalDays, "day")),

        // Week(s)
        (diff => diff.TotalDays < 30, diff => FormatPeriod((int)(diff.TotalDays / 7), "week")),

        // Month(s)
        (diff => diff.TotalDays < 365, diff => FormatPeriod((int)(diff.TotalDays / 30), "month")),

        // Year(s)
        (_ => true, diff => FormatPeriod((int)(diff.TotalDays / 365), "year"))
    ];

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DateTime time)
        {
            // A time later than now gives a negative span, which passes the first rule and shows
            // "Just now".
            var difference = DateTime.UtcNow - time;
            return _formatters.First(f => f.Predicate(difference)).Formatter(difference);
        }

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Adds "s" for every count except exactly 1, so 2 gives "2 days ago".
    /// </summary>
    private static string FormatPeriod(int value, string unit) =>
        $"{value} {unit}{(value != 1 ? "s" : "")} ago";
}
