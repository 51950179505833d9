/*
 * Shows or collapses an element from a numeric value: it collapses when the value equals a
 * configurable number, 0 by default, and the parameter can invert the outcome.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NorbeTo.Converters;

[ValueConversion(typeof(int), typeof(Visibility))]
public sealed class IntToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var v = ToInt(value);

        var collapsedWhen = 0;
        var invert = false;
        Parse(parameter?.ToString(), ref collapsedWhen, ref invert);

        var baseVis = v == collapsedWhen ? Visibility.Collapsed : Visibility.Visible;
        return invert ? (baseVis == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible) : baseVis;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>
    /// Accepts int, long or double, with casts that drop any fraction, and otherwise parses the
    /// value's text. Null or unparsable input becomes 0, so under the default rule it collapses.
    /// </summary>
    private static int ToInt(object value)
    {
        if (value == null) return 0;

        if (value is int i) return i;
        if (value is long l) return (int)l;
        if (value is double d) return (int)d;

        return int.TryParse(value.ToString(), out var p) ? p : 0;
    }

    private static void Parse(string param, ref int collapsedWhen, ref bool invert)
    {
        if (string.IsNullOrWhiteSpace(param))
            return;

        // Tokens are split on ';', ',' or '|'. "Invert", in any case, turns inversion on, and each
        // integer sets the collapse value, with the last one winning. So "3;Invert" shows the
        // element only when the value is 3.
        var parts = param.Split([';', ',', '|'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in parts)
        {
            var part = raw.Trim();

            if (part.Equals("Invert", StringComparison.OrdinalIgnoreCase))
            {
                invert = true;
                continue;
            }

            if (int.TryParse(part, out var n))
                collapsedWhen = n;
        }
    }
}
