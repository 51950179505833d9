/*
 * Turns a brush size and a zoom factor, bound as two values, into an on-screen size. Inputs that
 * are missing or not doubles count as 1.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace NorbeTo.Converters;

public class BrushScaledSizeConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        var brushSizeWorldPx = values.Length > 0 && values[0] is double brushSize ? brushSize : 1;
        var zoom = values.Length > 1 && values[1] is double currentZoom ? currentZoom : 1;

        // Zoom is floored at 0.001 and the result at 1, so brush 5 at zoom 0.5 gives 2.5 and brush
        // 0.2 at zoom 2 gives 1.
        return Math.Max(1, brushSizeWorldPx * Math.Max(zoom, 0.001));
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        return targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}
