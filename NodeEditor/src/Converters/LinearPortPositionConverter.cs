/*
 * Computes the left or top of one port so that a group of ports sits centred along one side of its
 * parent, Spacing pixels apart. Side chooses the edge, and the port index and count set the
 * position along it. The parent size places the port flush against that edge, then Offset shifts
 * it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NodeEditor.Converters
{
    /// <summary>
    /// Positions ports along the parent sides with fixed spacing and a small inward offset.
    /// Values order: [0]=PortIndex (int), [1]=PortCount (int),
    /// [2]=ActualWidth (double), [3]=ActualHeight (double).
    /// Parameter: "X" or "Y".
    /// </summary>
    public class LinearPortPositionConverter : IMultiValueConverter
    {
        public PortSide Side { get; set; } = default;
        public double Spacing { get; set; } = 40.0;
        public double PortSize { get; set; } = 34;
        public double Offset { get; set; } = 0.0;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Missing or short input, a count of zero or less, and a parent with no positive size
            // all yield 0.0.
            if (values == null || values.Length < 4)
                return 0.0;

            int index = SafeInt(values[0]);
            int count = SafeInt(values[1]);
            double width = SafeDouble(values[2]);
            double height = SafeDouble(values[3]);

            // Any parameter other than exactly "Y" returns the left coordinate.
            string axis = (parameter as string) ?? "X";

            if (count <= 0 || width <= 0 || height <= 0)
                return 0.0;

            // Positions are first worked out as port centres, then turned into top-left corners by
            // subtracting half of PortSize.
            double halfPort = PortSize / 2.0;

            // Center all ports around the middle: offsets are -k..+k in fixed pixels
            double center = (count - 1) / 2.0;

            double desiredCenterX = 0.0; // along X axis
            double desiredCenterY = 0.0; // along Y axis
            // Example: Side Left, count 3, height 100, PortSize 34, Spacing 40, Offset 0. The
            // center is 1, so index 0 gets centre (17, 50 - 40) = (17, 10) and returns left 0, top
            // -7. Nothing clamps the result, so many ports can reach beyond the parent.
            switch (Side)
            {
                case PortSide.Left:
                    desiredCenterX = halfPort + Offset;
                    desiredCenterY = height / 2.0 + (index - center) * Spacing;
                    break;
                case PortSide.Right:
                    // Subtracting half the port puts the port's right edge on the parent's right
                    // edge before Offset is added.
                    desiredCenterX = (width - halfPort) + Offset;
                    desiredCenterY = height / 2.0 + (index - center) * Spacing;
                    break;
                case PortSide.Top:
                    desiredCenterX = width / 2.0 + (index - center) * Spacing;
                    desiredCenterY = halfPort + Offset;
                    break;
                case PortSide.Bottom:
                    desiredCenterX = width / 2.0 + (index - center) * Spacing;
                    desiredCenterY = (height - halfPort) + Offset;
                    break;
                // A Side value outside the four handled cases places the port at 0.
                default:
                    return 0.0;
            }

            double left = desiredCenterX - halfPort;
            double top = desiredCenterY - halfPort;
            return axis == "Y" ? top : left;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private static int SafeInt(object value)
        {
            // A non-IConvertible value reads as 0, so a missing count falls into the 0.0 case
            // above.
            return value is IConvertible conv ? conv.ToInt32(CultureInfo.InvariantCulture) : 0;
        }

        private static double SafeDouble(object value)
        {
            return value is IConvertible conv ? conv.ToDouble(CultureInfo.InvariantCulture) : 0.0;
        }
    }
}
