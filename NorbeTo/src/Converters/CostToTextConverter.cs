/*
 * Formats a decimal or int cost as text: "Unknown" for null or other types, "FREE" for zero, and
 * otherwise the number in the given or current culture.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NorbeTo.Converters;

public class CostToTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        if (value is null) return "Unknown";
        decimal actual;
        if (value is decimal d) actual = d;
        else if (value is int i) actual = i;
        else return "Unknown";

        if (actual == 0m) return "FREE";

        var ci = culture ?? CultureInfo.CurrentCulture;
        // Whole values lose their trailing zeros, so 5.00m shows as "5", while 5.50m keeps its
        // scale and shows as "5.50".
        string text = decimal.Truncate(actual) == actual
            ? decimal.Truncate(actual).ToString(ci)
            : actual.ToString(ci);

        return text;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture) 
        => Binding.DoNothing;
}
