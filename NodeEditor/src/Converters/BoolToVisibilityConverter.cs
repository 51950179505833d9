/*
 * Maps a bool binding to a WPF Visibility and back, applying the optional inversion in both
 * directions. Any non-bool input counts as false, so null ends up hidden or collapsed unless
 * Invert is set.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NodeEditor.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public bool Invert { get; set; } = false;

        /// <summary>
        /// Determines whether the item becomes "Hidden" or "Collapsed"
        /// <para>True: Hidden</para>
        /// <para>False: Collapsed</para>
        /// </summary>
        public bool HiddenInsteadOfCollapsed { get; set; } = false;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var boolValue = false;

            if (value is bool boolVal)
                boolValue = boolVal;

            if (Invert)
                boolValue = !boolValue;

            if (boolValue)
                return Visibility.Visible;

            // A false result yields Hidden, which keeps its layout space, or Collapsed, which
            // frees it.
            return HiddenInsteadOfCollapsed ? Visibility.Hidden : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visibility;

            if (value is Visibility vis)
                visibility = vis;
            else
                return Binding.DoNothing;

            // Hidden and Collapsed both read back as false, or as true when inverted;
            // non-Visibility input leaves the source untouched through Binding.DoNothing.
            return Invert ? visibility != Visibility.Visible : visibility == Visibility.Visible;
        }
    }
}
