using System;
using System.Globalization;
using System.Windows.Data;

namespace NodeEditor.Converters
{
    /// <summary>
    /// Computes a ScaleTransform factor so that the visual element is scaled around
    /// its center, producing an effective outset proportional to its size (clamped).
    /// Values: [0] = ActualWidth (double), [1] = ActualHeight (double)
    /// Parameter: "X" or "Y" (defaults to "X")
    /// </summary>
    public sealed class SizeOutsetToScaleConverter : IMultiValueConverter
    {
        /// <summary>
        /// Additional outset as a fraction of the base dimension. 0.2 = 20% of size.
        /// </summary>
        public double OutsetRatio { get; set; } = 0.18;

        /// <summary>
        /// Minimum additional outset in pixels regardless of size.
        /// </summary>
        public double MinOutset { get; set; } = 10.0;

        /// <summary>
        /// Maximum additional outset in pixels, regardless of size.
        /// </summary>
        public double MaxOutset { get; set; } = 120.0;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
                return 1.0; // no scaling by default

            if (!TryGetDouble(values[0], out var width))
                return 1.0;
            if (!TryGetDouble(values[1], out var height))
                return 1.0;

            if (width <= 0 || height <= 0)
                return 1.0;

            var axis = (parameter as string) ?? "X";

            double baseDim = axis.Equals("Y", StringComparison.OrdinalIgnoreCase) ? height : width;
            // Example: width 400 gives 72 px, inside the 10..120 px range, so the factor is (400 +
            // 144) / 400 = 1.36.
            double outsetPx = Clamp(baseDim * OutsetRatio, MinOutset, MaxOutset);

            // We want an outward band of +outsetPx in total size along the axis
            // ScaleFactor = (baseDim + 2*outsetPx) / baseDim
            double factor = (baseDim + 2.0 * outsetPx) / baseDim;
            return factor;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// Only double, float, int and invariant-culture numeric strings are accepted; types such
        /// as long or decimal fail, and the converter returns 1.0.
        /// </summary>
        private static bool TryGetDouble(object value, out double result)
        {
            switch (value)
            {
                case double d:
                    result = d;
                    return true;
                case float f:
                    result = f;
                    return true;
                case int i:
                    result = i;
                    return true;
                case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                    result = parsed;
                    return true;
                default:
                    result = 0.0;
                    return false;
            }
        }
    }
}
