/*
 * Turns raw WPF mouse input on one node's inner border, its port ellipses and its resize thumb
 * into typed events that carry the NodeViewModel or PortViewModel the element is bound to. The
 * node is read from the control's DataContext and each port from its ellipse's DataContext; when
 * either is missing, the input is dropped and no event is raised. The port button handlers mark
 * the routed event handled, so a press on a port does not also start node input. During a resize
 * drag the view model's Width and Height are changed directly, and ResizeCompleted is raised on
 * release; the host controls relay it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using NodeEditor.ViewModels;

namespace NodeEditor.UserControls;

/// <summary>
/// The visual frame of one node: its border, body, port ellipses and resize grip. It turns mouse
/// input on the body and on the ports into node and port events for the editor.
/// </summary>
public partial class NodeControlBase : UserControl
{
    /// <summary>
    /// Defaults to null, so the frame shows nothing inside its border until a node type sets Body.
    /// </summary>
    public static readonly DependencyProperty BodyProperty = DependencyProperty.Register(
        nameof(Body),
        typeof(object),
        typeof(NodeControlBase),
        new PropertyMetadata(null));

    public NodeControlBase()
    {
        InitializeComponent();
    }

    /// <summary>What the node type shows inside the border.</summary>
    public object? Body
    {
        get => GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public event EventHandler<NodeMouseButtonEventArgs>? NodeLeftButtonDown;
    public event EventHandler<NodeMouseButtonEventArgs>? NodeLeftButtonUp;
    public event EventHandler<NodeMouseEventArgs>? NodeMouseMove;
    public event EventHandler<NodeMouseButtonEventArgs>? NodeRightButtonDown;
    public event EventHandler<PortMouseButtonEventArgs>? PortLeftButtonDown;
    public event EventHandler<PortMouseEventArgs>? PortMouseEnter;
    public event EventHandler<PortMouseEventArgs>? PortMouseLeave;
    public event EventHandler<PortMouseEventArgs>? PortMouseMove;
    public event EventHandler<PortMouseButtonEventArgs>? PortLeftButtonUp;
    /// <summary>Raised when the resize grip is released.</summary>
    public event EventHandler<NodeResizeCompletedEventArgs>? ResizeCompleted;

    /// <summary>
    /// Read again on every access, so it follows DataContext changes; a DataContext that is not a
    /// NodeViewModel gives null, and each handler then raises nothing.
    /// </summary>
    private NodeViewModel? Node => DataContext as NodeViewModel;

    private void InnerBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Node is { } node) NodeLeftButtonDown?.Invoke(this, new NodeMouseButtonEventArgs(node, InnerBorder, e));
    }

    private void InnerBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (Node is { } node) NodeLeftButtonUp?.Invoke(this, new NodeMouseButtonEventArgs(node, InnerBorder, e));
    }

    private void InnerBorder_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Node is { } node) NodeRightButtonDown?.Invoke(this, new NodeMouseButtonEventArgs(node, InnerBorder, e));
    }

    private void InnerBorder_MouseMove(object sender, MouseEventArgs e)
    {
        if (Node is { } node) NodeMouseMove?.Invoke(this, new NodeMouseEventArgs(node, e));
    }

    // Button presses and releases on a port stop here, so they never reach the node body.
    private void Port_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The pattern needs both an Ellipse sender and a PortViewModel DataContext; if either is
        // missing, Handled is left unset and the press goes on to any outer handlers.
        if (sender is Ellipse { DataContext: PortViewModel port } ellipse)
        {
            PortLeftButtonDown?.Invoke(this, new PortMouseButtonEventArgs(port, ellipse, e));
            e.Handled = true;
        }
    }

    private void Port_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is Ellipse { DataContext: PortViewModel port } ellipse)
        {
            PortLeftButtonUp?.Invoke(this, new PortMouseButtonEventArgs(port, ellipse, e));
            e.Handled = true;
        }
    }

    private void Port_MouseEnter(object sender, MouseEventArgs e)
    {
        // Unlike the button handlers, the enter, leave and move handlers never set Handled.
        if (sender is Ellipse { DataContext: PortViewModel port } ellipse) PortMouseEnter?.Invoke(this, new PortMouseEventArgs(port, ellipse, e));
    }

    private void Port_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Ellipse { DataContext: PortViewModel port } ellipse) PortMouseLeave?.Invoke(this, new PortMouseEventArgs(port, ellipse, e));
    }

    private void Port_MouseMove(object sender, MouseEventArgs e)
    {
        if (sender is Ellipse { DataContext: PortViewModel port } ellipse) PortMouseMove?.Invoke(this, new PortMouseEventArgs(port, ellipse, e));
    }

    /// <summary>The view model keeps the size within the node's min and max bounds.</summary>
    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // A node with CanResize false ignores the drag completely, and its size stays as it is.
        if (Node is not { CanResize: true } node) return;
        // The change is added to the current size: a Width of 200 with a HorizontalChange of 15
        // asks for 215, and the view model then applies its bounds.
        node.Width += e.HorizontalChange;
        node.Height += e.VerticalChange;
    }

    private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Raised whenever a node is bound, including for a node with CanResize false whose size
        // did not change.
        if (Node is { } node) ResizeCompleted?.Invoke(this, new NodeResizeCompletedEventArgs(node));
    }
}
