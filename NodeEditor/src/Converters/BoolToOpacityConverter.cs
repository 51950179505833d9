/*
 * Maps a bool binding value to one of two opacity values, optionally inverted. A non-bool value
 * counts as false. A numeric ConverterParameter replaces only the "true" opacity, and the
 * converter never writes back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NodeEditor.Converters;

public sealed class BoolToOpacityConverter : IValueConverter
{
    public bool Invert { get; set; }
    public double WhenTrue { get; set; } = 0.2;
    public double WhenFalse { get; set; } = 1.0;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var state = value is bool b && b;
        state = Invert ? !state : state;

        var whenTrue = WhenTrue;
        var whenFalse = WhenFalse;

        // The parameter is parsed with the invariant culture, so "0.5" means half opacity whatever
        // the UI locale.
        if (parameter is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
            whenTrue = p;

        return state ? whenTrue : whenFalse;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
