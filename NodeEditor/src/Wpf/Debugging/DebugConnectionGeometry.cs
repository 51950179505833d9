/*
 * Rebuilds a connection path's geometry from node layout alone, for when port visuals are not
 * shown. Create finds both endpoint nodes and wraps the path's original converter in a new one-way
 * MultiBinding. Its child bindings exist only to trigger re-evaluation. Convert ignores the values
 * it receives and reads current state from the captured connection and nodes. It computes each
 * port's point through Position and passes the pair to the original converter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using NodeEditor.ViewModels;
using NodeEditor.Converters;
using NodeEditor.Wpf.Enums;

namespace NodeEditor.Wpf.Debugging;

internal sealed class DebugConnectionGeometry(
    NodeEditor.Models.Connection connection, NodeEditor.ViewModels.NodeViewModel start,
    NodeViewModel end, IMultiValueConverter converter) : IMultiValueConverter
{
    private static readonly LinearPortPositionConverter InputPosition = new()
        { Side = PortSide.Left, Spacing = 40, PortSize = 30, Offset = -30 };
    private static readonly LinearPortPositionConverter OutputPosition = new()
        { Side = PortSide.Right, Spacing = 40, PortSize = 30, Offset = -14 };

    public static BindingBase? Create(NodeEditor.Models.Connection connection,
        IEnumerable<NodeViewModel> nodes, BindingBase original)
    {
        var start = nodes.FirstOrDefault(node => node.Id == connection.StartNodeId);
        var end = nodes.FirstOrDefault(node => node.Id == connection.EndNodeId);
        // Returns null, so the caller gets no replacement, when either node id is missing from
        // nodes or the original binding is not a MultiBinding with a converter.
        if (start == null || end == null || original is not MultiBinding { Converter: { } converter }) return null;

        var binding = new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new DebugConnectionGeometry(connection, start, end, converter)
        };
        // Seven properties for each of the two nodes plus the two port ids make 16 child bindings.
        // Moving, resizing, hiding or changing port counts on either node therefore refreshes the
        // geometry.
        foreach (var node in new[] { start, end })
        {
            foreach (var path in new[] { nameof(NodeViewModel.X), nameof(NodeViewModel.Y),
                         nameof(NodeViewModel.Width), nameof(NodeViewModel.Height),
                         nameof(NodeViewModel.IsHidden), nameof(NodeViewModel.InputPortsCount),
                         nameof(NodeViewModel.OutputPortsCount) })
            {
                binding.Bindings.Add(new Binding(path) { Source = node, Mode = BindingMode.OneWay });
            }
        }
        binding.Bindings.Add(new Binding(nameof(connection.StartPortId)) { Source = connection });
        binding.Bindings.Add(new Binding(nameof(connection.EndPortId)) { Source = connection });
        return binding;
    }
    public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        var source = Position(start, connection.StartPortId);
        var target = Position(end, connection.EndPortId);
        // The original converter receives start X, start Y, end X, end Y, then the two port types.
        // A null from either end gives no geometry.
        return source == null || target == null ? null : converter.Convert(
            [source.Value.point.X, source.Value.point.Y, target.Value.point.X,
                target.Value.point.Y, source.Value.type, target.Value.type],
            typeof(Geometry), parameter, culture);
    }
    private static (Point point, PortType type)? Position(NodeViewModel node, Guid portId)
    {
        if (node.IsHidden) return null;
        var port = node.Ports.FirstOrDefault(port => port.Id == portId);
        if (port == null) return null;
        var input = port.Type == PortType.Input;
        // The index is counted within the port's own side. The second of three input ports passes
        // [1, 3, Width, Height].
        var ports = (input ? node.InputPorts : node.OutputPorts).Cast<PortViewModel>().ToList();
        var converter = input ? InputPosition : OutputPosition;
        object?[] values = [ports.IndexOf(port), ports.Count, node.Width, node.Height];
        var x = (double)converter.Convert(values, typeof(double), "X", CultureInfo.InvariantCulture)!;
        var y = (double)converter.Convert(values, typeof(double), "Y", CultureInfo.InvariantCulture)!;
        // The converted X and Y are relative to the node, so the node's position and fixed
        // per-side offsets are added.
        return (new Point(node.X + x + (input ? 17 : 57), node.Y + y + 16), port.Type);
    }
    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
