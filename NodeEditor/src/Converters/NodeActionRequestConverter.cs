/*
 * Packs the bound node view model and the action id from the converter parameter into a
 * NodeActionRequest. It returns null when there is no first value, when that value is not a
 * NodeViewModel, or when the parameter is not a non-blank string.
 */
using System.Globalization;
using System.Windows.Data;

using NodeEditor.ViewModels;
using NodeEditor.Wpf.Models;

namespace NodeEditor.Converters
{
    public sealed class NodeActionRequestConverter : IMultiValueConverter
    {
        public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Length == 0)
                return null;

            if (values[0] is not NodeViewModel node)
                return null;

            if (parameter is not string actionId || string.IsNullOrWhiteSpace(actionId))
                return null;

            return new NodeActionRequest(node, actionId);
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
