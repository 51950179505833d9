/*
 * Turns mouse and keyboard input on a WPF node editor canvas into changes on one shared
 * EditorViewModel. Node presses take a snapshot of the positions that will move. Each move
 * rebuilds those positions from the snapshot, and the release records an undo entry if a real drag
 * happened. A port press draws a temporary line in DraggingLine, and the release turns it into a
 * connection or a drop command; hovering a port can instead show a faint line to a free
 * placeholder port. Connection endpoints stay in sync because node, port and connection changes
 * queue one coalesced pass at ContextIdle priority, and that pass measures port ellipses in the
 * visual tree. Zoom and pan go through the view model's Manipulation object, and afterwards the
 * bitmap scaling quality and node grid caches are adjusted to the new scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Collections.Specialized;
using NodeEditor.ViewModels;
using NodeEditor.ViewModels.Editor;
using NodeEditor.Models;
using NodeEditor.Wpf.Enums;
using NodeEditor.ViewModels.Common;
using NodeEditor.Wpf.Services.Navigation;
using NodeEditor.Wpf.Services.Groups;
using NodeEditor.Wpf.Services;

namespace NodeEditor.UserControls
{
    /// <summary>
    /// Interaction logic for EditorControl.xaml
    /// </summary>
    public partial class EditorControl : UserControl
    {
        /// <summary>
        /// Marks node grids whose bitmap cache follows the zoom level.
        /// </summary>
        public static readonly DependencyProperty IsNodeGridProperty =
            DependencyProperty.RegisterAttached(
                "IsNodeGrid",
                typeof(bool),
                typeof(EditorControl),
                new PropertyMetadata(false)
            );

        /// <summary>
        /// The view model taken from EditorViewModel.Instance. It is also the DataContext, so XAML
        /// bindings and this code work on the same nodes and connections.
        /// </summary>
        readonly EditorViewModel _editorViewModel;
        /// <summary>
        /// True while a connection position pass is waiting on the dispatcher.
        /// QueueConnectionPositionUpdate sets it, and the queued callback clears it.
        /// </summary>
        private bool _connectionPositionUpdateQueued;
        /// <summary>
        /// Refreshes node colours after node releases and group resizes, and node counts after each
        /// queued position pass.
        /// </summary>
        private readonly NodeGroupService _nodeGroupService = new();
        /// <summary>
        /// Holds the nodes whose PropertyChanged and Ports.CollectionChanged events are currently
        /// subscribed, so every attach is matched by exactly one detach.
        /// </summary>
        private readonly HashSet<NodeViewModel> _observedNodes = new();
        /// <summary>
        /// Built in the constructor with two guard predicates and the viewport move and zoom
        /// callbacks, and kept for the life of the control.
        /// </summary>
        private readonly KeyboardNavigationController _keyboardNavigationController;

        /// <summary>
        /// The node under a left press. It stays non-null from press to release, which marks a node
        /// gesture in progress and blocks port suggestions while it lasts.
        /// </summary>
        private NodeViewModel? _draggedNode;
        /// <summary>
        /// Press point in EditorCanvas coordinates, used as the origin for the total drag offset.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Port ellipse currently under the end of a dragged line. It is filled green or red, and
        /// its fill is cleared back to the styled value when the end moves away or the drag ends.
        /// </summary>
        private Ellipse? _hoveredEllipse;
        /// <summary>
        /// Press-time positions of every node that moves with the current drag. The same dictionary
        /// is handed to the undo recorder on release, so it must not be cleared before that call.
        /// </summary>
        private Dictionary<NodeViewModel, Point> _initialNodePositions = new();
        /// <summary>
        /// Ellipse where the line drag began. Hit testing excludes it, so the line's own start is
        /// never picked up as a drop target by the probe.
        /// </summary>
        private Ellipse? _startEllipse;
        /// <summary>
        /// Port the dragged line is anchored to. When a connected input is pulled off, this is the
        /// far end of the removed connection, not the pressed port.
        /// </summary>
        private PortViewModel? _startPort;
        /// <summary>
        /// Set together with _dragStarted once the pointer passes the drag threshold, so the
        /// threshold test runs only until the first time it succeeds.
        /// </summary>
        private bool _suppressNodeClick;
        private const double DragThresholdPx = 8;
        private bool _dragStarted;
        /// <summary>
        /// The hovered ellipse whose fill was last evaluated. Comparing against it lets CanConnect
        /// run once per newly hovered ellipse rather than on every move.
        /// </summary>
        private Ellipse? _lastHoveredEllipse = null;
        /// <summary>
        /// Suggestion state: whether the faint line is showing, and the hovered source port and
        /// placeholder target port it joins.
        /// </summary>
        private bool _isSuggestedConnectionVisible;
        private PortViewModel? _suggestedStartPort;
        private PortViewModel? _suggestedEndPort;
        /// <summary>
        /// Copy of the suggestion taken when its source port is pressed. It survives
        /// HideSuggestedConnection so that a release on the same port can still accept it.
        /// </summary>
        private PortViewModel? _pressedSuggestedStartPort;
        private PortViewModel? _pressedSuggestedEndPort;
        /// <summary>
        /// Counts rendered frames for the FpsCounter element between Loaded and Unloaded.
        /// </summary>
        private readonly FpsCounterViewModel _fpsCounterViewModel = new();

        /// <summary>
        /// The class handler fires for every NodeControlHostBase loaded anywhere in the
        /// application, not only inside this editor; NodeHost_Loaded works out which editor, if
        /// any, owns the host.
        /// </summary>
        static EditorControl()
        {
            // Node hosts are made by the node DataTemplates; each one is joined to the editor
            // that holds it once it is loaded.
            EventManager.RegisterClassHandler(typeof(NodeControlHostBase), LoadedEvent, new RoutedEventHandler(NodeHost_Loaded));
        }

        private static void NodeHost_Loaded(object sender, RoutedEventArgs e)
        {
            var host = (NodeControlHostBase)sender;
            DependencyObject? current = host;
            // Walks up the visual tree from the host until it reaches an EditorControl. A host
            // that is not inside one ends with null and stays unattached.
            while (current != null && current is not EditorControl)
            {
                current = VisualTreeHelper.GetParent(current);
            }

            (current as EditorControl)?.AttachNodeHost(host);
        }

        /// <summary>
        /// Removing before adding keeps a host that is loaded again from raising each event twice.
        /// </summary>
        private void AttachNodeHost(NodeControlHostBase host)
        {
            // Every host routes its events to the same handlers, and each handler reads the node,
            // element and port from the event arguments rather than from the sender.
            host.NodeLeftButtonDown -= Node_MouseLeftButtonDown;
            host.NodeLeftButtonDown += Node_MouseLeftButtonDown;
            host.NodeLeftButtonUp -= Node_MouseLeftButtonUp;
            host.NodeLeftButtonUp += Node_MouseLeftButtonUp;
            host.NodeRightButtonDown -= Node_MouseRightButtonDown;
            host.NodeRightButtonDown += Node_MouseRightButtonDown;
            host.NodeMouseMove -= Node_MouseMove;
            host.NodeMouseMove += Node_MouseMove;
            host.PortLeftButtonDown -= Ellipse_MouseLeftButtonDown;
            host.PortLeftButtonDown += Ellipse_MouseLeftButtonDown;
            host.PortLeftButtonUp -= Ellipse_MouseLeftButtonUp;
            host.PortLeftButtonUp += Ellipse_MouseLeftButtonUp;
            host.PortMouseEnter -= Ellipse_MouseEnter;
            host.PortMouseEnter += Ellipse_MouseEnter;
            host.PortMouseLeave -= Ellipse_MouseLeave;
            host.PortMouseLeave += Ellipse_MouseLeave;
            host.PortMouseMove -= Ellipse_MouseMove;
            host.PortMouseMove += Ellipse_MouseMove;
            host.NodeResizeCompleted -= Node_ResizeCompleted;
            host.NodeResizeCompleted += Node_ResizeCompleted;
        }

        public EditorControl()
        {
            // InitializeComponent must run first so that FpsCounter, ZoomTransform, EditorCanvas
            // and the other named elements exist before the lines below use them.
            InitializeComponent();
            FpsCounter.DataContext = _fpsCounterViewModel;
            // The view model is a singleton, so every EditorControl instance works on the same
            // node and connection collections.
            _editorViewModel = EditorViewModel.Instance;
            DataContext = _editorViewModel;
            // Arrow keys jump between nodes unless the host binds other commands.
            SetBinding(LeftKeyCommandProperty, nameof(EditorViewModel.NavigateLeftCommand));
            SetBinding(RightKeyCommandProperty, nameof(EditorViewModel.NavigateRightCommand));
            SetBinding(UpKeyCommandProperty, nameof(EditorViewModel.NavigateUpSameSourceCommand));
            SetBinding(DownKeyCommandProperty, nameof(EditorViewModel.NavigateDownSameSourceCommand));
            // Makes NodeGeometryService measure node bounds through this control's visual tree, by
            // way of GetNodeInnerBorderRect.
            NodeGeometryService.SetNodeBoundsResolver(GetNodeInnerBorderRect);

            // The collection subscriptions are made before existing nodes are attached, so nodes
            // added afterwards are observed as well.
            _editorViewModel.Nodes.CollectionChanged += Nodes_CollectionChanged;
            _editorViewModel.Connections.CollectionChanged += Connections_CollectionChanged;
            // Nodes already present when the control is built get their handlers here, because
            // CollectionChanged only reports later changes.
            foreach (var node in _editorViewModel.Nodes)
            {
                AttachNodePositionHandlers(node);
            }

            // Schedules a first endpoint calculation for connections that existed before
            // construction.
            QueueConnectionPositionUpdate();

            // Hands the zoom and pan transforms and the canvas elements to Manipulation, which
            // performs zooming, panning and rectangle selection on them.
            _editorViewModel.Manipulation.AttachView(ZoomTransform, PanTransform, EditorCanvasContainer, EditorCanvas);
            // When an animated zoom finishes, the bitmap quality and caches are brought in line
            // with the final scale.
            _editorViewModel.Manipulation.ZoomCompleted += (scale) => ApplyQualityForScale(scale);


            // The first predicate is false while a text box has focus or any node is selected. The
            // second is false only while a text box has focus. The controller also receives the
            // viewport move and centred zoom callbacks.
            _keyboardNavigationController = new KeyboardNavigationController(
                this,
                () => !IsTextInputFocused() && !_editorViewModel.Nodes.Any(node => node.IsSelected),
                () => !IsTextInputFocused(),
                _editorViewModel.Manipulation.MoveViewport,
                _editorViewModel.Manipulation.ZoomViewportAtCenter);

            // Wheel zoom is handled in the preview phase on the container, and the quality is
            // updated after each wheel step from the transform's horizontal scale.
            EditorCanvasContainer.PreviewMouseWheel += (sender, e) =>
            {
                _editorViewModel.Manipulation.HandleZoom(e);
                ApplyQualityForScale(ZoomTransform.ScaleX);
            };
            // Preview handlers see input before child elements do, which lets the control end text
            // editing and catch shortcuts first.
            PreviewMouseDown += EditorControl_PreviewMouseDown;
            PreviewKeyDown += EditorControl_PreviewKeyDown;
        }

        private void EditorControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only acts when a text box has focus and the press lands outside it, so clicking
            // inside a text box keeps editing undisturbed.
            if (!IsTextInputFocused() || IsInsideTextInput(e.OriginalSource))
            {
                return;
            }

            // Commits the text box binding and moves focus to the canvas container at once.
            DeactivateFocusedTextInput();
            // A second deactivation is queued at Input priority because the press can still move
            // focus back into the text box after this handler runs; the first call alone may not
            // stick.
            Dispatcher.BeginInvoke(DeactivateFocusedTextInput, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void EditorControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The static Rendering event keeps a reference to this control until Unloaded removes
            // the handler. Start and Stop bracket the period during which frames are counted.
            _fpsCounterViewModel.Start();
            CompositionTarget.Rendering += CompositionTarget_Rendering;
        }

        private void EditorControl_Unloaded(object sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            _fpsCounterViewModel.Stop();
        }

        private void CompositionTarget_Rendering(object? sender, EventArgs e)
        {
            // WPF raises Rendering once per composed frame, and each call adds one frame to the
            // counter.
            _fpsCounterViewModel.RegisterFrame();
        }

        private static void OnImageCacheDirectoryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Reconfigures ImageCachePaths with the new directory, which may be null when the
            // property is cleared.
            ImageCachePaths.Configure(e.NewValue as string);
        }

        /// <summary>
        /// Attached property accessors for XAML. UpdateNodeBitmapCaches only touches Grid elements
        /// that have this set to true.
        /// </summary>
        public static void SetIsNodeGrid(DependencyObject element, bool value)
        {
            element.SetValue(IsNodeGridProperty, value);
        }
        public static bool GetIsNodeGrid(DependencyObject element)
        {
            return (bool)element.GetValue(IsNodeGridProperty);
        }

        public static readonly DependencyProperty NodeActionCommandProperty =
            DependencyProperty.Register(
                nameof(NodeActionCommand),
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));

        public ICommand NodeActionCommand
        {
            get => (ICommand)GetValue(NodeActionCommandProperty);
            set => SetValue(NodeActionCommandProperty, value);
        }

        /// <summary>
        /// The constructor binds all four arrow key command properties to the view model's
        /// navigation commands. A value or binding set by the host replaces that binding.
        /// </summary>
        public static readonly DependencyProperty UpKeyCommandProperty =
            DependencyProperty.Register(
                nameof(UpKeyCommand),
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));

        public static readonly DependencyProperty DownKeyCommandProperty =
            DependencyProperty.Register(
                nameof(DownKeyCommand),
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));

        public static readonly DependencyProperty LeftKeyCommandProperty =
            DependencyProperty.Register(
                nameof(LeftKeyCommand),
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));

        public static readonly DependencyProperty RightKeyCommandProperty =
            DependencyProperty.Register(
                nameof(RightKeyCommand),
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));
        /// <summary>
        /// Plain Z runs ZoomKeyCommand and Delete runs DeleteKeyCommand, each with a null parameter
        /// and only when CanExecute agrees.
        /// </summary>
        public static readonly DependencyProperty ZoomKeyCommandProperty =
            DependencyProperty.Register(
                nameof(ZoomKeyCommand),
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));
        public static readonly DependencyProperty DeleteKeyCommandProperty =
            DependencyProperty.Register(
                nameof(DeleteKeyCommand),
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Receives a (start node, drop point) tuple when a dragged line is released over empty
        /// canvas. The start node in the tuple can be null.
        /// </summary>
        public static readonly DependencyProperty ConnectionDragDroppedCommandProperty =
            DependencyProperty.Register(
                "ConnectionDragDroppedCommand",
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));
        /// <summary>
        /// Receives a (node, port) tuple after a connection has actually been added, either by
        /// dropping a line on a port or by accepting a suggestion.
        /// </summary>
        public static readonly DependencyProperty ConnectionEllipseDroppedCommandProperty =
            DependencyProperty.Register(
                "ConnectionEllipseDroppedCommand",
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Runs with a null parameter after a left press on the empty container background, once
        /// Manipulation has cleared the selection.
        /// </summary>
        public static readonly DependencyProperty DeselectCommandProperty =
            DependencyProperty.Register(
                "DeselectCommand",
                typeof(ICommand),
                typeof(EditorControl),
                new PropertyMetadata(null));

        /// <summary>
        /// The change callback pushes each new value straight into ImageCachePaths.
        /// </summary>
        public static readonly DependencyProperty ImageCacheDirectoryProperty =
            DependencyProperty.Register(
                nameof(ImageCacheDirectory),
                typeof(string),
                typeof(EditorControl),
                new PropertyMetadata(null, OnImageCacheDirectoryChanged));

        /// <summary>
        /// These CLR wrappers only call GetValue and SetValue. Bindings bypass them, so no extra
        /// logic can be placed here.
        /// </summary>
        public ICommand UpKeyCommand
        {
            get => (ICommand)GetValue(UpKeyCommandProperty);
            set => SetValue(UpKeyCommandProperty, value);
        }

        public ICommand DownKeyCommand
        {
            get => (ICommand)GetValue(DownKeyCommandProperty);
            set => SetValue(DownKeyCommandProperty, value);
        }

        public ICommand LeftKeyCommand
        {
            get => (ICommand)GetValue(LeftKeyCommandProperty);
            set => SetValue(LeftKeyCommandProperty, value);
        }

        public ICommand RightKeyCommand
        {
            get => (ICommand)GetValue(RightKeyCommandProperty);
            set => SetValue(RightKeyCommandProperty, value);
        }

        public ICommand ZoomKeyCommand
        {
            get => (ICommand)GetValue(ZoomKeyCommandProperty);
            set => SetValue(ZoomKeyCommandProperty, value);
        }

        public ICommand DeleteKeyCommand
        {
            get => (ICommand)GetValue(DeleteKeyCommandProperty);
            set => SetValue(DeleteKeyCommandProperty, value);
        }

        public ICommand ConnectionDragDroppedCommand
        {
            get => (ICommand)GetValue(ConnectionDragDroppedCommandProperty);
            set => SetValue(ConnectionDragDroppedCommandProperty, value);
        }

        public ICommand ConnectionEllipseDroppedCommand
        {
            get => (ICommand)GetValue(ConnectionEllipseDroppedCommandProperty);
            set => SetValue(ConnectionEllipseDroppedCommandProperty, value);
        }

        public ICommand DeselectCommand
        {
            get => (ICommand)GetValue(DeselectCommandProperty);
            set => SetValue(DeselectCommandProperty, value);
        }

        public string? ImageCacheDirectory
        {
            get => (string?)GetValue(ImageCacheDirectoryProperty);
            set => SetValue(ImageCacheDirectoryProperty, value);
        }

        /// <summary>
        /// Below 100 % zoom, lower bitmap scaling quality is used, trading sharpness for speed.
        /// </summary>
        private void ApplyQualityForScale(double scale)
        {
            // For example, a scale of 0.8 selects LowQuality, while exactly 1 or above selects
            // HighQuality.
            var mode = scale < 1 ? BitmapScalingMode.LowQuality : BitmapScalingMode.HighQuality;
            // The mode is set once on EditorCanvas instead of on each node.
            RenderOptions.SetBitmapScalingMode(EditorCanvas, mode);
            // Caches are adjusted with every quality update, so each wheel step, finished zoom and
            // ended pan reconsiders the visible grids.
            UpdateNodeBitmapCaches(scale);
        }

        /// <summary>
        /// Euclidean distance from the press point; equal to the threshold counts as a drag.
        /// </summary>
        private static bool ExceededDragThreshold(Point start, Point current)
        {
            var dx = current.X - start.X;
            var dy = current.Y - start.Y;
            // A move of (6, 6) gives about 8.49 px and counts as a drag; a move of (5, 5) gives
            // about 7.07 px and does not.
            return Math.Sqrt(dx * dx + dy * dy) >= DragThresholdPx;
        }

        /// <summary>
        /// The task is discarded, so callers cannot await the animation and any exception it raises
        /// is not observed here. The defaults are scale 0.8, 20 px padding and 400 ms.
        /// </summary>
        public void ZoomToNode(Guid nodeId, double? targetScale = 0.8, double padding = 20, int durationMs = 400, bool centerOnlyWhenZoomAboveTargetScale = false)
        {
            _ = ZoomToNodeAsync(nodeId, targetScale, padding, durationMs, centerOnlyWhenZoomAboveTargetScale);
        }

        public Task ZoomToNodeAsync(Guid nodeId, double? targetScale = 0.8, double padding = 20, int durationMs = 400, bool centerOnlyWhenZoomAboveTargetScale = false)
        {
            // A negative duration is clamped to zero, so -50 ms becomes TimeSpan.Zero. The motion
            // uses a cubic ease-in-out.
            return _editorViewModel.Manipulation.ZoomToNodeAsync(
                nodeId,
                targetScale,
                padding,
                TimeSpan.FromMilliseconds(Math.Max(0, durationMs)),
                new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
                centerOnlyWhenZoomAboveTargetScale);
        }

        private void Node_MouseLeftButtonDown(object? sender, NodeMouseButtonEventArgs e)
        {
            // Keyboard focus moves to the editor so shortcuts work right after a node is clicked.
            FocusEditor();

            var nodeVm = e.Node;
            var element = e.Element;
            var args = e.OriginalArgs;
            // Each press starts a fresh gesture: no drag yet, and no click suppressed.
            _suppressNodeClick = false;
            _dragStarted = false;
            _draggedNode = nodeVm;
            _dragStartPoint = args.GetPosition(EditorCanvas);
            // The node element captures the mouse, so move and release events keep arriving even
            // if a fast drag leaves the node.
            Mouse.Capture(element);

            // Snapshot entries left by an earlier gesture are dropped before the new set is
            // recorded.
            _initialNodePositions.Clear();
            var nodes = _editorViewModel.Nodes;
            // Pressing an unselected node moves only that node (and the members of a group);
            // pressing a selected node moves the whole selection.
            if (!nodeVm.IsSelected)
            {
                _initialNodePositions[nodeVm] = new Point(nodeVm.X, nodeVm.Y);
                if (nodeVm is GroupNodeViewModel)
                {
                    AddChildNodeInitialPositions(nodeVm, nodes, _initialNodePositions);
                }
            }
            else
            {
                foreach (var node in nodes.Where(currentNode => currentNode.IsSelected))
                {
                    _initialNodePositions[node] = new Point(node.X, node.Y);
                }

                // Group members are carried along only when the selection holds groups alone; with
                // ordinary nodes selected, just the selected nodes move.
                var hasSelectedNonGroupNodes = nodes.Any(currentNode => currentNode.IsSelected && currentNode is not GroupNodeViewModel);
                if (nodeVm is GroupNodeViewModel && !hasSelectedNonGroupNodes)
                {
                    AddChildNodeInitialPositions(nodeVm, nodes, _initialNodePositions);
                }
            }
            // Marking the press handled stops it from bubbling on to container handlers.
            args.Handled = true;
        }

        private void Node_MouseLeftButtonUp(object? sender, NodeMouseButtonEventArgs e)
        {
            var nodeVm = e.Node;
            var args = e.OriginalArgs;
            // With no drag, the release is treated as a click.
            if (!_dragStarted)
            {
                // A click on an already selected node keeps the multi-selection; otherwise the
                // selection is replaced by this node alone.
                if (nodeVm.IsSelected)
                {
                    // Only this case marks the release handled; the other paths let it continue.
                    args.Handled = true;
                }
                else
                {
                    // Connections are cleared as well, so the clicked node becomes the only
                    // selected item.
                    foreach (var node in _editorViewModel.Nodes) node.IsSelected = false;
                    foreach (var connection in _editorViewModel.Connections) connection.IsSelected = false;
                    nodeVm.IsSelected = true;
                    // The click command takes media nodes only; other nodes are just selected.
                    if (nodeVm is MediaNodeViewModel && _editorViewModel.NodeLeftClickCommand?.CanExecute(nodeVm) == true)
                    {
                        _editorViewModel.NodeLeftClickCommand.Execute(nodeVm);
                    }
                }
            }
            // Cleanup needs a press seen by Node_MouseLeftButtonDown. A bare release with no prior
            // press only runs the click step above, because _dragStarted is false then.
            if (_draggedNode != null)
            {
                // An undo entry is recorded only for a real drag, so a plain click leaves the undo
                // history untouched.
                if (_dragStarted)
                {
                    _editorViewModel.UndoRedo.RecordNodeMove(_initialNodePositions);
                }
                // Node colours are refreshed after every release of a pressed node, whether or not
                // it moved.
                _nodeGroupService.RefreshNodeColors(_editorViewModel.Nodes);
                // Releases the capture taken in the press handler.
                Mouse.Capture(null);
                _draggedNode = null;
                _initialNodePositions.Clear();
                _suppressNodeClick = false;
                _dragStarted = false;
            }
        }

        private void Node_MouseRightButtonDown(object? sender, NodeMouseButtonEventArgs e)
        {
            FocusEditor();
            var nodeVm = e.Node;
            var args = e.OriginalArgs;
            // The right-click command receives the node. The press is marked handled even when the
            // command cannot run.
            if (_editorViewModel.NodeRightClickCommand?.CanExecute(nodeVm) == true)
            {
                _editorViewModel.NodeRightClickCommand.Execute(nodeVm);
            }
            args.Handled = true;
        }

        private void Node_MouseMove(object? sender, NodeMouseEventArgs e)
        {
            // Moves act only while a node press is active and the left button is still down.
            if (_draggedNode == null) return;
            var args = e.OriginalArgs;
            if (args.LeftButton != MouseButtonState.Pressed) return;
            var currentPos = args.GetPosition(EditorCanvas);
            // Positions are rebuilt from the press snapshot plus the total offset, so rounding
            // does not build up across many move events.
            var delta = currentPos - _dragStartPoint;
            foreach (var kvp in _initialNodePositions)
            {
                var node = kvp.Key;
                var initialPos = kvp.Value;
                node.X = initialPos.X + delta.X;
                node.Y = initialPos.Y + delta.Y;

                // Every port of each moved node updates its connection endpoints at once, so lines
                // follow the node without waiting for the queued pass that the X and Y changes
                // also trigger.
                foreach (var port in node.Ports) UpdatePortPosition(port.Id);
            }

            // The node follows the cursor from the first move, but the gesture counts as a drag
            // only after 8 px; for example a 3,4 offset gives exactly 5 px and is still a click.
            if (!_suppressNodeClick && ExceededDragThreshold(_dragStartPoint, currentPos))
            {
                _suppressNodeClick = true;
                _dragStarted = true;
            }
        }


        public Ellipse? FindEllipseByPortId(Guid portId)
        {
            // Searches the whole EditorCanvas tree depth-first on every call, so the cost grows
            // with the number of visuals.
            return FindEllipseInVisualTree(EditorCanvas, portId);
        }

        /// <summary>
        /// Returns the ellipse centre in EditorCanvas coordinates, or null when no ellipse in the
        /// tree carries that port.
        /// </summary>
        Point? CalculatePortPosition(Guid portId)
        {
            // Visual-tree lookups must run on the UI thread, so calls from other threads are
            // marshalled synchronously through the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => CalculatePortPosition(portId));
            }

            var ellipse = FindEllipseByPortId(portId);
            if (ellipse == null) return null;
            return ellipse.TranslatePoint(new Point(ellipse.Width / 2, ellipse.Height / 2), EditorCanvas);
        }

        private void UpdatePortPosition(Guid portId)
        {
            // The port is measured once, then every connection is checked, because one port can be
            // the start or end of several connections.
            var pos = CalculatePortPosition(portId);
            foreach (var connection in _editorViewModel.Connections)
            {
                if (connection.StartPortId == portId)
                {
                    // A port whose ellipse is not in the visual tree yields NaN rather than
                    // keeping the old coordinate.
                    connection.StartX = pos?.X ?? double.NaN;
                    connection.StartY = pos?.Y ?? double.NaN;
                }
                if (connection.EndPortId == portId)
                {
                    connection.EndX = pos?.X ?? double.NaN;
                    connection.EndY = pos?.Y ?? double.NaN;
                }
            }
        }

        private void UpdateAllConnectionPositions()
        {
            // Ports of hidden nodes are not measured; their ends get NaN, which marks the
            // connection as having no usable endpoint.
            var renderedNodeIds = _editorViewModel.Nodes
                .Where(node => !node.IsHidden)
                .Select(node => node.Id)
                .ToHashSet();

            // Both ends of each connection are recomputed, and each end does its own tree search,
            // so a full pass costs roughly connections times tree size.
            foreach (var connection in _editorViewModel.Connections)
            {
                var startPos = renderedNodeIds.Contains(connection.StartNodeId)
                    ? CalculatePortPosition(connection.StartPortId)
                    : null;
                var endPos = renderedNodeIds.Contains(connection.EndNodeId)
                    ? CalculatePortPosition(connection.EndPortId)
                    : null;
                connection.StartX = startPos?.X ?? double.NaN;
                connection.StartY = startPos?.Y ?? double.NaN;
                connection.EndX = endPos?.X ?? double.NaN;
                connection.EndY = endPos?.Y ?? double.NaN;
            }
        }

        private void Nodes_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset carries no old items, so every observed node is detached and the current list
            // attached again.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // ToList copies the set first, because DetachNodePositionHandlers removes entries
                // from it during the loop.
                foreach (var node in _observedNodes.ToList())
                {
                    DetachNodePositionHandlers(node);
                }

                foreach (var node in _editorViewModel.Nodes)
                {
                    AttachNodePositionHandlers(node);
                }
            }
            else
            {
                if (e.OldItems != null)
                {
                    foreach (NodeViewModel node in e.OldItems)
                    {
                        DetachNodePositionHandlers(node);
                    }
                }

                if (e.NewItems != null)
                {
                    foreach (NodeViewModel node in e.NewItems)
                    {
                        AttachNodePositionHandlers(node);
                    }
                }
            }

            // Every change to the node list, whatever its kind, queues one position pass.
            QueueConnectionPositionUpdate();
        }

        private void Connections_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only added connections are touched here; removals just queue the pass below.
            if (e.NewItems != null)
            {
                foreach (Connection connection in e.NewItems)
                {
                    // New connections start with NaN endpoints until the queued layout pass
                    // measures their ports, so they never draw at a stale or zero position.
                    connection.StartX = double.NaN;
                    connection.StartY = double.NaN;
                    connection.EndX = double.NaN;
                    connection.EndY = double.NaN;
                }
            }

            QueueConnectionPositionUpdate();
        }

        private void AttachNodePositionHandlers(NodeViewModel node)
        {
            // The set keeps handlers from being attached twice to the same node or removed from
            // one never observed.
            if (!_observedNodes.Add(node))
            {
                return;
            }

            // PropertyChanged covers moves, resizes and hiding, and Ports.CollectionChanged covers
            // ports being added or removed.
            node.PropertyChanged += Node_PropertyChanged;
            node.Ports.CollectionChanged += Ports_CollectionChanged;
        }

        private void DetachNodePositionHandlers(NodeViewModel node)
        {
            if (!_observedNodes.Remove(node))
            {
                return;
            }

            node.PropertyChanged -= Node_PropertyChanged;
            node.Ports.CollectionChanged -= Ports_CollectionChanged;
        }

        private void Node_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Group names and subnames change the header size, which moves the ports.
            if (e.PropertyName is nameof(NodeViewModel.X)
                or nameof(NodeViewModel.Y)
                or nameof(NodeViewModel.Width)
                or nameof(NodeViewModel.Height)
                or nameof(NodeViewModel.IsHidden)
                || sender is GroupNodeViewModel
                    && e.PropertyName is nameof(GroupNodeViewModel.Name)
                        or nameof(GroupNodeViewModel.Subname))
            {
                QueueConnectionPositionUpdate();
            }
        }

        private void Ports_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Any port list change, whether add, remove or replace, queues the same pass.
            QueueConnectionPositionUpdate();
        }

        private void QueueConnectionPositionUpdate()
        {
            // The flag makes sure at most one update is pending; it is cleared inside the callback
            // before the work runs, so changes made during the update queue a fresh pass.
            if (_connectionPositionUpdateQueued)
            {
                return;
            }

            _connectionPositionUpdateQueued = true;
            // ContextIdle runs after layout and input, so many node, port and collection changes
            // in one burst are coalesced into a single recalculation once the visuals exist.
            Dispatcher.BeginInvoke(() =>
            {
                _connectionPositionUpdateQueued = false;
                // Forces layout so newly generated node containers and their port ellipses exist
                // and have positions before they are measured.
                NodesItemsControl.UpdateLayout();
                // Counts are refreshed in the same pass, after the endpoints.
                UpdateAllConnectionPositions();
                _nodeGroupService.RefreshNodeCounts(_editorViewModel.Nodes);
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }


        /// <summary>
        /// Searches depth-first in child order and returns the first ellipse whose DataContext is
        /// the wanted port. An ellipse that does not match is still searched into.
        /// </summary>
        private Ellipse? FindEllipseInVisualTree(DependencyObject parent, Guid portId)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is Ellipse ellipse)
                {
                    if (ellipse.DataContext is PortViewModel port &&
                        port.Id == portId) return ellipse;
                }
                var result = FindEllipseInVisualTree(child, portId);
                if (result != null) return result;
            }
            return null;
        }

        private void Ellipse_MouseLeftButtonDown(object? sender, PortMouseButtonEventArgs e)
        {
            // The pressed suggestion is kept aside so that releasing on the same port can still
            // accept it after the preview line is hidden.
            if (_isSuggestedConnectionVisible && _suggestedStartPort?.Id == e.Port.Id)
            {
                _pressedSuggestedStartPort = _suggestedStartPort;
                _pressedSuggestedEndPort = _suggestedEndPort;
                HideSuggestedConnection();
            }

            // Ignore a second press while a connection line is already being dragged.
            if (DraggingLine.Visibility == Visibility.Visible) return;

            var ellipse = e.Ellipse;
            var clickedPort = e.Port;
            var args = e.OriginalArgs;

            // Set before the checks below, so it holds this ellipse even when the press returns
            // without starting a line.
            _startEllipse = ellipse;

            // Only the first connection touching the port is used; if the port has several
            // connections, the others are not looked at here.
            var connection = _editorViewModel.Connections.FirstOrDefault(
                c => c.StartPortId == clickedPort.Id || c.EndPortId == clickedPort.Id);

            if (connection != null)
            {
                // Pressing a connected input detaches its line and drags it from the other end;
                // pressing a connected output starts a new line from that output, keeping the
                // existing one.
                var fixedPortId = clickedPort.Type == PortType.Input
                    ? (connection.StartPortId == clickedPort.Id ? connection.EndPortId : connection.StartPortId)
                    : clickedPort.Id;

                // For example, pressing input B of a connection from A to B fixes the line at A.
                // If A's ellipse is not in the visual tree, no line starts.
                var fixedEllipse = FindEllipseByPortId(fixedPortId);
                if (fixedEllipse == null) return;

                // Inputs that forbid disconnection cannot be pulled off their connection.
                if (!clickedPort.AllowDisconnection && clickedPort.Type == PortType.Input)
                    return;

                var fixedPoint = fixedEllipse.TranslatePoint(
                    new Point(fixedEllipse.Width / 2, fixedEllipse.Height / 2),
                    EditorCanvas);

                DraggingLine.X1 = fixedPoint.X;
                DraggingLine.Y1 = fixedPoint.Y;
                // The line's free end begins at the press point, so it jumps to the cursor rather
                // than to the pressed port.
                DraggingLine.X2 = args.GetPosition(EditorCanvas).X;
                DraggingLine.Y2 = args.GetPosition(EditorCanvas).Y;
                DraggingLine.Visibility = Visibility.Visible;

                // Removal happens only after the fixed end has been located, so an early return
                // above never leaves the connection deleted.
                if (clickedPort.Type == PortType.Input)
                    _editorViewModel.RemoveConnection(connection);

                // Resolves the anchor port by searching every node's ports for the fixed id; the
                // result is null if none matches.
                _startPort = _editorViewModel.Nodes
                    .SelectMany(node => node.Ports)
                    .FirstOrDefault(port => port.Id == fixedPortId);
                // The ellipse captures the mouse, so moves and the release reach the port handlers
                // while the line crosses the canvas.
                Mouse.Capture(ellipse);
            }
            else
            {
                // An unconnected port starts a zero-length line at its own centre, which
                // Ellipse_MouseMove then stretches.
                var startPoint = ellipse.TranslatePoint(
                    new Point(ellipse.Width / 2, ellipse.Height / 2),
                    EditorCanvas);

                DraggingLine.X1 = startPoint.X;
                DraggingLine.Y1 = startPoint.Y;
                DraggingLine.X2 = startPoint.X;
                DraggingLine.Y2 = startPoint.Y;
                DraggingLine.Visibility = Visibility.Visible;

                _startPort = clickedPort;
                Mouse.Capture(ellipse);
            }
        }

        private void Ellipse_MouseEnter(object? sender, PortMouseEventArgs e)
        {
            // Suggestions are shown only while hovering with no button held and no line or node
            // drag in progress, since they share DraggingLine.
            if (e.OriginalArgs.LeftButton == MouseButtonState.Pressed ||
                e.OriginalArgs.MiddleButton == MouseButtonState.Pressed ||
                DraggingLine.Visibility == Visibility.Visible ||
                _draggedNode != null)
                return;

            // Only the hovered port and ellipse are passed on; the search for a target happens in
            // ShowSuggestedDummyConnection.
            ShowSuggestedDummyConnection(e.Port, e.Ellipse);
        }

        private void Ellipse_MouseLeave(object? sender, PortMouseEventArgs e)
        {
            // Leaving a port hides only the suggestion that belongs to that port; leaving any
            // other port changes nothing.
            if (_isSuggestedConnectionVisible && _suggestedStartPort?.Id == e.Port.Id)
            {
                HideSuggestedConnection();
            }
        }

        private void ShowSuggestedDummyConnection(PortViewModel sourcePort, Ellipse sourceEllipse)
        {
            // Any earlier suggestion is cleared first so DraggingLine always belongs to one
            // suggestion at a time.
            HideSuggestedConnection();

            // With no free, acceptable placeholder, nothing is drawn and the suggestion state
            // stays cleared.
            var dummyPort = FindSuggestedDummyPort(sourcePort);
            if (dummyPort == null)
            {
                return;
            }

            var dummyEllipse = FindEllipseByPortId(dummyPort.Id);
            if (dummyEllipse == null)
            {
                return;
            }

            var startPoint = sourceEllipse.TranslatePoint(
                new Point(sourceEllipse.Width / 2, sourceEllipse.Height / 2),
                EditorCanvas);
            var endPoint = dummyEllipse.TranslatePoint(
                new Point(dummyEllipse.Width / 2, dummyEllipse.Height / 2),
                EditorCanvas);

            DraggingLine.X1 = startPoint.X;
            DraggingLine.Y1 = startPoint.Y;
            DraggingLine.X2 = endPoint.X;
            DraggingLine.Y2 = endPoint.Y;
            // Gray at 0.35 opacity marks the line as a suggestion rather than a drag;
            // HideSuggestedConnection restores the XAML look.
            DraggingLine.Stroke = System.Windows.Media.Brushes.Gray;
            DraggingLine.Opacity = 0.35;
            DraggingLine.Visibility = Visibility.Visible;

            // The state flags are set last, only after the line has been fully drawn.
            _isSuggestedConnectionVisible = true;
            _suggestedStartPort = sourcePort;
            _suggestedEndPort = dummyPort;
        }

        private PortViewModel? FindSuggestedDummyPort(PortViewModel sourcePort)
        {
            // Picks the first free placeholder port that the view model accepts for this source;
            // null means nothing is suggested.
            return _editorViewModel.Nodes
                .OfType<DummyMediaNodeViewModel>()
                .SelectMany(node => node.Ports)
                .Where(IsPortFree)
                .FirstOrDefault(dummyPort => _editorViewModel.CanConnect(sourcePort, dummyPort));
        }

        private bool IsPortFree(PortViewModel port)
        {
            // A port counts as free when no connection uses it at either end.
            return !_editorViewModel.Connections.Any(
                connection => connection.StartPortId == port.Id || connection.EndPortId == port.Id);
        }

        private bool AcceptSuggestedConnection()
        {
            // Both ends must be known; otherwise the line is hidden and false is returned.
            if (_suggestedStartPort == null || _suggestedEndPort == null)
            {
                HideSuggestedConnection();
                return false;
            }

            // The owning nodes are looked up again, so a suggestion whose nodes have since been
            // removed is dropped.
            var source = FindNodeByPortId(_suggestedStartPort.Id);
            var target = FindNodeByPortId(_suggestedEndPort.Id);
            if (source == null || target == null)
            {
                HideSuggestedConnection();
                return false;
            }

            var targetPort = _suggestedEndPort;
            // AddConnection's result decides both whether the command runs and what is returned.
            // The command receives the source node and the target port.
            var added = _editorViewModel.AddConnection(source.Id, _suggestedStartPort.Id, target.Id, targetPort.Id);
            if (added && ConnectionEllipseDroppedCommand?.CanExecute((source, targetPort)) == true)
            {
                ConnectionEllipseDroppedCommand.Execute((source, targetPort));
            }

            // The suggestion is hidden whether or not the connection was added.
            HideSuggestedConnection();
            return added;
        }

        private bool AcceptPressedSuggestedConnection()
        {
            if (_pressedSuggestedStartPort == null || _pressedSuggestedEndPort == null)
            {
                return false;
            }

            // Copies the pressed pair back into the suggestion fields, because
            // HideSuggestedConnection cleared them at press time. The pressed fields themselves
            // are cleared later by Ellipse_MouseLeftButtonUp.
            _suggestedStartPort = _pressedSuggestedStartPort;
            _suggestedEndPort = _pressedSuggestedEndPort;
            return AcceptSuggestedConnection();
        }

        private bool IsMouseUpOnOriginalSuggestedPort(PortMouseButtonEventArgs e)
        {
            // Accepts the suggestion only when the press and the release are both on the port that
            // showed it.
            if (_startPort == null || _pressedSuggestedStartPort?.Id != _startPort.Id || e.Port.Id != _startPort.Id)
            {
                return false;
            }

            var mousePosition = e.OriginalArgs.GetPosition(EditorCanvas);
            var center = e.Ellipse.TranslatePoint(
                new Point(e.Ellipse.Width / 2, e.Ellipse.Height / 2),
                EditorCanvas);
            // Before layout ActualWidth can be zero, so the declared size is used; the extra 4 px
            // tolerates a release just off the rim, e.g. radius 6 accepts up to 10 px.
            var radius = Math.Max(e.Ellipse.ActualWidth, e.Ellipse.ActualHeight) / 2;
            if (radius <= 0)
            {
                radius = Math.Max(e.Ellipse.Width, e.Ellipse.Height) / 2;
            }

            // A release 9 px from the centre of an ellipse 12 px wide passes, because the limit is
            // 6 + 4 = 10 px.
            return Math.Sqrt(Math.Pow(center.X - mousePosition.X, 2) + Math.Pow(center.Y - mousePosition.Y, 2)) <= radius + 4;
        }

        private void ClearPressedSuggestedConnection()
        {
            _pressedSuggestedStartPort = null;
            _pressedSuggestedEndPort = null;
        }

        private NodeViewModel? FindNodeByPortId(Guid portId)
        {
            // Returns the first node that owns a port with this id, or null.
            return _editorViewModel.Nodes.FirstOrDefault(
                node => node.Ports.Any(port => port.Id == portId));
        }

        private void HideSuggestedConnection()
        {
            if (_isSuggestedConnectionVisible)
            {
                DraggingLine.Visibility = Visibility.Collapsed;
                // ClearValue returns the stroke and opacity to the XAML values, undoing the gray,
                // faint look set for suggestions.
                DraggingLine.ClearValue(Shape.StrokeProperty);
                DraggingLine.ClearValue(OpacityProperty);
            }

            // The fields are reset even when nothing was visible, so a call with no suggestion
            // showing just clears the state.
            _isSuggestedConnectionVisible = false;
            _suggestedStartPort = null;
            _suggestedEndPort = null;
        }

        private void Ellipse_MouseMove(object? sender, PortMouseEventArgs e)
        {
            // Runs only while a line is shown and the left button is held; a visible suggestion
            // with no button down leaves the line alone.
            if (DraggingLine.Visibility != Visibility.Visible ||
                e.OriginalArgs.LeftButton != MouseButtonState.Pressed)
                return;

            var position = e.OriginalArgs.GetPosition(EditorCanvas);
            DraggingLine.X2 = position.X;
            DraggingLine.Y2 = position.Y;

            // The cursor is probed with a 10 px radius circle, so a port counts as hit before the
            // pointer is exactly on it.
            var hitTestGeometry = new EllipseGeometry(position, 10, 10);
            Ellipse? newHoveredEllipse = null;

            // Connection paths are skipped so a line lying over a port does not hide that port
            // from the 10 px probe.
            VisualTreeHelper.HitTest(
                EditorCanvas,
                potentialHit => potentialHit is Path
                    ? HitTestFilterBehavior.ContinueSkipSelf
                    : HitTestFilterBehavior.Continue,
                result =>
                {
                    // The first ellipse other than the start stops the search; WPF reports hits
                    // from the topmost visual downwards.
                    if (result.VisualHit is Ellipse hitEllipse && hitEllipse != _startEllipse)
                    {
                        newHoveredEllipse = hitEllipse;
                        return HitTestResultBehavior.Stop;
                    }
                    return HitTestResultBehavior.Continue;
                },
                new GeometryHitTestParameters(hitTestGeometry));

            // When the target changes, the old ellipse's fill is cleared back to its styled value,
            // and _lastHoveredEllipse is reset so the new target is evaluated.
            if (!ReferenceEquals(_hoveredEllipse, newHoveredEllipse))
            {
                if (_hoveredEllipse != null) _hoveredEllipse.ClearValue(Shape.FillProperty);
                _lastHoveredEllipse = null;
                _hoveredEllipse = newHoveredEllipse;
            }

            if (_hoveredEllipse != null)
            {
                var resultDataContext = _hoveredEllipse.DataContext as PortViewModel;
                // Validity is computed once per newly hovered ellipse instead of on every move.
                if (resultDataContext != null && _startPort != null && _lastHoveredEllipse != _hoveredEllipse)
                {
                    var isValid = _editorViewModel.CanConnect(_startPort, resultDataContext);
                    // Green means the view model's CanConnect accepts the pair, and red means it
                    // refuses.
                    _hoveredEllipse.Fill = isValid ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
                    _lastHoveredEllipse = _hoveredEllipse;
                }
            }

            // The start ellipse is excluded from the probe, so closeness to it is checked by
            // distance instead. Because the fill step has already run, the start port is never
            // coloured.
            if (_hoveredEllipse == null && _startEllipse != null)
            {
                var startDotCenter = _startEllipse.TranslatePoint(
                    new Point(_startEllipse.Width / 2, _startEllipse.Height / 2),
                    EditorCanvas);

                var distance = Math.Sqrt(
                    Math.Pow(startDotCenter.X - position.X, 2) +
                    Math.Pow(startDotCenter.Y - position.Y, 2));

                // Within 10 px of its own start port the line counts as hovering that port.
                if (distance <= 10)
                {
                    _hoveredEllipse = _startEllipse;
                }
            }
        }

        private void Ellipse_MouseLeftButtonUp(object? sender, PortMouseButtonEventArgs e)
        {
            // With no line showing, the release only drops any pressed suggestion.
            if (DraggingLine.Visibility != Visibility.Visible)
            {
                ClearPressedSuggestedConnection();
                return;
            }
            // Releases the capture taken when the line started.
            Mouse.Capture(null);

            // The checks run in a fixed order: accepting a pressed suggestion first, then dropping
            // on a hovered port, then dropping on empty canvas.
            if (IsMouseUpOnOriginalSuggestedPort(e))
            {
                AcceptPressedSuggestedConnection();
            }
            else if (_hoveredEllipse != null &&
                _hoveredEllipse.DataContext is PortViewModel endPort)
            {
                var startNode = _editorViewModel.Nodes.FirstOrDefault(
                    node => node.Ports.Any(
                        port => port.Id == _startPort?.Id));

                var endNode = _editorViewModel.Nodes.FirstOrDefault(
                    node => node.Ports.Any(
                        port => port.Id == endPort.Id));

                // A pair already joined in either direction is not connected a second time.
                var hasExistingConnection = _editorViewModel.Connections.Any(
                    connection => (connection.StartPortId == _startPort?.Id && connection.EndPortId == endPort.Id) ||
                    (connection.EndPortId == _startPort?.Id && connection.StartPortId == endPort.Id));

                // Conditions are evaluated left to right, so AddConnection runs only when both
                // nodes exist and no duplicate is present, and the command runs only after a
                // successful add. For a pulled-off input the new connection starts at the original
                // far end.
                if (startNode != null &&
                    endNode != null &&
                    _startPort != null &&
                    !hasExistingConnection &&
                    _editorViewModel.AddConnection(startNode.Id, _startPort.Id, endNode.Id, endPort.Id) &&
                    ConnectionEllipseDroppedCommand?.CanExecute((startNode, endPort)) == true)
                {
                    ConnectionEllipseDroppedCommand.Execute((startNode, endPort));
                }
            }
            else
            {
                if (_startPort != null)
                {
                    // A release over empty canvas hands the start node and drop point to the bound
                    // command.
                    var dropPoint = e.OriginalArgs.GetPosition(EditorCanvas);

                    // The start node can be null here and is still passed inside the tuple.
                    var startNode = _editorViewModel.Nodes.FirstOrDefault(
                        node => node.Ports.Any(
                            port => port.Id == _startPort.Id));

                    if (ConnectionDragDroppedCommand?.CanExecute((startNode, dropPoint)) == true)
                    {
                        ConnectionDragDroppedCommand.Execute((startNode, dropPoint));
                    }
                }
            }

            // Cleanup runs after every branch and resets the line and hover state for the next
            // gesture.
            DraggingLine.Visibility = Visibility.Collapsed;
            if (_hoveredEllipse != null) _hoveredEllipse.ClearValue(Shape.FillProperty);

            _startPort = null;
            _hoveredEllipse = null;
            _lastHoveredEllipse = null;
            ClearPressedSuggestedConnection();
        }

        private void Line_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking a connection path selects it alone and deselects every node. Handled keeps
            // the press from reaching container handlers.
            if (sender is not Path path || path.DataContext is not Connection connectionVm) return;
            foreach (var conn in _editorViewModel.Connections) conn.IsSelected = false;
            foreach (var node in _editorViewModel.Nodes) node.IsSelected = false;
            connectionVm.IsSelected = true;
            e.Handled = true;
        }

        private void EditorControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys go to a focused text box untouched, so typing never triggers editor shortcuts.
            if (IsTextInputFocused())
            {
                return;
            }

            // Ctrl+Z and plain Z are told apart by modifiers; Handled reflects whether undo or
            // redo actually ran.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
            {
                // Handled is true only when undo actually ran, so an empty history lets the key
                // event continue.
                e.Handled = _editorViewModel.UndoRedo.Undo();
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y)
            {
                e.Handled = _editorViewModel.UndoRedo.Redo();
            }
            else if (e.Key == Key.Delete)
            {
                // Delete is handled only if the bound command can run.
                if (DeleteKeyCommand?.CanExecute(null) == true)
                {
                    DeleteKeyCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Z)
            {
                if (ZoomKeyCommand?.CanExecute(null) == true)
                {
                    ZoomKeyCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Left)
            {
                // Each arrow key is marked handled only when its command runs; otherwise it goes
                // on to normal keyboard handling.
                if (LeftKeyCommand?.CanExecute(null) == true)
                {
                    LeftKeyCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Right)
            {
                if (RightKeyCommand?.CanExecute(null) == true)
                {
                    RightKeyCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Up)
            {
                if (UpKeyCommand?.CanExecute(null) == true)
                {
                    UpKeyCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Down)
            {
                if (DownKeyCommand?.CanExecute(null) == true)
                {
                    DownKeyCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }

        private static bool IsTextInputFocused()
        {
            // TextBoxBase covers both TextBox and RichTextBox. Only the element with keyboard
            // focus is checked.
            return Keyboard.FocusedElement is TextBoxBase;
        }

        private void DeactivateFocusedTextInput()
        {
            if (Keyboard.FocusedElement is TextBox textBox)
            {
                // Pushes the typed text to its binding before focus leaves.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }

            // Checked again after the binding update, and focus is cleared only if a text element
            // still holds it.
            if (Keyboard.FocusedElement is TextBoxBase)
            {
                Keyboard.ClearFocus();
            }

            // Makes the container the focused element of its own focus scope, then FocusEditor
            // gives it keyboard focus.
            FocusManager.SetFocusedElement(EditorCanvasContainer, EditorCanvasContainer);
            FocusEditor();
        }

        private static bool IsInsideTextInput(object? source)
        {
            // Walks upward from the element that received the press and returns true at the first
            // text box ancestor.
            DependencyObject? current = source as DependencyObject;
            while (current != null)
            {
                if (current is TextBoxBase)
                {
                    return true;
                }

                // Falls back to the logical parent where there is no visual parent, such as inside
                // popups or flow content.
                current = (current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : null)
                    ?? LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        private void EditorCanvasContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A middle press starts a pan wherever it reaches the container, even when a left
            // button is also down.
            if (e.MiddleButton == MouseButtonState.Pressed) _editorViewModel.Manipulation.StartPan(e, this, EditorCanvas);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Only a press on the empty container background clears the selection and starts
                // the rectangle.
                if (e.OriginalSource == EditorCanvasContainer)
                {
                    _editorViewModel.Manipulation.DeselectItems(e, EditorCanvas, EditorCanvasContainer, SelectionRectangle);
                    if (DeselectCommand?.CanExecute(null) == true)
                    {
                        DeselectCommand.Execute(null);
                    }
                }
                // Any left press that reaches the container gives it keyboard focus, including
                // presses that did not start a selection.
                Keyboard.Focus(EditorCanvasContainer);
            }
        }

        private void EditorCanvasContainer_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                _editorViewModel.Manipulation.StopPan(this);
                // After a pan, quality and caches are recalculated, because grids that were
                // off-screen may now be visible and still lack a fitting cache.
                ApplyQualityForScale(ZoomTransform.ScaleX);
            }
        }

        private void EditorCanvasContainer_MouseMove(object sender, MouseEventArgs e)
        {
            // Panning and rectangle drawing are checked separately, so both can run during the
            // same move.
            if (e.MiddleButton == MouseButtonState.Pressed) _editorViewModel.Manipulation.Pan(e, this);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _editorViewModel.Manipulation.DrawSelection(e, EditorCanvas, SelectionRectangle);
            }
        }

        private void EditorCanvasContainer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Every left release over the container turns the current selection rectangle into a
            // selection through Manipulation.
            _editorViewModel.Manipulation.SelectItems(SelectionRectangle);
        }

        public void FocusEditor()
        {
            // Focus() succeeds only on a focusable element; Keyboard.Focus is called in either
            // case.
            if (EditorCanvasContainer.Focusable)
            {
                EditorCanvasContainer.Focus();
            }
            Keyboard.Focus(EditorCanvasContainer);
        }

        private void UpdateNodeBitmapCaches(double zoom)
        {
            // Zoomed in, nodes cache at a slightly higher scale for sharper text; the scale is
            // held between 1 and 3.5, so zoom 2 gives 2.3 and zoom 0.5 gives 1.
            var zoomBias = zoom > 1 ? 1.15 : 1.0;
            var targetScale = Math.Max(1.0, Math.Min(3.5, zoom * zoomBias));
            // The viewport is in container coordinates, matching the grid bounds transformed
            // below.
            var viewportRect = new Rect(new Point(0, 0), new Size(EditorCanvasContainer.ActualWidth, EditorCanvasContainer.ActualHeight));

            foreach (var element in FindAllGridPanels(EditorCanvas))
            {
                var bounds = element.TransformToAncestor(EditorCanvasContainer).TransformBounds(new Rect(new Point(0, 0), element.RenderSize));
                // Only grids visible in the viewport get their cache refreshed; the rest keep
                // their old cache.
                if (!viewportRect.IntersectsWith(bounds))
                {
                    continue;
                }

                if (element.CacheMode is BitmapCache existing)
                {
                    // Rebuilding a bitmap cache is costly, so scales within 0.08 of the current
                    // one are kept.
                    if (NearlyEqual(existing.RenderAtScale, targetScale))
                    {
                        continue;
                    }

                    element.CacheMode = null;
                }

                // Grids with no cache, or with a cache mode other than BitmapCache, also get a new
                // BitmapCache at the target scale.
                element.CacheMode = new BitmapCache(targetScale);
            }
        }

        /// <summary>
        /// Using the default tolerance, 2.3 and 2.35 count as equal, while 2.3 and 2.4 differ by
        /// 0.1 and do not.
        /// </summary>
        private static bool NearlyEqual(double first, double second, double epsilon = 0.08) => Math.Abs(first - second) <= epsilon;

        private static IEnumerable<FrameworkElement> FindAllGridPanels(DependencyObject root)
        {
            // Uses an explicit stack rather than recursion, and yields results lazily while the
            // tree is being walked.
            var stack = new Stack<DependencyObject>();
            stack.Push(root);

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                var childCount = VisualTreeHelper.GetChildrenCount(current);
                for (var i = 0; i < childCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);

                    if (child is Grid grid && GetIsNodeGrid(grid))
                    {
                        yield return grid;
                    }

                    // Descendants of a marked grid are still searched, so nested marked grids are
                    // found too.
                    stack.Push(child);
                }
            }
        }

        /// <summary>
        /// Only resizing a group can change which nodes it encloses, so colours are refreshed only
        /// then.
        /// </summary>
        private void Node_ResizeCompleted(object? sender, NodeResizeCompletedEventArgs e)
        {
            if (e.Node is not GroupNodeViewModel)
            {
                return;
            }

            // Recolours all nodes, since the resized group may now enclose different nodes.
            _nodeGroupService.RefreshNodeColors(_editorViewModel.Nodes);
        }

        private void AddChildNodeInitialPositions(NodeViewModel groupNode, IEnumerable<NodeViewModel> nodes, Dictionary<NodeViewModel, Point> initialNodePositions)
        {
            // Groups that do not move their children contribute nothing; other groups add enclosed
            // non-group nodes not already in the snapshot.
            if (groupNode is GroupNodeViewModel group && !group.MoveChildrenWithGroup)
            {
                return;
            }

            foreach (var node in nodes)
            {
                // Skips the group itself, all other groups, and nodes outside the group's bounds.
                if (node.Id == groupNode.Id || node is GroupNodeViewModel || !IsNodeInsideGroupNode(groupNode.Id, node.Id))
                {
                    continue;
                }

                // Nodes that are already in the snapshot, such as selected ones, keep their
                // existing entry.
                if (!initialNodePositions.ContainsKey(node))
                {
                    initialNodePositions[node] = new Point(node.X, node.Y);
                }
            }
        }

        public bool IsNodeInsideGroupNode(Guid groupNodeId, Guid nodeId)
        {
            // Both ids are looked up in the node list; if either is unknown, the result is false.
            var groupNode = _editorViewModel.Nodes.FirstOrDefault(node => node.Id == groupNodeId);
            var node = _editorViewModel.Nodes.FirstOrDefault(node => node.Id == nodeId);
            return groupNode != null && node != null && NodeGeometryService.IsNodeInsideGroupNode(groupNode, node);
        }

        private Rect? GetNodeInnerBorderRect(Guid nodeId)
        {
            // May be called from other threads through NodeGeometryService, so it marshals onto
            // the UI thread before touching visuals.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => GetNodeInnerBorderRect(nodeId));
            }

            // An unknown id, a missing container, a missing node control or an unmeasured border
            // each give null.
            var node = _editorViewModel.Nodes.FirstOrDefault(node => node.Id == nodeId);
            if (node == null)
            {
                return null;
            }

            // The container is null when none has been generated for the node's item yet.
            var container = NodesItemsControl.ItemContainerGenerator.ContainerFromItem(node) as DependencyObject;
            if (container == null)
            {
                return null;
            }

            // Takes the first NodeControlBase found depth-first inside the container.
            var nodeControl = FindVisualChild<NodeControlBase>(container);
            if (nodeControl == null)
            {
                return null;
            }

            var border = nodeControl.InnerBorder;
            // A border that has not been laid out yet reports zero size; null is returned instead
            // of an empty rectangle.
            if (border.ActualWidth <= 0 || border.ActualHeight <= 0)
            {
                return null;
            }

            // Returns the border's bounds in EditorCanvas coordinates, the same space the port
            // positions use.
            return border.TransformToAncestor(EditorCanvas).TransformBounds(new Rect(0, 0, border.ActualWidth, border.ActualHeight));
        }

        private static T? FindVisualChild<T>(DependencyObject parent)
            where T : DependencyObject
        {
            // Searches in pre-order: each child is tested before its own descendants, and the
            // first match anywhere is returned.
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }

                T? descendant = FindVisualChild<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }
    }
}
