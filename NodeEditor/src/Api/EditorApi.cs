/*
 * Exposes one process-wide facade over the editor's view model and its layout, navigation and
 * positioning services, so callers can drive the editor from one place. Nearly every member passes
 * its arguments straight to EditorViewModel.Instance or to a service. The wrappers add a few
 * things of their own: animation durations are clamped to zero or more, a CubicEase is picked, the
 * live Nodes and Connections collections are copied into lists before layout runs, and connection
 * visuals are refreshed after bulk moves. The node factory methods build the node's ports,
 * construct the node and give it a starting position. Keyboard-style navigation is routed back
 * into this class through the callbacks registered in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NodeEditor.Enums;
using NodeEditor.Models;
using NodeEditor.ViewModels;
using NodeEditor.ViewModels.Editor;
using NodeEditor.Wpf.Enums;
using NodeEditor.Wpf.Services.Layout;
using NodeEditor.Wpf.Services.Navigation;
using NodeEditor.Wpf.Services.NodePosition;
using NodeIcon = NodeEditor.Wpf.Enums.NodeIcon;
using NodePosition = NodeEditor.Wpf.Enums.NodePosition;

namespace NodeEditor.Api;

/// <summary>
/// Single entry point for editor operations.
/// Keep API methods thin and delegate all real work to EditorViewModel/services.
/// </summary>
public sealed class EditorApi
{
    /// <summary>
    /// The constructor is private, so this property holds the only instance. Every caller therefore
    /// shares the same editor state and the same service objects.
    /// </summary>
    public static EditorApi Instance { get; } = new();

    /// <summary>
    /// Field initializers run before the constructor body, so _editor already holds the view model
    /// singleton when the constructor calls ConfigureNavigation on it.
    /// </summary>
    private readonly EditorViewModel _editor = EditorViewModel.Instance;
    /// <summary>
    /// Each service is created once for the single EditorApi instance and kept for the life of the
    /// process.
    /// </summary>
    private readonly IEditorNavigationService _navigationService = new EditorNavigationService();
    private readonly INodePositionService _nodePositionService = new NodePositionService();
    private readonly INodeArrangeLayoutService _nodeArrangeLayoutService = new NodeArrangeLayoutService();
    private readonly INodeGroupLayoutService _nodeGroupLayoutService = new NodeGroupLayoutService();
    /// <summary>
    /// Zoom calls are awaited only when there are more than this many nodes. For example, with 21
    /// nodes ZoomToNodeAsync takes the awaited InvokeAsync path, while with 20 nodes it takes the
    /// synchronous Invoke path.
    /// </summary>
    private const int AwaitZoomNodeCountThreshold = 20;

    private EditorApi()
    {
        // Hands the two navigation methods to the view model as callbacks, so navigation started
        // inside the view model ends up in NavigateTo below.
        _editor.ConfigureNavigation(NavigateRelativeFromSelected, NavigateAmongTargetsSharingSameSource);
    }

    /// <summary>
    /// These return the view model's live collections, not copies. The layout calls below take
    /// ToList snapshots before passing them on.
    /// </summary>
    public ObservableCollection<NodeViewModel> Nodes => _editor.Nodes;
    public ObservableCollection<Connection> Connections => _editor.Connections;

    public bool CanUndo => _editor.UndoRedo.CanUndo;
    public bool CanRedo => _editor.UndoRedo.CanRedo;
    public bool Undo() => _editor.UndoRedo.Undo();
    public bool Redo() => _editor.UndoRedo.Redo();
    public void ResetHistory() => _editor.UndoRedo.ResetHistory();

    /// <summary>
    /// Custom accessors store the handlers on the undo/redo object itself. To remove a handler,
    /// pass the same delegate instance that was added.
    /// </summary>
    public event Action HistoryContentChanged
    {
        add => _editor.UndoRedo.ContentChanged += value;
        remove => _editor.UndoRedo.ContentChanged -= value;
    }

    /// <summary>
    /// Passes the new graph and the optional undo and redo callbacks to the undo/redo object in one
    /// call.
    /// </summary>
    public void UpdateGraphWithHistory(
        IReadOnlyList<NodeViewModel> nodes,
        IReadOnlyList<Connection> connections,
        Action? onUndo = null,
        Action? onRedo = null)
    {
        _editor.UndoRedo.UpdateGraph(nodes, connections, onUndo, onRedo);
    }

    public void ZoomToNode(
        Guid nodeId,
        double? targetScale = 0.8,
        double padding = 20,
        int durationMs = 400,
        bool centerOnlyWhenZoomAboveTargetScale = false)
    {
        // A negative duration is clamped to zero (for example, -100 becomes 0 ms). Each call
        // builds a fresh ease-in-out cubic curve.
        _editor.Manipulation.ZoomToNode(nodeId, targetScale, padding, TimeSpan.FromMilliseconds(Math.Max(0, durationMs)), new CubicEase { EasingMode = EasingMode.EaseInOut }, centerOnlyWhenZoomAboveTargetScale);
    }

    public async Task ZoomToNodeAsync(
        Guid nodeId,
        double? targetScale = 0.8,
        double padding = 20,
        int durationMs = 400,
        bool centerOnlyWhenZoomAboveTargetScale = false)
    {
        // Reads Application.Current, so this method needs a running WPF Application.
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        // The branch decides whether the caller waits for the animation. Above the threshold the
        // returned task completes only when the zoom finishes. At or below it, the zoom is started
        // synchronously on the UI thread and its task is discarded, so this method returns without
        // waiting for the animation to end.
        if (Nodes.Count > AwaitZoomNodeCountThreshold)
        {
            // InvokeAsync with a task-returning lambda produces a task of a task. Unwrap turns it
            // into one task that completes when the inner zoom completes, not when the lambda
            // merely returns.
            await dispatcher.InvokeAsync(() =>
                _editor.Manipulation.ZoomToNodeAsync(
                    nodeId,
                    targetScale,
                    padding,
                    TimeSpan.FromMilliseconds(Math.Max(0, durationMs)),
                    new CubicEase { EasingMode = EasingMode.EaseInOut },
                    centerOnlyWhenZoomAboveTargetScale)).Task.Unwrap();
        }
        else
        {
            // Dispatcher.Invoke blocks until the lambda has returned the zoom task. That task is
            // then dropped.
            dispatcher.Invoke(() =>
                _editor.Manipulation.ZoomToNodeAsync(
                    nodeId,
                    targetScale,
                    padding,
                    TimeSpan.FromMilliseconds(Math.Max(0, durationMs)),
                    new CubicEase { EasingMode = EasingMode.EaseInOut },
                    centerOnlyWhenZoomAboveTargetScale));
        }
    }

    /// <summary>
    /// Scales the viewport so that the bounding box of all nodes in
    /// <paramref name="nodeIds"/> fits inside the given canvas area,
    /// then centers all nodes in the editor.
    /// </summary>
    /// <param name="nodeIds">IDs of nodes to include in the bounding box.</param>
    /// <param name="padding">Canvas-space padding added around the bounding box. Default is 20.</param>
    /// <param name="durationMs">Duration of the scale animation in milliseconds. Default is 400.</param>
    public void ZoomToNodes(IEnumerable<Guid> nodeIds, double padding = 20, int durationMs = 400)
    {
        // This is the synchronous counterpart: it calls the view model directly, with no
        // dispatcher hop and no awaiting.
        _editor.Manipulation.ZoomToNodes(
            nodeIds,
            padding,
            TimeSpan.FromMilliseconds(Math.Max(0, durationMs)),
            new CubicEase { EasingMode = EasingMode.EaseInOut });
    }

    public async Task ZoomToNodesAsync(IEnumerable<Guid> nodeIds, double padding = 20, int durationMs = 400)
    {
        // Materializes the ids once on the calling thread, so a lazy sequence is not enumerated
        // again inside the dispatcher lambda.
        var ids = nodeIds.ToList();
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        if (Nodes.Count > AwaitZoomNodeCountThreshold)
        {
            await dispatcher.InvokeAsync(() =>
                _editor.Manipulation.ZoomToNodesAsync(
                    ids,
                    padding,
                    TimeSpan.FromMilliseconds(Math.Max(0, durationMs)),
                    new CubicEase { EasingMode = EasingMode.EaseInOut })).Task.Unwrap();
        }
        else
        {
            dispatcher.Invoke(() =>
                _editor.Manipulation.ZoomToNodesAsync(
                    ids,
                    padding,
                    TimeSpan.FromMilliseconds(Math.Max(0, durationMs)),
                    new CubicEase { EasingMode = EasingMode.EaseInOut }));
        }
    }

    /// <summary>
    /// Left-click handlers receive a MediaNodeViewModel, while right-click handlers receive any
    /// NodeViewModel. Subscriptions live on the view model's events.
    /// </summary>
    public event Action<MediaNodeViewModel>? NodeLeftClicked
    {
        add => _editor.NodeLeftClicked += value;
        remove => _editor.NodeLeftClicked -= value;
    }

    public event Action<NodeViewModel>? NodeRightClicked
    {
        add => _editor.NodeRightClicked += value;
        remove => _editor.NodeRightClicked -= value;
    }
    
    public void DeselectAll()
    {
        _editor.DeselectAll();
    }

    /// <summary>
    /// The service picks a node relative to the current selection, using the sign of direction. If
    /// it finds none, NavigateTo leaves the selection unchanged.
    /// </summary>
    public void NavigateRelativeFromSelected(int direction)
    {
        NavigateTo(_navigationService.FindRelativeNode(Nodes, direction));
    }

    public void NavigateAmongTargetsSharingSameSource(int direction)
    {
        // Moves among nodes that are targets of the same source node, searching both Nodes and
        // Connections.
        NavigateTo(_navigationService.FindTargetSharingSameSource(Nodes, Connections, direction));
    }

    private void NavigateTo(NodeViewModel? target)
    {
        // If no node was found, the selection and viewport stay as they are.
        if (target is null)
        {
            return;
        }

        // Clears every selection first, so only the target ends up selected even if several nodes
        // were selected before.
        foreach (var node in Nodes)
        {
            node.IsSelected = false;
        }

        target.IsSelected = true;
        // Zooms to scale 2 with the default 20 padding and 400 ms duration, bringing the target
        // close into view.
        ZoomToNode(target.Id, targetScale: 2);
    }
    
    public List<NodeViewModel> DeleteSelected()
    {
        return _editor.DeleteSelected();
    }

    /// <summary>
    /// Gets all nodes that are touching (overlapping or edge-to-edge) with the specified node.
    /// </summary>
    /// <param name="nodeId">ID of the node to check for touching nodes.</param>
    /// <param name="tolerance">Optional tolerance in pixels for considering nodes as touching. Default is 0 (exact touch or overlap).</param>
    /// <returns>List of nodes that are touching the specified node.</returns>
    public List<NodeViewModel> GetTouchingNodes(Guid nodeId, double tolerance = 0)
    {
        // Passes a snapshot of Nodes and copies the result into a new list. Neither depends on the
        // live collection afterwards.
        return _nodeGroupLayoutService.GetTouchingNodes(Nodes.ToList(), nodeId, tolerance).ToList();
    }

    /// <summary>
    /// Removes ports from a node that are not connected to any connections.
    /// </summary>
    /// <param name="nodeId">ID of the node to clean up.</param>
    /// <returns>Number of ports removed.</returns>
    public int RemoveUnusedPorts(Guid nodeId)
    {
        return _editor.RemoveUnusedPorts(nodeId);
    }

    /// <summary>
    /// Adds a connection between two ports programmatically.
    /// </summary>
    public bool AddConnection(Guid startNodeId, Guid startPortId, Guid endNodeId, Guid endPortId)
    {
        return _editor.AddConnection(startNodeId, startPortId, endNodeId, endPortId);
    }
    
    /// <summary>
    /// Checks whether the source and target nodes of the given connection can keep it.
    /// Returns <c>true</c> when the connection is safe to keep or modify.
    /// </summary>
    public bool CanKeepConnection(Connection connection)
    {
        return _editor.CanKeepConnection(connection);
    }

    public Task AddNodeAsync(NodeViewModel node, bool fullRefresh = false)
    {
        return _editor.AddNodeAsync(node, fullRefresh);
    }
    
    public Task ApplyInitialPositionAsync(NodeViewModel node, NodePosition nodePosition, Guid? nearNodeId = null)
    {
        return _nodePositionService.ApplyInitialPositionAsync(node, nodePosition, Nodes, nearNodeId);
    }

    public async Task<MediaNodeViewModel> CreateMediaNodeAsync(
        string name,
        string info,
        string subname,
        string innerText,
        int width,
        int height,
        string imageUrl,
        string inPortCustomId,
        string outPortCustomId,
        string inPortCategory,
        string outPortCategory,
        NodePosition nodePosition = NodePosition.Bottom,
        NodeIcon topIcon = NodeIcon.None,
        NodeIcon centerIcon = NodeIcon.None,
        NodeIcon inPortIcon = NodeIcon.None,
        NodeIcon outPortIcon = NodeIcon.None,
        Guid? nearNodeId = null,
        bool canResize = false,
        int minWidth = 20,
        int minHeight = 20,
        int maxWidth = 600,
        int maxHeight = 600,
        string colorHex = "#252525",
        object? payload = null,
        MediaKind mediaKind = MediaKind.Unknown)
    {
        // Holds zero, one or two ports, input before output, depending on which custom ids are
        // given.
        var ports = new List<PortViewModel>();

        // A port is created only when its custom id has visible text. For example, an
        // outPortCustomId of "  " gives a node with no output port.
        if (!string.IsNullOrWhiteSpace(inPortCustomId))
        {
            // Sets AllowDisconnection to false on every port built here.
            ports.Add(new PortViewModel
            {
                CustomId = inPortCustomId,
                Category = inPortCategory,
                Type = PortType.Input,
                Icon = inPortIcon,
                AllowDisconnection = false
            });
        }

        if (!string.IsNullOrWhiteSpace(outPortCustomId))
        {
            ports.Add(new PortViewModel
            {
                CustomId = outPortCustomId,
                Category = outPortCategory,
                Type = PortType.Output,
                Icon = outPortIcon,
                AllowDisconnection = false
            });
        }

        // Each call gets a new Guid. The colour string is parsed by WPF's ColorConverter, which
        // throws for text it cannot read instead of falling back to a default.
        var node = new MediaNodeViewModel(
            Guid.NewGuid(),
            name: name,
            info: info,
            subname: subname,
            innerText: innerText,
            width: width,
            height: height,
            imageUrl: imageUrl,
            color: new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)),
            ports: ports,
            mediaKind: mediaKind,
            borderEffect: NodeBorderEffect.None,
            payload: payload,
            topIcon: topIcon,
            centerIcon: centerIcon,
            canResize: canResize,
            minWidth: minWidth,
            minHeight: minHeight,
            maxWidth: maxWidth,
            maxHeight: maxHeight);

        // Gives the node a starting position from nodePosition and the nodes already on the
        // canvas, optionally near nearNodeId. This method itself does not call AddNodeAsync;
        // callers add the node afterwards.
        await _nodePositionService.ApplyInitialPositionAsync(node, nodePosition, Nodes, nearNodeId);

        return node;
    }
    
    /// <summary>
    /// Builds the same optional input and output ports as CreateMediaNodeAsync. The node itself
    /// carries only inner text, size limits, an optional bitmap and a centre icon, with no name,
    /// colour or top icon.
    /// </summary>
    public async Task<BitmapNodeViewModel> CreateBitmapNodeAsync(
        string innerText,
        int width,
        int height,
        System.Windows.Media.Imaging.BitmapSource? bitmap,
        string inPortCustomId,
        string outPortCustomId,
        string inPortCategory,
        string outPortCategory,
        NodePosition nodePosition = NodePosition.Bottom,
        NodeIcon centerIcon = NodeIcon.None,
        NodeIcon inPortIcon = NodeIcon.None,
        NodeIcon outPortIcon = NodeIcon.None,
        Guid? nearNodeId = null,
        bool canResize = false,
        int minWidth = 20,
        int minHeight = 20,
        int maxWidth = 600,
        int maxHeight = 600,
        object? payload = null)
    {
        var ports = new List<PortViewModel>();

        if (!string.IsNullOrWhiteSpace(inPortCustomId))
        {
            ports.Add(new PortViewModel
            {
                CustomId = inPortCustomId,
                Category = inPortCategory,
                Type = PortType.Input,
                Icon = inPortIcon,
                AllowDisconnection = false
            });
        }

        if (!string.IsNullOrWhiteSpace(outPortCustomId))
        {
            ports.Add(new PortViewModel
            {
                CustomId = outPortCustomId,
                Category = outPortCategory,
                Type = PortType.Output,
                Icon = outPortIcon,
                AllowDisconnection = false
            });
        }

        var node = new BitmapNodeViewModel(
            Guid.NewGuid(),
            innerText: innerText,
            width: width,
            height: height,
            bitmap: bitmap,
            ports: ports,
            centerIcon: centerIcon, payload: payload,
            canResize: canResize,
            minWidth: minWidth,
            minHeight: minHeight,
            maxWidth: maxWidth,
            maxHeight: maxHeight);

        await _nodePositionService.ApplyInitialPositionAsync(node, nodePosition, Nodes, nearNodeId);

        return node;
    }

    /// <summary>
    /// Builds the ports the same way as the media factory. No resize limits are passed to this node
    /// type.
    /// </summary>
    public async Task<DummyMediaNodeViewModel> CreateDummyMediaNodeAsync(
        string name,
        string info,
        string subname,
        string innerText,
        int width,
        int height,
        string imageUrl,
        string inPortCustomId,
        string outPortCustomId,
        string inPortCategory,
        string outPortCategory,
        NodePosition nodePosition = NodePosition.Bottom,
        NodeIcon topIcon = NodeIcon.None,
        NodeIcon centerIcon = NodeIcon.None,
        NodeIcon inPortIcon = NodeIcon.None,
        NodeIcon outPortIcon = NodeIcon.None,
        Guid? nearNodeId = null,
        string colorHex = "#252525",
        object? payload = null)
    {
        var ports = new List<PortViewModel>();

        if (!string.IsNullOrWhiteSpace(inPortCustomId))
        {
            ports.Add(new PortViewModel
            {
                CustomId = inPortCustomId,
                Category = inPortCategory,
                Type = PortType.Input,
                Icon = inPortIcon,
                AllowDisconnection = false
            });
        }

        if (!string.IsNullOrWhiteSpace(outPortCustomId))
        {
            ports.Add(new PortViewModel
            {
                CustomId = outPortCustomId,
                Category = outPortCategory,
                Type = PortType.Output,
                Icon = outPortIcon,
                AllowDisconnection = false
            });
        }

        var node = new DummyMediaNodeViewModel(
            Guid.NewGuid(),
            name: name,
            subname: subname,
            info: info,
            innerText: innerText,
            width: width,
            height: height,
            imageUrl: imageUrl,
            color: new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)),
            ports: ports,
            borderEffect: NodeBorderEffect.None,
            payload: payload, topIcon: topIcon, centerIcon: centerIcon);

        await _nodePositionService.ApplyInitialPositionAsync(node, nodePosition, Nodes, nearNodeId);

        return node;
    }

    /// <summary>
    /// Group nodes are created without ports and with larger default size bounds than content
    /// nodes.
    /// </summary>
    public async Task<GroupNodeViewModel> CreateGroupNodeAsync(
        string name,
        string info,
        string subname,
        int width,
        int height,
        NodePosition nodePosition = NodePosition.Bottom,
        bool canResize = true,
        int minWidth = 200,
        int minHeight = 200,
        int maxWidth = 6000,
        int maxHeight = 6000,
        string colorHex = "#252525",
        NodeBorderEffect borderEffect = NodeBorderEffect.None)
    {
        var node = new GroupNodeViewModel(
            Guid.NewGuid(),
            name: name,
            subname: subname,
            info: info,
            width: width,
            height: height,
            color: new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)),
            canResize: canResize,
            minWidth: minWidth,
            minHeight: minHeight,
            maxWidth: maxWidth,
            maxHeight: maxHeight, 
            borderEffect: borderEffect
            );

        // No nearNodeId is passed here, so a group is placed only by nodePosition and the existing
        // nodes.
        await _nodePositionService.ApplyInitialPositionAsync(node, nodePosition, Nodes);

        return node;
    }
    
    public void DeleteNode(Guid nodeId)
    {
        _editor.DeleteNode(nodeId);
    }

    /// <summary>
    /// Converts a dummy media node into a media node while preserving its identity and ports.
    /// </summary>
    public MediaNodeViewModel ConvertDummyMediaNodeToMediaNode(Guid nodeId)
    {
        return _editor.ConvertDummyMediaNodeToMediaNode(nodeId);
    }
    
    public MediaNodeViewModel ConvertBitmapNodeToMediaNode(Guid nodeId, string? imageUrl = null)
    {
        return _editor.ConvertBitmapNodeToMediaNode(nodeId, imageUrl);
    }    
    
    /// <summary>
    /// Removes dummy media nodes.
    /// </summary>
    public void DeleteDummyMediaNodes(bool isProcessing)
    {
        _editor.DeleteDummyMediaNodes(isProcessing);
    }

    public void DeleteAllNodes()
    {
        _editor.DeleteAllNodes();
    }

    /// <summary>
    /// Removes ports above the provided limit.
    /// </summary>
    public int RemoveAdditionalPortsAboveLimit(Guid nodeId, int maxCount)
    {
        return _editor.RemoveAdditionalPortsAboveLimit(nodeId, maxCount);
    }

    public int AutoConnectByPortName(bool onePerInput = false)
    {
        return _editor.AutoConnectByPortName(onePerInput);
    }
    public void SetAllIncomingConnectionsStyle(Guid nodeId, ConnectionVisualStyle style)
    {
        _editor.SetAllIncomingConnectionsStyle(nodeId, style);
    }

    public void RefreshConnectionsVisuals(bool fullRefresh = false)
    {
        _editor.RefreshConnectionsVisuals(fullRefresh);
    }

    public void ArrangeFlatSlotsFrom(
        Guid? rootNodeId = null,
        double startX = 50,
        double startY = 50,
        double horizontalGap = 120,
        double verticalGap = 24,
        double groupGap = 40,
        double? reserved = null)
    {
        // With an empty canvas the method returns early, skipping both layout and the connection
        // refresh.
        if (Nodes.Count == 0)
        {
            return;
        }

        // Layout works on snapshots of the node and connection collections, taken when this call
        // is made.
        _nodeArrangeLayoutService.ArrangeFlatSlots(
            Nodes.ToList(),
            Connections.ToList(),
            rootNodeId,
            startX,
            startY,
            horizontalGap,
            verticalGap,
            groupGap);

        // A full refresh after the bulk move makes connection visuals follow the new node
        // positions.
        RefreshConnectionsVisuals(true);
    }

    /// <summary>
    /// Arranges nodes by connection depth.
    /// Nodes in the same depth are stacked vertically,
    /// and each depth is placed in a different horizontal position.
    /// </summary>
    public void ArrangeConnectedGridFrom(
        Guid? rootNodeId = null,
        double startX = 50,
        double startY = 50,
        double horizontalGap = 120,
        double verticalGap = 40)
    {
        // On an empty canvas this returns before layout and the refresh, like
        // ArrangeFlatSlotsFrom.
        if (Nodes.Count == 0)
        {
            return;
        }

        _nodeArrangeLayoutService.ArrangeConnectedGrid(
            Nodes.ToList(),
            Connections.ToList(),
            rootNodeId,
            startX,
            startY,
            horizontalGap,
            verticalGap);

        // Redraws every connection so its geometry follows the positions set by the grid layout.
        RefreshConnectionsVisuals(true);
    }

    public MediaNodeViewModel UpdateCustomNode(
        Guid nodeId,
        string? name = null,
        string? info = null,
        string? subname = null,
        double? width = null,
        double? height = null,
        string? imageUrl = null,
        NodeIcon? centerIcon = null,
        NodeIcon? topIcon = null,
        bool? isProcessing = null,
        string? innerText = null,
        object? payload = null,
        NodeBorderEffect? borderEffect = null,
        bool updatePayload = false)
    {
        // Passes every argument through unchanged. borderEffect is passed by position, which C#
        // allows because it sits in its declared slot.
        return _editor.UpdateCustomNode(
            nodeId: nodeId,
            name: name,
            info: info,
            subname: subname,
            width: width,
            height: height,
            imageUrl: imageUrl,
            centerIcon: centerIcon,
            topIcon: topIcon,
            isProcessing: isProcessing,
            innerText: innerText,
            payload: payload,
            borderEffect,
            updatePayload: updatePayload);
    }
    
    /// <summary>
    /// Resizes a GroupNodeViewModel to contain all specified nodes (including the group itself)
    /// plus padding.
    /// </summary>
    /// <param name="nodesIdToGroup">Node IDs to include in the group bounding box.</param>
    /// <param name="nodeGroupId">ID of the GroupNodeViewModel to resize and reposition.</param>
    /// <param name="padding">Canvas-space padding around the bounding box. Default is 80.</param>
    public Task FitGroupToNodesAsync(IEnumerable<Guid> nodesIdToGroup, Guid nodeGroupId, double padding = 80)
    {
        // Passes RefreshConnectionsVisuals as a callback, so the service can redraw connections
        // after it moves or resizes the group.
        return _nodeGroupLayoutService.FitGroupToNodesAsync(
            Nodes.ToList(),
            nodesIdToGroup,
            nodeGroupId,
            RefreshConnectionsVisuals,
            padding);
    }

    /// <summary>
    /// Arranges all nodes listed in <paramref name="nodesIdToGroup"/> in a grid inside the group
    /// identified by <paramref name="nodeGroupId"/>, optionally animating the moves.
    /// </summary>
    /// <param name="nodesIdToGroup">Node IDs to arrange inside the group.</param>
    /// <param name="nodeGroupId">ID of the target <see cref="GroupNodeViewModel"/>.</param>
    /// <param name="padding">
    /// Margin inside the group edges before the first node. Default is <c>24</c>.
    /// </param>
    /// <param name="horizontalGap">
    /// Canvas-space gap between consecutive columns. Default is <c>40</c>.
    /// </param>
    /// <param name="verticalGap">
    /// Canvas-space gap between consecutive rows. Default is <c>80</c>.
    /// </param>
    /// <param name="columns">
    /// Number of columns to use. Pass <c>null</c> (default) to let the layout service choose.
    /// </param>
    /// <param name="animationMilliseconds">
    /// Optional animation duration for node moves in milliseconds. Use 0 for no animation.
    /// </param>
    /// <returns>The arranged nodes.</returns>
    public List<NodeViewModel> ArrangeNodesInsideGroupAnimated(
        IEnumerable<Guid> nodesIdToGroup,
        Guid nodeGroupId,
        double padding = 24,
        double horizontalGap = 40,
        double verticalGap = 80,
        int? columns = null,
        int animationMilliseconds = 450)
    {
        // Copies the service's result into a new list for the caller.
        return _nodeGroupLayoutService.ArrangeNodesInsideGroupAnimated(
            Nodes.ToList(),
            nodesIdToGroup,
            nodeGroupId,
            RefreshConnectionsVisuals,
            padding,
            horizontalGap,
            verticalGap,
            columns,
            animationMilliseconds).ToList();
    }
}
