/*
 * Acts as a base for WPF user controls that host a node control and want to look like the node
 * control to outside listeners. Subclasses call AttachNodeControl once with their inner control;
 * from then on, node and port mouse events raised by that control are raised again from the host,
 * with the host as sender. NodeResizeCompleted is not forwarded from the inner control; subclasses
 * raise it themselves through RaiseNodeResizeCompleted. NodeActionCommand is a bindable command
 * slot that defaults to null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NodeEditor.ViewModels;

namespace NodeEditor.UserControls;

public abstract class NodeControlHostBase : UserControl
{
    public static readonly DependencyProperty NodeActionCommandProperty = DependencyProperty.Register(
        nameof(NodeActionCommand),
        typeof(ICommand),
        typeof(NodeControlHostBase),
        new PropertyMetadata(null));

    public ICommand NodeActionCommand
    {
        get => (ICommand)GetValue(NodeActionCommandProperty);
        set => SetValue(NodeActionCommandProperty, value);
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
    /// <summary>Raised when a node resize has completed.</summary>
    public event EventHandler<NodeResizeCompletedEventArgs>? NodeResizeCompleted;

    /// <summary>
    /// Subscribes to all events from the provided NodeControlBase and re-raises
    /// each of them from this host.
    /// </summary>
    protected void AttachNodeControl(NodeControlBase nodeControl)
    {
        // Each subscription is an anonymous lambda, so it cannot be removed by itself. Calling
        // this twice with the same control raises every forwarded event twice. The sender becomes
        // the host, while the event arguments pass through unchanged.
        nodeControl.NodeLeftButtonDown += (_, e) => NodeLeftButtonDown?.Invoke(this, e);
        nodeControl.NodeLeftButtonUp += (_, e) => NodeLeftButtonUp?.Invoke(this, e);
        nodeControl.NodeMouseMove += (_, e) => NodeMouseMove?.Invoke(this, e);
        nodeControl.NodeRightButtonDown += (_, e) => NodeRightButtonDown?.Invoke(this, e);
        nodeControl.PortLeftButtonDown += (_, e) => PortLeftButtonDown?.Invoke(this, e);
        nodeControl.PortMouseEnter += (_, e) => PortMouseEnter?.Invoke(this, e);
        nodeControl.PortMouseLeave += (_, e) => PortMouseLeave?.Invoke(this, e);
        nodeControl.PortMouseMove += (_, e) => PortMouseMove?.Invoke(this, e);
        nodeControl.PortLeftButtonUp += (_, e) => PortLeftButtonUp?.Invoke(this, e);
    }

    protected void RaiseNodeResizeCompleted(NodeViewModel node)
    {
        // The only place that raises NodeResizeCompleted. Subclasses must call it when a resize
        // ends, or listeners never hear of it.
        NodeResizeCompleted?.Invoke(this, new NodeResizeCompletedEventArgs(node));
    }
}
