/*
 * Resolves a port Guid to that port's Type by scanning every port of every node in the shared
 * EditorViewModel.Instance. A non-Guid value, or an id that matches no port, gives null.
 */
using System.Globalization;
using System.Windows.Data;

using NodeEditor.ViewModels.Editor;

namespace NodeEditor.Converters
{
    public class PortTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Guid portId)
            {
                // Find the port in all nodes
                var port = EditorViewModel.Instance.Nodes
                    .SelectMany(n => n.Ports)
                    .FirstOrDefault(p => p.Id == portId);

                // Only the first port whose Id matches is used.
                return port?.Type;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
