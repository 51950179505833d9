/*
 * Builds a Rect at the origin sized from two bound doubles, using 0 for any missing, non-double or
 * NaN value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NodeEditor.Converters
{
    /// <summary>
    /// Produces a Rect starting at (0,0) with width=values[0], height=values[1].
    /// </summary>
    public class SizeToRectConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double width = 0.0;
            double height = 0.0;

            if (values.Length >= 2)
            {
                if (values[0] is double w && !double.IsNaN(w))
                    width = Math.Max(0.0, w);
                if (values[1] is double h && !double.IsNaN(h))
                    height = Math.Max(0.0, h);
            }

            return new Rect(0, 0, width, height);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
