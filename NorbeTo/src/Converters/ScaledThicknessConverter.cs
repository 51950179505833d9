using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NorbeTo.Converters
{
    /// <summary>
    /// Converter that scales a thickness value based on screen height.
    /// The thickness amount is divided by the screen height percentage.
    /// </summary>
    public class ScaledThicknessConverter : IValueConverter
    {
        /// <summary>
        /// Converts the thickness value by scaling it based on screen height.
        /// </summary>
        /// <param name="value">The screen height value (as double).</param>
        /// <param name="targetType">The target type (Thickness).</param>
        /// <param name="parameter">The parameter containing the thickness value to scale.</param>
        /// <param name="culture">The culture info for conversion.</param>
        /// <returns>A Thickness with the top value scaled by the screen height percentage.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing, non-double or non-positive height falls back to 1, so the parameter is
            // used unscaled and there is never a division by zero.
            double screenHeight = value is double height && height > 0 ? height : 1.0;
            // The parameter is parsed with the invariant culture, so XAML must write it with a dot
            // as the decimal separator.
            double thicknessValue = parameter != null && double.TryParse(parameter.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var tv)
                ? tv
                : 0.0;

            // Scale the thickness by dividing by the screen height percentage
            double scaledTop = thicknessValue / screenHeight;

            // Only the top side is set; the left, right and bottom margins are always 0.
            return new Thickness(0, scaledTop, 0, 0);
        }

        /// <summary>
        /// Converts back (not used in one-way binding scenario).
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
