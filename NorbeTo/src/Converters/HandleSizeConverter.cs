/*
 * Divides a base handle size by the zoom so that handles keep a constant on-screen size as the
 * view zooms.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NorbeTo.Converters;
public class HandleSizeConverter : IValueConverter
{
    public object Convert(object value, Type targetType,
                          object parameter, CultureInfo culture)
    {
        double zoom = 1;
        if (value is double z && z > 0) zoom = z;

        double baseSize = 12;
        if (parameter != null &&
            double.TryParse(parameter.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double b))
            baseSize = b;

        // With base 12 and zoom 2 this gives 6. A zoom that is not a positive double counts as 1,
        // and a non-finite or non-positive result falls back to the base size.
        double size = baseSize / zoom;
        if (double.IsNaN(size) || double.IsInfinity(size) || size <= 0) size = baseSize;
        return size;
    }

    public object ConvertBack(object value, Type targetType,
                              object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
