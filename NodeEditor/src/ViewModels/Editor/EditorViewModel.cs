/*
 * Keeps a node graph as observable collections of nodes and connections and enforces the rules for
 * linking ports. A single instance, created on first use, owns an undo/redo service. That service
 * gets the same collections plus callbacks to remove a connection, attach or detach the position
 * handler, and refresh visuals, so node deletions go through it. New links are checked by
 * CanConnect before AddConnection stores them. AddConnection and RemoveConnection keep each port's
 * IsConnected flag, and the Value and CustomId of input ports, in step with the links that remain.
 * Moving a node invalidates the geometry of its links, and structural changes call
 * RefreshConnectionsVisuals.
 */
using NodeEditor.Enums;
using NodeEditor.Models;
using NodeEditor.ViewModels.Common;
using NodeEditor.Wpf.Services;
using NodeEditor.Wpf.Services.Groups;
using NodeEditor.Wpf.Services.History;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace NodeEditor.ViewModels.Editor;

public class EditorViewModel
{
    private static EditorViewModel? _instance;
    /// <summary>
    /// The first read builds the editor, and every later read returns that same object.
    /// </summary>
    internal static EditorViewModel Instance => _instance ??= new EditorViewModel();

    private readonly NodeGroupService _nodeGroupService;
    private readonly INodeTransformationService _nodeTransformationService;
    /// <summary>
    /// Set by ConfigureNavigation. While either delegate is null, the matching navigate commands do
    /// nothing.
    /// </summary>
    private Action<int>? _navigateRelative;
    private Action<int>? _navigateAmongTargetsSharingSameSource;

    public ObservableCollection<NodeViewModel> Nodes { get; } = [];
    public ObservableCollection<Connection> Connections { get; } = [];

    internal RelayCommand<MediaNodeViewModel> NodeLeftClickCommand { get; }
    internal RelayCommand<NodeViewModel> NodeRightClickCommand { get; }
    public RelayCommand NavigateLeftCommand { get; }
    public RelayCommand NavigateRightCommand { get; }
    public RelayCommand NavigateUpSameSourceCommand { get; }
    public RelayCommand NavigateDownSameSourceCommand { get; }

    internal event Action<MediaNodeViewModel>? NodeLeftClicked;
    internal event Action<NodeViewModel>? NodeRightClicked;

    internal UndoRedoService UndoRedo { get; }

    internal EditorViewModel()
    {
        _nodeGroupService = new();
        _nodeTransformationService = new NodeTransformationService();
        // The undo/redo service gets the same collections and the same handler hookup that
        // AddNodeAsync uses, so nodes it removes or restores gain or lose position tracking the
        // same way.
        UndoRedo = new(
            Nodes,
            Connections,
            RemoveConnection,
            node => node.PropertyChanged += OnNodePositionChanged,
            node => node.PropertyChanged -= OnNodePositionChanged,
            isFullRefresh => RefreshConnectionsVisuals(isFullRefresh),
            100);

        NodeLeftClickCommand = new(OnNodeLeftClick);
        NodeRightClickCommand = new(OnNodeRightClick);
        NavigateLeftCommand = new(() => _navigateRelative?.Invoke(-1));
        NavigateRightCommand = new(() => _navigateRelative?.Invoke(1));
        NavigateUpSameSourceCommand = new(() => _navigateAmongTargetsSharingSameSource?.Invoke(-1));
        NavigateDownSameSourceCommand = new(() => _navigateAmongTargetsSharingSameSource?.Invoke(1));

        // Manipulation is handed this editor only after every other member has been assigned.
        Manipulation = new(this);
    }

    internal EditorManipulationViewModel Manipulation { get; }

    /// <summary>
    /// Each call replaces both delegates. Passing null for one disables its pair of commands.
    /// </summary>
    internal void ConfigureNavigation(Action<int>? navigateRelative, Action<int>? navigateAmongTargetsSharingSameSource)
    {
        _navigateRelative = navigateRelative;
        _navigateAmongTargetsSharingSameSource = navigateAmongTargetsSharingSameSource;
    }

    internal void DeselectAll()
    {
        foreach (var node in Nodes)
        {
            node.IsSelected = false;
        }
    }

    /// <summary>
    /// Removes selected connections whose two end nodes both stay; connections touching a selected
    /// node are not removed here. It then hands the selected nodes to UndoRedo.DeleteNodes and
    /// returns them, as an empty list when nothing is selected.
    /// </summary>
    internal List<NodeViewModel> DeleteSelected()
    {
        var selectedNodes = Nodes
            .Where(n => n.IsSelected)
            .ToList();
        var selectedNodeIds = selectedNodes
            .Select(node => node.Id)
            .ToHashSet();

        // The query is copied with ToList because RemoveConnection changes Connections, and
        // enumerating the live collection while it changes would throw.
        foreach (var connection in Connections.Where(c => c.IsSelected && !selectedNodeIds.Contains(c.StartNodeId) && !selectedNodeIds.Contains(c.EndNodeId)).ToList())
        {
            RemoveConnection(connection);
        }
        UndoRedo.DeleteNodes(selectedNodes);
        return selectedNodes;
    }

    /// <summary>
    /// The command parameter may arrive null, so the event is raised only for a real node.
    /// </summary>
    private void OnNodeLeftClick(MediaNodeViewModel node)
    {
        if (node == null)
            return;
        NodeLeftClicked?.Invoke(node);
    }

    private void OnNodeRightClick(NodeViewModel node)
    {
        if (node == null)
            return;
        NodeRightClicked?.Invoke(node);
    }

    /// <summary>
    /// Only changes to X or Y matter. Each connection that starts or ends on the moved node is told
    /// to recompute its endpoints.
    /// </summary>
    private void OnNodePositionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NodeViewModel.X) &&
            e.PropertyName != nameof(NodeViewModel.Y))
            return;

        if (sender is not NodeViewModel node)
            return;

        var affectedConnections = Connections
            .Where(c => c.StartNodeId == node.Id || c.EndNodeId == node.Id)
            .ToList();

        if (affectedConnections.Count == 0)
            return;

        foreach (var conn in affectedConnections)
            conn.InvalidateConnectionPositions();
    }

    /// <summary>
    /// Removes every port of the node that no connection references and returns how many were
    /// removed. The result is 0 when the node id is unknown.
    /// </summary>
    internal int RemoveUnusedPorts(Guid nodeId)
    {
        // Captured by the local function, so the count set on the UI thread is still readable
        // after the synchronous Invoke returns.
        var removed = 0;

        void ExecuteOnUi()
        {
            var node = Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (node == null)
                return;

            var usedPortIds = new HashSet<Guid>();

            // Collect used port ids
            foreach (var conn in Connections)
            {
                if (conn.StartNodeId == nodeId)
                    usedPortIds.Add(conn.StartPortId);

                if (conn.EndNodeId == nodeId)
                    usedPortIds.Add(conn.EndPortId);
            }

            // Find ports to remove
            var portsToRemove = node.Ports
                .Where(p => !usedPortIds.Contains(p.Id))
                .ToList();

            foreach (var port in portsToRemove)
            {
                // remove its connections if any
                RemoveConnectionsForPort(port.Id);

                // remove port
                node.Ports.Remove(port);
                removed++;
            }

            // Refresh port connection state
            foreach (var port in node.Ports)
            {
                port.IsConnected = Connections.Any(c =>
                    c.StartPortId == port.Id || c.EndPortId == port.Id);
            }
        }

        // Without an Application dispatcher, or when already on its thread, the work runs
        // directly. Otherwise Invoke blocks until the UI thread has run it.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.Invoke(ExecuteOnUi);
        else
            ExecuteOnUi();


        // A full refresh is requested even when the node was missing or no port was removed.
        RefreshConnectionsVisuals(true);

        return removed;
    }

    /// <summary>
    /// Ports are looked up by id across all nodes. The node ids are stored as given and are not
    /// checked against the ports' owners. Returns false when either port is missing or CanConnect
    /// refuses the pair.
    /// </summary>
    internal bool AddConnection(Guid startNodeId, Guid startPortId, Guid endNodeId, Guid endPortId)
    {
        var endNode = Nodes.Where(x => x.Id == endNodeId).FirstOrDefault();

        var startPort = Nodes.SelectMany(n => n.Ports).FirstOrDefault(p => p.Id == startPortId);
        var endPort = Nodes.SelectMany(n => n.Ports).FirstOrDefault(p => p.Id == endPortId);

        if (startPort == null || endPort == null)
            return false;

        if (!CanConnect(startPort, endPort))
            return false;

        var connection = new Connection
        {
            StartNodeId = startNodeId,
            StartPortId = startPortId,
            EndNodeId = endNodeId,
            EndPortId = endPortId,
            VisualStyle = (endNode is DummyMediaNodeViewModel
                                ? Wpf.Enums.ConnectionVisualStyle.DummyNode
                                : Wpf.Enums.ConnectionVisualStyle.Default)
        };

        Connections.Add(connection);

        startPort.IsConnected = true;
        endPort.IsConnected = true;

        // CanConnect has already required one Input and one Output port, so exactly one of these
        // two blocks runs. The input side takes Value and CustomId from the output side.
        if (startPort.Type == Wpf.Enums.PortType.Input)
        {
            startPort.Value = endPort.Value;
            startPort.CustomId = endPort.CustomId;
        }
        if (endPort.Type == Wpf.Enums.PortType.Input)
        {
            endPort.Value = startPort.Value;
            endPort.CustomId = startPort.CustomId;
        }

        return true;
    }

    /// <summary>
    /// Re-validates an existing link by passing the link itself as ignored, so it does not count as
    /// its own duplicate or as the link already occupying its input.
    /// </summary>
    internal bool CanKeepConnection(Connection connection)
    {
        var startPort = Nodes.SelectMany(n => n.Ports).FirstOrDefault(p => p.Id == connection.StartPortId);
        var endPort = Nodes.SelectMany(n => n.Ports).FirstOrDefault(p => p.Id == connection.EndPortId);

        if (startPort == null || endPort == null)
            return false;

        return CanConnect(startPort, endPort, connection);
    }

    /// <summary>
    /// Checks run in this order: null ports, AllowConnection, same node, an existing link between
    /// the same two nodes in the same direction, Output/Input pairing, category, and an input that
    /// is already occupied.
    /// </summary>
    internal bool CanConnect(
    PortViewModel startPort,
    PortViewModel endPort,
    Connection? ignoredConnection = null)
    {
        if (startPort == null || endPort == null)
            return false;

        // A node is found only through a port that has AllowConnection set. If either port does
        // not allow it, its lookup gives null and a new link is refused; an existing link, which
        // code may have made to such a port, is re-checked without this.
        var startNode = Nodes.FirstOrDefault(n =>
            n.Ports.Any(p => p.Id == startPort.Id && p.AllowConnection));
        var endNode = Nodes.FirstOrDefault(n =>
            n.Ports.Any(p => p.Id == endPort.Id && p.AllowConnection));
        if (ignoredConnection == null && (startNode == null || endNode == null))
            return false;

        // This also refuses a re-checked link when neither port allows connection: both lookups
        // give null, and ReferenceEquals(null, null) is true.
        if (ReferenceEquals(startNode, endNode))
            return false;

        // The direction is normalized so that the output side's node is "from". For example, if
        // start is an Input on node A and end is an Output on node B, then from is B and to is A.
        var fromNodeId = startPort.Type == Wpf.Enums.PortType.Output ? startNode?.Id : endNode?.Id;
        var toNodeId = startPort.Type == Wpf.Enums.PortType.Output ? endNode?.Id : startNode?.Id;

        // The duplicate-direction check is skipped when either node could not be found.
        if (fromNodeId.HasValue && toNodeId.HasValue &&
            Connections.Any(c =>
            {
                if (ReferenceEquals(c, ignoredConnection))
                    return false;
                // An existing link is flipped only when its start port is an Input. If its start
                // port is not found, the link is read as output-first.
                var inputFirst = Nodes.SelectMany(n => n.Ports)
                    .FirstOrDefault(p => p.Id == c.StartPortId)?.Type == Wpf.Enums.PortType.Input;
                var existingFrom = inputFirst ? c.EndNodeId : c.StartNodeId;
                var existingTo = inputFirst ? c.StartNodeId : c.EndNodeId;
                return existingFrom == fromNodeId.Value && existingTo == toNodeId.Value;
            }))
        {
            return false;
        }

        // allow only output to input or input to output
        if (!((startPort.Type == Wpf.Enums.PortType.Output && endPort.Type == Wpf.Enums.PortType.Input) ||
              (startPort.Type == Wpf.Enums.PortType.Input && endPort.Type == Wpf.Enums.PortType.Output)))
        {
            return false;
        }

        // Categories match ignoring case, so "Image" and "image" pass. Two null categories also
        // match.
        if (!string.Equals(startPort.Category, endPort.Category, StringComparison.OrdinalIgnoreCase))
            return false;

        // An input port may hold only one link. For example, an input already linked from output P
        // refuses a second output Q unless the P link is the ignored one.
        var inputPort = startPort.Type == Wpf.Enums.PortType.Input ? startPort : endPort;
        if (Connections.Any(c =>
                !ReferenceEquals(c, ignoredConnection) &&
                (c.StartPortId == inputPort.Id || c.EndPortId == inputPort.Id)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Updates VisualStyle for all connections entering to the specified node.
    /// </summary>
    internal void SetAllIncomingConnectionsStyle(Guid nodeId, Wpf.Enums.ConnectionVisualStyle style)
    {
        var conns = Connections.Where(c => c.EndNodeId == nodeId).ToList();
        foreach (var conn in conns)
        {
            conn.VisualStyle = style;
        }
    }

    /// <summary>
    /// Ports are found only if they have AllowDisconnection. For a port without it, IsConnected,
    /// Value and CustomId are left untouched, although the connection itself is always removed.
    /// </summary>
    internal void RemoveConnection(Connection conn)
    {
        var startPort = Nodes.SelectMany(n => n.Ports)
            .FirstOrDefault(p => p.Id == conn.StartPortId && p.AllowDisconnection);
        var endPort = Nodes.SelectMany(n => n.Ports)
            .FirstOrDefault(p => p.Id == conn.EndPortId && p.AllowDisconnection);

        Connections.Remove(conn);

        if (startPort != null)
        {
            var isStartPortConnected = Connections.Any(c => c.StartPortId == startPort.Id || c.EndPortId == startPort.Id);
            startPort.IsConnected = isStartPortConnected;

            // A start-side input clears Value and CustomId only when no links remain. If it is
            // still linked, it keeps its current value, unlike the end side below.
            if (startPort.Type == Wpf.Enums.PortType.Input && !isStartPortConnected)
            {
                startPort.Value = null;
                startPort.CustomId = null;
            }
        }

        if (endPort != null)
        {
            var isEndPortConnected = Connections.Any(c => c.StartPortId == endPort.Id || c.EndPortId == endPort.Id);
            endPort.IsConnected = isEndPortConnected;

            if (endPort.Type == Wpf.Enums.PortType.Input)
            {
                if (!isEndPortConnected)
                {
                    endPort.Value = null;
                    endPort.CustomId = null;
                }
                else
                {
                    // The input still has links, so it takes its value from the last remaining
                    // one, checking both link directions. If links exist in both directions, the
                    // start-side match below runs last and wins. CustomId is not copied back
                    // here.
                    var sameEndConnections = Connections.Where(c => c.EndPortId == endPort.Id).ToList();

                    if (sameEndConnections.Any())
                    {
                        var newConn = sameEndConnections.Last();
                        var newStartPort = Nodes.SelectMany(n => n.Ports)
                            .FirstOrDefault(p => p.Id == newConn.StartPortId);
                        if (newStartPort != null)
                        {
                            endPort.Value = newStartPort.Value;
                        }
                    }

                    var sameStartConnections = Connections.Where(c => c.StartPortId == endPort.Id).ToList();
                    if (sameStartConnections.Any())
                    {
                        var newConn = sameStartConnections.Last();
                        var newEndPort = Nodes.SelectMany(n => n.Ports)
                            .FirstOrDefault(p => p.Id == newConn.EndPortId);
                        if (newEndPort != null)
                        {
                            endPort.Value = newEndPort.Value;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The handler is attached and the node added on the dispatcher at Background priority. When no
    /// Application exists, the current thread's dispatcher is used. The refresh runs only after
    /// that work completes, so the new node is already in Nodes.
    /// </summary>
    internal async Task AddNodeAsync(NodeViewModel node, bool fullRefresh = false)
    {
        await (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).InvokeAsync(() =>
        {
            node.PropertyChanged += OnNodePositionChanged;
            Nodes.Add(node);
        }, DispatcherPriority.Background);

        RefreshConnectionsVisuals(fullRefresh);
    }

    /// <summary>
    /// An unknown id is ignored. An existing node is deleted through the undo/redo service.
    /// </summary>
    internal void DeleteNode(Guid nodeId)
    {
        var node = Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (node == null)
            return;

        UndoRedo.DeleteNodes([node]);
    }

    /// <summary>
    /// Throws when no dummy media node has this id. The converted node takes the same index, so
    /// node order is kept. The position handler moves from the old object to the new one, so the
    /// discarded node no longer invalidates connections.
    /// </summary>
    internal MediaNodeViewModel ConvertDummyMediaNodeToMediaNode(Guid nodeId)
    {
        var dummyNode = Nodes.OfType<DummyMediaNodeViewModel>().FirstOrDefault(node => node.Id == nodeId)
            ?? throw new InvalidOperationException($"Dummy media node '{nodeId}' was not found.");

        var converted = _nodeTransformationService.ConvertToMediaNode(dummyNode);
        var index = Nodes.IndexOf(dummyNode);

        dummyNode.PropertyChanged -= OnNodePositionChanged;
        converted.PropertyChanged += OnNodePositionChanged;

        Nodes[index] = converted;

        RefreshConnectionsVisuals(fullRefresh: true);

        return converted;
    }

    /// <summary>
    /// Same replacement as the dummy conversion, but imageUrl is passed to the transformation
    /// service. Throws when no bitmap node has this id.
    /// </summary>
    internal MediaNodeViewModel ConvertBitmapNodeToMediaNode(Guid nodeId, string? imageUrl = null)
    {
        var bitmapNode = Nodes.OfType<BitmapNodeViewModel>().FirstOrDefault(node => node.Id == nodeId)
            ?? throw new InvalidOperationException($"Bitmap node '{nodeId}' was not found.");

        var converted = _nodeTransformationService.ConvertToMediaNode(bitmapNode, imageUrl);
        var index = Nodes.IndexOf(bitmapNode);

        bitmapNode.PropertyChanged -= OnNodePositionChanged;
        converted.PropertyChanged += OnNodePositionChanged;

        Nodes[index] = converted;

        RefreshConnectionsVisuals(fullRefresh: true);

        return converted;
    }

    /// <summary>
    /// Deletes only dummy nodes whose IsProcessing equals the argument. For example, false leaves
    /// processing dummies in place.
    /// </summary>
    internal void DeleteDummyMediaNodes(bool isProcessing)
    {
        var dummyNodes = Nodes
            .OfType<DummyMediaNodeViewModel>()
            .Where(n => n.IsProcessing == isProcessing)
            .ToList();

        UndoRedo.DeleteNodes(dummyNodes);
    }

    internal void DeleteAllNodes()
    {
        // A copy of Nodes is passed, so DeleteNodes works on a fixed list while the collection
        // changes.
        UndoRedo.DeleteNodes(Nodes.ToList());
    }

    /// <summary>
    /// Removes trailing/additional ports above a maximum count.
    /// </summary>
    internal int RemoveAdditionalPortsAboveLimit(Guid nodeId, int maxCount)
    {
        if (maxCount < 0)
            throw new ArgumentOutOfRangeException(nameof(maxCount));

        var node = Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (node == null)
            return 0;

        // The first maxCount Additional ports, in port order, are kept. With 5 Additional ports
        // and maxCount 2, the third to fifth are removed; maxCount 0 removes all of them.
        var portsToRemove = node.Ports
            .Where(port => port.Description == Wpf.Enums.PortDescription.Additional)
            .Skip(maxCount)
            .ToList();

        if (portsToRemove.Count == 0)
            return 0;

        foreach (var port in portsToRemove)
        {
            RemoveConnectionsForPort(port.Id);
            node.Ports.Remove(port);
        }

        // RemoveConnection skips ports lacking AllowDisconnection, so IsConnected is recomputed
        // here for every port left on this node.
        foreach (var port in node.Ports)
        {
            port.IsConnected = Connections.Any(connection =>
                connection.StartPortId == port.Id || connection.EndPortId == port.Id);
        }

        RefreshConnectionsVisuals(true);

        return portsToRemove.Count;
    }

    /// <summary>
    /// Automatically creates connections between compatible ports (Output -> Input) that share the same CustomId.
    /// </summary>
    internal int AutoConnectByPortName(bool onePerInput = false)
    {
        // Holds the port pairs already linked, plus the pairs added in this pass, so the same
        // output-to-input pair is not attempted twice.
        var existingPairs = new HashSet<(Guid StartPortId, Guid EndPortId)>(
            Connections.Select(c => (c.StartPortId, c.EndPortId)));

        var outputsById = Nodes
            .SelectMany(n => n.Ports
                .Where(p => p.Type == Wpf.Enums.PortType.Output)
                .Select(p => (Node: n, Port: p)))
            .GroupBy(x => NormalizeId(x.Port.CustomId))
            .ToDictionary(g => g.Key, g => g.ToList());

        var inputs = Nodes
            .SelectMany(n => n.Ports
                .Where(p => p.Type == Wpf.Enums.PortType.Input)
                .Select(p => (Node: n, Port: p)))
            .Where(x => !string.IsNullOrWhiteSpace(x.Port.CustomId))
            .ToList();

        var created = 0;
        foreach (var input in inputs)
        {
            var key = NormalizeId(input.Port.CustomId);
            if (!outputsById.TryGetValue(key, out var outputs) || outputs.Count == 0)
                continue;

            foreach (var output in outputs)
            {
                if (output.Node.Id == input.Node.Id)
                    continue;

                if (existingPairs.Contains((output.Port.Id, input.Port.Id)))
                    continue;

                // Once an input has a link, CanConnect refuses further links to it. This includes
                // inputs that were already linked before this method ran.
                if (!CanConnect(output.Port, input.Port))
                    continue;

                if (!AddConnection(output.Node.Id, output.Port.Id, input.Node.Id, input.Port.Id))
                    continue;

                existingPairs.Add((output.Port.Id, input.Port.Id));
                created++;

                // With onePerInput set, the search stops at the first output that was actually
                // linked to this input.
                if (onePerInput)
                    break;
            }
        }

        return created;
    }

    /// <summary>
    /// Null becomes empty, and surrounding whitespace and case are dropped: " Mask " becomes
    /// "mask".
    /// </summary>
    internal static string NormalizeId(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Asks the scheduler for either a full or a regular connection refresh. Node group colors are
    /// recomputed on every call, whatever the flag.
    /// </summary>
    internal void RefreshConnectionsVisuals(bool fullRefresh = false)
    {
        if (fullRefresh)
        {
            ConnectionsRefreshScheduler.RequestFullRefresh(this);
        }
        else
        {
            ConnectionsRefreshScheduler.RequestRefresh(this);
        }

        // recolor node areas
        _nodeGroupService.RefreshNodeColors(Nodes);
    }

    /// <summary>
    /// The matching connections are copied first, because RemoveConnection removes them from the
    /// collection being searched.
    /// </summary>
    internal void RemoveConnectionsForPort(Guid portId)
    {
        foreach (var conn in Connections
            .Where(c => c.StartPortId == portId || c.EndPortId == portId)
            .ToList())
        {
            RemoveConnection(conn);
        }
    }

    /// <summary>
    /// Every argument left null, or every flag left unset, keeps the current value. Payload is
    /// written only when updatePayload is true, which also allows it to be set to null. Returns
    /// null when no media node has this id.
    /// </summary>
    internal MediaNodeViewModel? UpdateCustomNode(
    Guid nodeId,
    string? name = null,
    string? info = null,
    string? subname = null,
    double? width = null,
    double? height = null,
    string? imageUrl = null,
    Wpf.Enums.NodeIcon? centerIcon = null,
    Wpf.Enums.NodeIcon? topIcon = null,
    bool? isProcessing = null,
    string? innerText = null,
    object? payload = null,
    NodeBorderEffect? borderEffect = null,
    bool updatePayload = false)
    {
        MediaNodeViewModel? updatedNode = null;

        void ExecuteOnUi()
        {
            var node = Nodes.OfType<MediaNodeViewModel>()
                .FirstOrDefault(n => n.Id == nodeId);
            if (node == null) return;

            if (name != null) node.Name = name;
            if (subname != null) node.Subname = subname;
            if (info != null) node.Info = info;
            if (width.HasValue) node.Width = width.Value;
            if (height.HasValue) node.Height = height.Value;
            if (imageUrl != null) node.ImageUrl = imageUrl;
            if (isProcessing.HasValue) node.IsProcessing = isProcessing.Value;
            if (innerText != null) node.InnerText = innerText;
            if (topIcon.HasValue) node.TopIcon = topIcon.Value;
            if (centerIcon.HasValue) node.CenterIcon = centerIcon.Value;
            if (borderEffect.HasValue) node.BorderEffect = borderEffect.Value;
            if (updatePayload) node.Payload = payload;

            // This is read after the synchronous Invoke returns, so the caller gets the node that
            // was updated on the UI thread.
            updatedNode = node;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.Invoke(ExecuteOnUi);
        else
            ExecuteOnUi();

        return updatedNode;
    }
}
