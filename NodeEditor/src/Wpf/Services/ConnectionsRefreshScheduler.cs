namespace NodeEditor.Wpf.Services;

using NodeEditor.Models;
using NodeEditor.ViewModels.Editor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>
/// Coalesces connection refresh requests to prevent redundant updates during rapid changes
/// (e.g., node dragging, canvas panning, window resizing).
/// Uses WPF's CompositionTarget.Rendering to batch refreshes to frame boundaries.
/// </summary>
public static class ConnectionsRefreshScheduler
{
    /// <summary>
    /// Filters connections touching one node and invalidates them on the UI thread. The snapshot
    /// copies node ids so the filtering can run on a pool thread without touching the live
    /// collection.
    /// </summary>
    public static async Task RequestNodeConnectionsRefreshAsync(
        EditorViewModel vm,
        Guid nodeId,
        Dispatcher dispatcher)
    {
        // Snapshot connection list on UI thread (ObservableCollection is not thread-safe)
        ConnectionSnapshotItem[] snapshot = await dispatcher.InvokeAsync(
            () => vm.Connections
                .Select(c => new ConnectionSnapshotItem(c, c.StartNodeId, c.EndNodeId))
                .ToArray(),
            DispatcherPriority.Background);

        // Connections added or removed after the snapshot are not seen by this pass.
        NodeEditor.Models.Connection[] connectionsToRefresh = await Task.Run(() =>
        {
            return snapshot
                .Where(c => c.StartNodeId == nodeId || c.EndNodeId == nodeId)
                .Select(x => x.Connection)
                .ToArray();
        });

        // Run refresh on UI thread (calls property getters backed by VM)
        await dispatcher.InvokeAsync(() =>
        {
            foreach (NodeEditor.Models.Connection connection in connectionsToRefresh)
            {
                connection.InvalidateConnectionPositions();
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// These flags coalesce requests; they are read and written without locks, so every caller must
    /// be on the UI thread.
    /// </summary>
    private static bool _queuedLight;
    private static bool _queuedFull;
    private static readonly HashSet<Guid> _fullAffectedNodeIds = [];
    private static int _fullPassesLeft;
    private static EditorViewModel? _fullVm;

    /// <summary>
    /// Requests a light refresh of connections, coalescing multiple rapid requests.
    /// Uses ApplicationIdle priority.
    /// UI thread only.
    /// </summary>
    public static void RequestRefresh(EditorViewModel? vm)
    {
        if (vm == null)
            return;

        Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        // A light refresh is already pending, so this request is absorbed by it.
        if (_queuedLight)
            return;

        _queuedLight = true;

        dispatcher.BeginInvoke(new Action(() =>
        {
            // Cleared before the loop so a request raised during the refresh queues a new pass
            // instead of being dropped.
            _queuedLight = false;

            foreach (var connection in vm.Connections)
            {
                connection.InvalidateConnectionPositions();
            }
        }), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Requests a resilient full refresh pass until one render frame completes.
    /// If affectedNodeId is specified, only refreshes connections involving that node.
    /// Uses CompositionTarget.Rendering to hook into the render pipeline.
    /// UI thread only.
    /// </summary>
    public static void RequestFullRefresh(EditorViewModel? vm, Guid? affectedNodeId = null)
    {
        if (vm == null)
            return;

        Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        // While a full refresh is pending, later calls only widen the node set; their vm is
        // ignored and the first caller's vm is used.
        if (_queuedFull)
        {
            // A pending full-scope request (empty set) stays full scope; a full-scope request
            // widens a pending targeted one by clearing the set.
            if (affectedNodeId.HasValue && _fullAffectedNodeIds.Count > 0)
                _fullAffectedNodeIds.Add(affectedNodeId.Value);
            else
                _fullAffectedNodeIds.Clear();
            return;
        }

        _queuedFull = true;
        _fullVm = vm;
        // One pass means the handler unhooks itself after the first rendered frame.
        _fullPassesLeft = 1;
        _fullAffectedNodeIds.Clear();

        if (affectedNodeId.HasValue)
            _fullAffectedNodeIds.Add(affectedNodeId.Value);

        dispatcher.BeginInvoke(new Action(() =>
        {
            // Removing first keeps the handler subscribed at most once even if this runs twice.
            CompositionTarget.Rendering -= OnRendering;
            CompositionTarget.Rendering += OnRendering;
        }), DispatcherPriority.Render);
    }

    private static void OnRendering(object? sender, EventArgs e)
    {
        // Defensive exit: with no target vm, unhook and reset so later requests can queue again.
        if (_fullVm == null)
        {
            CompositionTarget.Rendering -= OnRendering;
            _queuedFull = false;
            return;
        }

        // Refresh connections based on scope
        if (_fullAffectedNodeIds.Count > 0)
        {
            // Targeted refresh: only connections involving affected nodes
            foreach (var connection in _fullVm.Connections.Where(c =>
                _fullAffectedNodeIds.Contains(c.StartNodeId) || _fullAffectedNodeIds.Contains(c.EndNodeId)))
            {
                connection.InvalidateConnectionPositions();
            }
        }
        else
        {
            // Full refresh: all connections
            foreach (var connection in _fullVm.Connections)
            {
                connection.InvalidateConnectionPositions();
            }
        }

        // Cleanup happens only once the passes run out; until then state stays so the next frame
        // repeats the same scope.
        _fullPassesLeft--;

        if (_fullPassesLeft > 0)
            return;

        CompositionTarget.Rendering -= OnRendering;
        _queuedFull = false;
        _fullVm = null;
        _fullAffectedNodeIds.Clear();
    }

    /// <summary>
    /// Captures node ids at snapshot time so filtering needs no access to the view model off the UI
    /// thread.
    /// </summary>
    private readonly record struct ConnectionSnapshotItem(Connection Connection, Guid StartNodeId, Guid EndNodeId);
}
