/*
 * Hides the connection, port and image layers of an editor by overriding dependency properties on
 * elements in its visual tree, and undoes each override once it is no longer wanted. SetLayers
 * records the flags and queues Apply on the dispatcher. Apply walks the tree, builds the desired
 * overrides, restores those that dropped out and creates new ones. The item container generators
 * of the node and connection lists are watched, so newly generated elements trigger another pass.
 * Unloading restores everything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using NodeEditor.Models;
using NodeEditor.UserControls;
using NodeEditor.ViewModels.Editor;
using NodeEditor.Wpf.Behaviors;
using Path = System.Windows.Shapes.Path;

namespace NodeEditor.Wpf.Debugging;

internal sealed class EditorDebugRendering
{
    private readonly EditorControl _editor;
    /// <summary>
    /// Holds one override per target and property pair, each keeping the state from before any
    /// debug value was applied.
    /// </summary>
    private readonly Dictionary<(DependencyObject target, DependencyProperty property), DebugPropertyOverride> _overrides = [];
    private readonly HashSet<ItemContainerGenerator> _generators = [];
    private DispatcherOperation? _pending;
    /// <summary>
    /// _refreshEndpoints asks for connection endpoints to be recomputed from port visuals once
    /// ports are shown again.
    /// </summary>
    private bool _hideConnections, _hidePorts, _hideImages, _refreshEndpoints;
    public EditorDebugRendering(EditorControl editor)
    {
        _editor = editor;
        editor.Loaded += (_, _) => QueueApply();
        // Aborting the queued pass and unsubscribing first ensures nothing reapplies overrides
        // after they are restored. A later Loaded rebuilds them from the current flags.
        editor.Unloaded += (_, _) =>
        {
            _pending?.Abort(); _pending = null;
            ObserveGenerators([]);
            RestoreAll();
        };
    }

    public void SetLayers(bool hideConnections, bool hidePorts, bool hideImages)
    {
        _editor.Dispatcher.VerifyAccess();
        // Set only when ports go from hidden to shown. The |= keeps an earlier request alive until
        // an Apply with ports visible consumes it.
        _refreshEndpoints |= _hidePorts && !hidePorts;
        _hideConnections = hideConnections;
        _hidePorts = hidePorts;
        _hideImages = hideImages;
        QueueApply();
    }
    private void QueueApply()
    {
        // Coalesces repeated requests into one pending Render-priority pass. Nothing is queued
        // while unloaded, because Loaded queues its own pass.
        if (!_editor.IsLoaded || _pending is { Status: DispatcherOperationStatus.Pending }) return;
        _pending = _editor.Dispatcher.BeginInvoke(DispatcherPriority.Render, () => { _pending = null; Apply(); });
    }
    private void Apply()
    {
        if (!_editor.IsLoaded) return;
        var desired = new Dictionary<(DependencyObject target, DependencyProperty property), object?>();
        // With every layer off, the walk is skipped and desired stays empty, so the loops below
        // restore and drop every existing override.
        var descendants = _hideConnections || _hidePorts || _hideImages ? Descendants(_editor).OfType<FrameworkElement>().ToArray() : [];
        var controls = descendants.OfType<ItemsControl>().ToArray();
        ObserveGenerators(controls.Where(control => control.Name == "NodesItemsControl" || IsConnections(control)));
        foreach (var element in descendants)
        {
            if (element is ItemsControl control &&
                ((_hideConnections && IsConnections(control)) ||
                (_hidePorts && control.Name is "InputPortsItemsControl" or "OutputPortsItemsControl")))
            {
                // Clearing ItemsSource removes the generated items, and collapsing hides the
                // control itself.
                desired[(control, ItemsControl.ItemsSourceProperty)] = null;
                desired[(control, UIElement.VisibilityProperty)] = Visibility.Collapsed;
            }
            if ((_hideConnections || _hidePorts) && element.Name == "DraggingLine")
            {
                desired[(element, UIElement.VisibilityProperty)] = Visibility.Collapsed;
                desired[(element, UIElement.ClipProperty)] = Geometry.Empty;
            }
            // With ports hidden but connections shown, each connection path gets a binding
            // computed from node layout. The original binding is read from the saved state, so a
            // later pass wraps the real converter and not the replacement.
            if (_hidePorts && !_hideConnections && element is Path
            {
                DataContext: Connection connection
            } && _editor.DataContext is EditorViewModel viewModel &&
                DebugConnectionGeometry.Create(connection, viewModel.Nodes,
                    OriginalBinding(element, Path.DataProperty)) is { } binding)
            {
                desired[(element, Path.DataProperty)] = binding;
            }
            if (_hideImages)
            {
                switch (element)
                {
                    case Image image:
                        desired[(image, Image.SourceProperty)] = null;
                        desired[(image, UIElement.VisibilityProperty)] = Visibility.Collapsed;
                        break;
                    // The first matching Border case wins. The ImageBrush case only handles
                    // borders without a cached-image source.
                    case Border image when OriginalBinding(image,
                                               CachedBackgroundImageBehavior.SourceProperty) != null ||
                                           OriginalValue(image,
                                               CachedBackgroundImageBehavior.SourceProperty) != null:
                        desired[(image, CachedBackgroundImageBehavior.SourceProperty)] = null;
                        desired[(image, UIElement.VisibilityProperty)] = Visibility.Collapsed;
                        break;
                    case Border backgroundImage when OriginalValue(backgroundImage,
                                                         Border.BackgroundProperty) is ImageBrush brush:
                        if (!brush.IsFrozen) desired[(brush, ImageBrush.ImageSourceProperty)] = null;
                        desired[(backgroundImage, Border.BackgroundProperty)] = null;
                        desired[(backgroundImage, UIElement.VisibilityProperty)] = Visibility.Collapsed;
                        break;
                }
            }
        }
        // ToArray is needed because entries are removed from the dictionary during the loop.
        foreach (var key in _overrides.Keys.Where(key => !desired.ContainsKey(key)).ToArray())
        {
            _overrides[key].Restore(); _overrides.Remove(key);
        }
        foreach (var (key, value) in desired)
        {
            // A new key captures its original state before the value is applied. An existing key
            // is reapplied only for bindings, because Create builds a fresh binding each pass,
            // while plain values are already in place.
            if (!_overrides.TryGetValue(key, out var state))
            {
                state = new(key.target, key.property);
                _overrides.Add(key, state); state.Apply(value);
            }
            else if (value is System.Windows.Data.BindingBase) state.Apply(value);
        }
        // ContextIdle runs after the Render-priority pass, once restored port containers have a
        // chance to exist.
        if (_refreshEndpoints && !_hidePorts)
        {
            _refreshEndpoints = false;
            _editor.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, RefreshVisibleEndpoints);
        }
    }
    /// <summary>
    /// OriginalBinding and OriginalValue read saved state for overridden properties, so detection
    /// still matches an element whose ItemsSource or Background was already replaced, and its key
    /// stays desired.
    /// </summary>
    private System.Windows.Data.BindingBase? OriginalBinding(DependencyObject target, DependencyProperty property) =>
        _overrides.TryGetValue((target, property), out var state)
            ? state.Binding
            : BindingOperations.GetBindingBase(target, property);
    private object? OriginalValue(DependencyObject target, DependencyProperty property) =>
        _overrides.TryGetValue((target, property), out var state)
            ? state.OriginalValue
            : target.GetValue(property);
    /// <summary>
    /// A list counts as the connections list only when its original ItemsSource binding path is
    /// "Connections" and it shares the editor's DataContext.
    /// </summary>
    private bool IsConnections(ItemsControl control) =>
        OriginalBinding(control, ItemsControl.ItemsSourceProperty) is
        Binding { Path.Path: "Connections" } && control.DataContext == _editor.DataContext;
    /// <summary>
    /// Subscribes new generators and unsubscribes dropped ones, so each generator carries at most
    /// one handler.
    /// </summary>
    private void ObserveGenerators(IEnumerable<ItemsControl> controls)
    {
        var selected = controls.Select(control => control.ItemContainerGenerator).ToHashSet();
        foreach (var generator in _generators.Except(selected).ToArray())
        {
            generator.StatusChanged -= ContainersChanged; _generators.Remove(generator);
        }
        foreach (var generator in selected)
            if (_generators.Add(generator)) generator.StatusChanged += ContainersChanged;
    }
    private void ContainersChanged(object? sender, EventArgs e)
    {
        // Only a finished generation triggers a pass. Intermediate statuses are ignored.
        if (sender is ItemContainerGenerator { Status: GeneratorStatus.ContainersGenerated }) QueueApply();
    }
    private void RestoreAll()
    {
        foreach (var state in _overrides.Values) state.Restore(); _overrides.Clear();
    }
    private void RefreshVisibleEndpoints()
    {
        if (!_editor.IsLoaded || _hidePorts || _editor.DataContext is not EditorViewModel viewModel ||
                           _editor.FindName("EditorCanvas") is not UIElement canvas) return;
        // Forces layout so newly generated port ellipses have positions before they are measured.
        _editor.UpdateLayout();
        var visibleNodes = viewModel.Nodes.Where(node => !node.IsHidden).Select(node => node.Id).ToHashSet();
        Point? Position(Guid nodeId, Guid portId)
        {
            if (!visibleNodes.Contains(nodeId)) return null;
            var ellipse = _editor.FindEllipseByPortId(portId);
            // Uses the ellipse's centre, converted into canvas coordinates.
            return ellipse?.TranslatePoint(new(ellipse.Width / 2, ellipse.Height / 2), canvas);
        }
        foreach (var connection in viewModel.Connections)
        {
            var start = Position(connection.StartNodeId, connection.StartPortId);
            var end = Position(connection.EndNodeId, connection.EndPortId);
            // Connections whose node is hidden or whose ellipse is not found get NaN coordinates.
            connection.StartX = start?.X ?? double.NaN;
            connection.StartY = start?.Y ?? double.NaN;
            connection.EndX = end?.X ?? double.NaN;
            connection.EndY = end?.Y ?? double.NaN;
        }
    }
    /// <summary>
    /// Yields every visual descendant depth-first, each parent before its children, excluding the
    /// root.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
}
