using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using NodeEditor.ViewModels;

namespace NodeEditor.UserControls;

/// <summary>
/// A mouse button pressed or released on a node's body.
/// </summary>
public sealed class NodeMouseButtonEventArgs(NodeViewModel node, IInputElement element, MouseButtonEventArgs originalArgs) : EventArgs
{
    public NodeViewModel Node { get; } = node;
    /// <summary>The element that takes the mouse capture while the node is dragged.</summary>
    public IInputElement Element { get; } = element;
    public MouseButtonEventArgs OriginalArgs { get; } = originalArgs;
}

/// <summary>
/// The mouse moving over a node's body.
/// </summary>
public sealed class NodeMouseEventArgs(NodeViewModel node, MouseEventArgs originalArgs) : EventArgs
{
    public NodeViewModel Node { get; } = node;
    public MouseEventArgs OriginalArgs { get; } = originalArgs;
}

/// <summary>
/// A mouse button pressed or released on a port.
/// </summary>
public sealed class PortMouseButtonEventArgs(PortViewModel port, Ellipse ellipse, MouseButtonEventArgs originalArgs) : EventArgs
{
    public PortViewModel Port { get; } = port;
    public Ellipse Ellipse { get; } = ellipse;
    public MouseButtonEventArgs OriginalArgs { get; } = originalArgs;
}

/// <summary>
/// The mouse entering, leaving or moving over a port.
/// </summary>
public sealed class PortMouseEventArgs(PortViewModel port, Ellipse ellipse, MouseEventArgs originalArgs) : EventArgs
{
    public PortViewModel Port { get; } = port;
    public Ellipse Ellipse { get; } = ellipse;
    public MouseEventArgs OriginalArgs { get; } = originalArgs;
}

/// <summary>
/// A node's resize grip has been released.
/// </summary>
public sealed class NodeResizeCompletedEventArgs(NodeViewModel node) : EventArgs
{
    public NodeViewModel Node { get; } = node;
}
