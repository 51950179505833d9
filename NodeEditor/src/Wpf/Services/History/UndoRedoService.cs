/*
 * Keeps an undo/redo history for a node graph whose nodes and connections live in observable
 * collections shared with the owner. Each history entry is a pair of closures, one restoring the
 * earlier state and one reapplying the later one. The public edit methods change the collections
 * first and then call Record, which pushes the entry, clears redo, trims the history to capacity
 * and raises ContentChanged. Undo and Redo pop an entry and run one of its closures inside Apply.
 * Apply sets a flag so that Record calls reached during replay are ignored. Dummy media nodes are
 * kept out of the history entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodeEditor.Models;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;
using System.Collections.ObjectModel;
using System.Windows;

namespace NodeEditor.Wpf.Services.History;

internal sealed class UndoRedoService
{
    /// <summary>
    /// The most recent operation is on top. Undo moves an entry from here to _redoStack, and Redo
    /// moves it back.
    /// </summary>
    private readonly Stack<UndoRedoOperation> _undoStack = new();
    private readonly Stack<UndoRedoOperation> _redoStack = new();
    /// <summary>
    /// These collections are shared with the owner, and the history closures edit them in place
    /// rather than keeping copies.
    /// </summary>
    private readonly ObservableCollection<NodeViewModel> _nodes;
    private readonly ObservableCollection<Connection> _connections;
    private readonly Action<Connection> _removeConnection;
    private readonly Action<NodeViewModel> _attachNode;
    private readonly Action<NodeViewModel> _detachNode;
    /// <summary>
    /// Receives true after restores, moves and graph replacement, and false after removals.
    /// </summary>
    private readonly Action<bool> _refreshConnections;
    /// <summary>
    /// The most undo entries kept. Older entries are dropped by TrimUndoStack.
    /// </summary>
    private readonly int _capacity;
    /// <summary>
    /// True while a history closure runs. While it is set, Undo, Redo, ResetHistory and Record do
    /// nothing.
    /// </summary>
    private bool _isApplyingHistory;

    public UndoRedoService(
        ObservableCollection<NodeViewModel> nodes,
        ObservableCollection<Connection> connections,
        Action<Connection> removeConnection,
        Action<NodeViewModel> attachNode,
        Action<NodeViewModel> detachNode,
        Action<bool> refreshConnections,
        int capacity = 100)
    {
        // A zero or negative capacity is rejected.
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _nodes = nodes;
        _connections = connections;
        _removeConnection = removeConnection;
        _attachNode = attachNode;
        _detachNode = detachNode;
        _refreshConnections = refreshConnections;
        _capacity = capacity;
    }

    public bool CanUndo => _undoStack.Count > 0;

    public bool CanRedo => _redoStack.Count > 0;

    public event Action? ContentChanged;

    public bool Undo()
    {
        // Also returns false when called from inside a closure that is being replayed.
        if (!CanUndo || _isApplyingHistory)
        {
            return false;
        }

        var operation = _undoStack.Pop();
        Apply(operation.Undo);
        _redoStack.Push(operation);
        ContentChanged?.Invoke();
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo || _isApplyingHistory)
        {
            return false;
        }

        var operation = _redoStack.Pop();
        Apply(operation.Redo);
        _undoStack.Push(operation);
        ContentChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Clears both stacks without raising ContentChanged.
    /// </summary>
    public void ResetHistory()
    {
        if (_isApplyingHistory)
        {
            return;
        }

        _undoStack.Clear();
        _redoStack.Clear();
    }

    /// <summary>
    /// Call this after a drag ends. The dictionary values become the Before positions and each
    /// node's current X/Y become the After positions. For example, a node moved from (10,20) to
    /// (40,20) yields that pair, while a node dropped back at its start fails the Before != After
    /// filter. If nothing moved, no entry is recorded.
    /// </summary>
    public void RecordNodeMove(IReadOnlyDictionary<NodeViewModel, Point> initialPositions)
    {
        var positions = initialPositions
            .Where(item => item.Key is not DummyMediaNodeViewModel)
            .Select(item => new NodePositionChange(item.Key, item.Value, new Point(item.Key.X, item.Key.Y)))
            .Where(change => change.Before != change.After)
            .ToList();

        if (positions.Count == 0)
        {
            return;
        }

        Record(
            () => ApplyNodePositions(positions, useBefore: true),
            () => ApplyNodePositions(positions, useBefore: false));
    }

    /// <summary>
    /// Replaces the whole graph with the given lists and records the change. The before snapshot,
    /// including port states, is taken from the current collections before anything is touched.
    /// </summary>
    public void UpdateGraph(
        IReadOnlyList<NodeViewModel> nodes,
        IReadOnlyList<Connection> connections,
        Action? onUndo,
        Action? onRedo)
    {
        var beforeNodes = _nodes.ToArray();
        var beforeConnections = _connections.ToArray();
        var beforePorts = CapturePortStates(beforeNodes);
        var afterNodes = nodes.ToArray();
        var afterConnections = connections.ToArray();

        void RestoreBefore()
        {
            ApplyGraph(beforeNodes, beforeConnections, beforePorts);
            onUndo?.Invoke();
        }

        void ApplyAfter()
        {
            ApplyGraph(afterNodes, afterConnections);
            var connectedPortIds = afterConnections
                .SelectMany(static connection => new[] { connection.StartPortId, connection.EndPortId })
                .ToHashSet();

            // On the first apply, each port's IsConnected is recomputed from the after connections
            // alone. Input ports then copy Value and CustomId from their partners.
            foreach (var port in afterNodes.SelectMany(static node => node.Ports))
            {
                port.IsConnected = connectedPortIds.Contains(port.Id);
            }

            RefreshPortConnectionStates(afterConnections);
            onRedo?.Invoke();
        }

        // If applying fails partway, the before snapshot is restored, the exception is rethrown
        // and nothing is recorded.
        try
        {
            Apply(ApplyAfter);
        }
        catch
        {
            Apply(RestoreBefore);
            throw;
        }

        // Captured after ApplyAfter has run, so Redo writes back the computed port states instead
        // of recomputing them.
        var afterPorts = CapturePortStates(afterNodes);

        Record(
            RestoreBefore,
            () =>
            {
                ApplyGraph(afterNodes, afterConnections, afterPorts);
                onRedo?.Invoke();
            });
    }

    /// <summary>
    /// Holds the port instance together with its values, so a restore writes back into the same
    /// objects.
    /// </summary>
    private static PortState[] CapturePortStates(IEnumerable<NodeViewModel> nodes)
    {
        return nodes
            .SelectMany(node => node.Ports)
            .Select(port => new PortState(port, port.IsConnected, port.Value, port.CustomId))
            .ToArray();
    }

    /// <summary>
    /// Reconciles the collections with the target lists in place, so unchanged items stay and only
    /// differences raise notifications. For example, current [A,B,C] with target [C,A]: B is
    /// removed to give [A,C], then C is found at index 1 and moved to 0, giving [C,A].
    /// </summary>
    private void ApplyGraph(
        IReadOnlyList<NodeViewModel> nodes,
        IReadOnlyList<Connection> connections,
        IReadOnlyList<PortState>? portStates = null)
    {
        var desiredNodes = nodes.ToHashSet();
        foreach (var node in _nodes.Where(node => !desiredNodes.Contains(node)).ToArray())
        {
            _detachNode(node);
            _nodes.Remove(node);
        }

        for (var index = 0; index < nodes.Count; index++)
        {
            var node = nodes[index];
            var currentIndex = _nodes.IndexOf(node);
            if (currentIndex < 0)
            {
                _attachNode(node);
                _nodes.Insert(index, node);
            }
            else if (currentIndex != index)
            {
                _nodes.Move(currentIndex, index);
            }
        }

        var desiredConnections = connections.ToHashSet();
        foreach (var connection in _connections.Where(connection => !desiredConnections.Contains(connection)).ToArray())
        {
            _connections.Remove(connection);
        }

        for (var index = 0; index < connections.Count; index++)
        {
            var connection = connections[index];
            var currentIndex = _connections.IndexOf(connection);
            if (currentIndex < 0)
            {
                _connections.Insert(index, connection);
            }
            else if (currentIndex != index)
            {
                _connections.Move(currentIndex, index);
            }
        }

        // Null on the first apply in UpdateGraph, where port states are computed instead.
        if (portStates is not null)
        {
            foreach (var state in portStates)
            {
                state.Port.IsConnected = state.IsConnected;
                state.Port.Value = state.Value;
                state.Port.CustomId = state.CustomId;
            }
        }

        _refreshConnections(true);
    }

    /// <summary>
    /// Dummy media nodes are removed immediately with no history entry. Only the remaining nodes
    /// become undoable.
    /// </summary>
    public void DeleteNodes(IReadOnlyCollection<NodeViewModel> nodes)
    {
        if (nodes.Count == 0)
        {
            return;
        }

        var dummyNodes = nodes.OfType<DummyMediaNodeViewModel>().ToList();
        RemoveNodesWithoutHistory(dummyNodes);

        var trackedNodes = nodes.Where(node => node is not DummyMediaNodeViewModel).ToList();
        if (trackedNodes.Count == 0)
        {
            return;
        }

        DeleteTrackedNodes(trackedNodes);
    }

    private void DeleteTrackedNodes(IReadOnlyCollection<NodeViewModel> nodes)
    {
        // The node ids select every connection that touches a deleted node at either end.
        var nodeIds = nodes.Select(node => node.Id).ToHashSet();
        // Each node's index is captured before removal so that RestoreNodes can reinsert it in
        // place. Nodes not in the graph are dropped.
        var deletedNodes = nodes
            .Select(node => new IndexedNode(node, _nodes.IndexOf(node)))
            .Where(item => item.Index >= 0)
            .ToList();

        if (deletedNodes.Count == 0)
        {
            return;
        }

        // Collects the ids of dummy nodes from the whole graph, not just from the deleted set.
        var dummyNodeIds = _nodes
            .OfType<DummyMediaNodeViewModel>()
            .Select(node => node.Id)
            .ToHashSet();

        var deletedConnections = _connections
            .Select((connection, index) => new IndexedConnection(connection, index))
            .Where(item => nodeIds.Contains(item.Connection.StartNodeId) || nodeIds.Contains(item.Connection.EndNodeId))
            .ToList();

        // Connections touching a dummy node are removed now but left out of the entry. As a
        // result, Undo does not bring them back and Redo does not remove them.
        var trackedConnections = deletedConnections
            .Where(item => !dummyNodeIds.Contains(item.Connection.StartNodeId)
                && !dummyNodeIds.Contains(item.Connection.EndNodeId))
            .ToList();

        RemoveNodes(deletedNodes, deletedConnections);

        Record(
            () => RestoreNodes(deletedNodes, trackedConnections),
            () => RemoveNodes(deletedNodes, trackedConnections));
    }

    private void RemoveNodesWithoutHistory(IReadOnlyCollection<NodeViewModel> nodes)
    {
        if (nodes.Count == 0)
        {
            return;
        }

        var nodeIds = nodes.Select(node => node.Id).ToHashSet();
        var deletedNodes = nodes
            .Select(node => new IndexedNode(node, _nodes.IndexOf(node)))
            .Where(item => item.Index >= 0)
            .ToList();

        var deletedConnections = _connections
            .Select((connection, index) => new IndexedConnection(connection, index))
            .Where(item => nodeIds.Contains(item.Connection.StartNodeId) || nodeIds.Contains(item.Connection.EndNodeId))
            .ToList();

        RemoveNodes(deletedNodes, deletedConnections);
    }

    /// <summary>
    /// Any new action discards the redo history.
    /// </summary>
    private void Record(Action undo, Action redo)
    {
        if (_isApplyingHistory)
        {
            return;
        }

        _undoStack.Push(new UndoRedoOperation(undo, redo));
        _redoStack.Clear();
        TrimUndoStack();
        ContentChanged?.Invoke();
    }

    /// <summary>
    /// Restores the previous flag value rather than false, so a nested call does not clear the flag
    /// for its caller. The finally block resets the flag even when the action throws.
    /// </summary>
    private void Apply(Action action)
    {
        var wasApplyingHistory = _isApplyingHistory;
        _isApplyingHistory = true;
        try
        {
            action();
        }
        finally
        {
            _isApplyingHistory = wasApplyingHistory;
        }
    }

    /// <summary>
    /// Enumerating a Stack yields the top first, so Take keeps the newest entries. Reverse lets the
    /// pushes rebuild the same order. For example, with capacity 3 and top-to-bottom [E,D,C,B],
    /// Take gives [E,D,C], reversing gives [C,D,E], and after pushing E is back on top with B
    /// dropped.
    /// </summary>
    private void TrimUndoStack()
    {
        if (_undoStack.Count <= _capacity)
        {
            return;
        }

        var operations = _undoStack.Take(_capacity).Reverse().ToArray();
        _undoStack.Clear();
        foreach (var operation in operations)
        {
            _undoStack.Push(operation);
        }
    }

    /// <summary>
    /// Connections are removed before nodes. Both lists are materialised with ToList before the
    /// collections are modified, and items already gone are skipped.
    /// </summary>
    private void RemoveNodes(IEnumerable<IndexedNode> nodes, IEnumerable<IndexedConnection> connections)
    {
        foreach (var connection in connections.Select(static item => item.Connection).Where(_connections.Contains).ToList())
        {
            _removeConnection(connection);
        }

        foreach (var node in nodes.Select(static item => item.Node).Where(_nodes.Contains).ToList())
        {
            _detachNode(node);
            _nodes.Remove(node);
        }

        _refreshConnections(false);
    }

    /// <summary>
    /// Items are inserted in ascending original index order so that earlier slots are filled first.
    /// Math.Min clamps the index when the collection has shrunk. For example, [A,B,X,C,D,Y] with X
    /// and Y removed gives [A,B,C,D]. Inserting X at 2 and then Y at 5 rebuilds the original order.
    /// </summary>
    private void RestoreNodes(IReadOnlyCollection<IndexedNode> nodes, IReadOnlyCollection<IndexedConnection> connections)
    {
        foreach (var item in nodes.OrderBy(static node => node.Index))
        {
            if (!_nodes.Contains(item.Node))
            {
                _attachNode(item.Node);
                _nodes.Insert(Math.Min(item.Index, _nodes.Count), item.Node);
            }
        }

        foreach (var item in connections.OrderBy(static connection => connection.Index))
        {
            if (!_connections.Contains(item.Connection))
            {
                _connections.Insert(Math.Min(item.Index, _connections.Count), item.Connection);
            }
        }

        RefreshPortConnectionStates(connections.Select(static item => item.Connection));
        _refreshConnections(true);
    }

    /// <summary>
    /// Connections whose ports cannot both be found are skipped. For the others, both ports are
    /// marked connected, and any input end copies Value and CustomId from the other end.
    /// </summary>
    private void RefreshPortConnectionStates(IEnumerable<Connection> restoredConnections)
    {
        foreach (var connection in restoredConnections)
        {
            var startPort = FindPort(connection.StartPortId);
            var endPort = FindPort(connection.EndPortId);
            if (startPort is null || endPort is null)
            {
                continue;
            }

            startPort.IsConnected = true;
            endPort.IsConnected = true;

            if (startPort.Type == PortType.Input)
            {
                startPort.Value = endPort.Value;
                startPort.CustomId = endPort.CustomId;
            }

            if (endPort.Type == PortType.Input)
            {
                endPort.Value = startPort.Value;
                endPort.CustomId = startPort.CustomId;
            }
        }
    }

    /// <summary>
    /// Linear search over the ports of every node in the graph. Returns null when the owning node
    /// is not present.
    /// </summary>
    private PortViewModel? FindPort(Guid portId)
    {
        return _nodes.SelectMany(node => node.Ports).FirstOrDefault(port => port.Id == portId);
    }

    /// <summary>
    /// Nodes that are no longer in the graph are skipped.
    /// </summary>
    private void ApplyNodePositions(IEnumerable<NodePositionChange> positions, bool useBefore)
    {
        foreach (var change in positions)
        {
            if (_nodes.Contains(change.Node))
            {
                var position = useBefore ? change.Before : change.After;
                change.Node.X = position.X;
                change.Node.Y = position.Y;
            }
        }

        _refreshConnections(true);
    }

    private sealed record NodePositionChange(NodeViewModel Node, Point Before, Point After);

    private sealed record PortState(PortViewModel Port, bool IsConnected, object? Value, string? CustomId);
    private sealed record UndoRedoOperation(Action Undo, Action Redo);

    /// <summary>
    /// Index is the item's position in its collection at the moment it was deleted.
    /// </summary>
    private sealed record IndexedNode(NodeViewModel Node, int Index);

    private sealed record IndexedConnection(Connection Connection, int Index);
}
