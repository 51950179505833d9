/*
 * Runs a step-by-step presentation over the node editor. On start it snapshots every media node
 * and each connection's hidden flag, hides the whole graph, and then reveals source nodes one at a
 * time, together with the nodes reachable from them. For each reachable node, ShowNext moves
 * through three stages: a dummy node is laid over the hidden target and wired with temporary
 * connections; the dummy is switched into a processing look with a four-second timer; and finally
 * the dummy is removed and the real node is revealed. Editor changes run on the WPF dispatcher.
 * The snapshot dictionaries are the shared state that RestoreNode and Stop use to put nodes and
 * connections back.
 */
using System;
using System.Windows;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NodeEditor.ViewModels;
using NodeEditor.Api;
using NodeEditor.Models;
using NodeEditor.Wpf.Enums;
using NorbeTo.Core.Models;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Domain;
using NorbeTo.Services.Nodes;
using NorbeTo.ViewModels.Renderer;
using NorbeTo.ViewModels.Renderer.Models;

namespace NorbeTo.Services.Presentation;

/// <summary>
/// Holds one presentation session at a time. IsActive gates every public step method, and Stop
/// resets all of the session fields below.
/// </summary>
public sealed class PresentationModeService : IPresentationModeService
{
    private readonly IContentDialogManager _dialogManager;
    private readonly IFileResolver _fileResolver;
    /// <summary>
    /// Captured at Start for each media node and keyed by node id. RestoreNode reads it, so nodes
    /// added afterwards, such as dummies, have no entry and are left untouched by restores.
    /// BlurredImageUrl entries are filled in later by ResolveBlurredImageAsync.
    /// </summary>
    private readonly Dictionary<Guid, NodeSnapshot> _snapshots = new();
    /// <summary>
    /// Holds each connection's IsHidden value at Start. Stop writes these back, and any connection
    /// missing from this map is made visible.
    /// </summary>
    private readonly Dictionary<Guid, bool> _connectionHiddenSnapshots = new();
    /// <summary>
    /// Ids of source nodes in left-to-right order (X, then Y), fixed at Start and cycled by
    /// ShowSource.
    /// </summary>
    private readonly List<Guid> _sourceNodeIds = new();
    /// <summary>
    /// Non-source nodes reachable from the current source, in X then Y order; _currentIndex walks
    /// this list.
    /// </summary>
    private readonly List<Guid> _orderedNodeIds = new();
    /// <summary>
    /// Maps a target node to the dummy node shown in its place, so each target has at most one
    /// dummy.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _dummyNodeIdsByTargetNodeId = new();
    /// <summary>
    /// Ids of the connections added by CreateTemporaryConnectionsForTarget for each target, so they
    /// can be removed without touching any other connection.
    /// </summary>
    private readonly Dictionary<Guid, List<Guid>> _temporaryConnectionIdsByTargetNodeId = new();
    /// <summary>
    /// Concurrent because the timer tasks remove their own entry from a thread-pool thread in their
    /// finally block.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _completionTimers = new();
    private readonly DummyMediaNodeService _dummyMediaNodeService;
    private readonly EnginesViewModel _enginesViewModel;
    private readonly PreviewViewModel _previewViewModel;
    private readonly RendererPromptState _rendererPromptState;
    private readonly IUnwatchedService _unwatchedService;
    /// <summary>
    /// -1 means no source is shown yet. The next ShowNext or ShowSource then starts at the first
    /// source.
    /// </summary>
    private int _currentSourceIndex = -1;
    /// <summary>
    /// -1 means only the source is on screen. A value of n means _orderedNodeIds[n] is the node
    /// currently being presented.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// Bumped by each ShowDummy call so an older call resuming after an await can tell it is stale.
    /// </summary>
    private int _showDummyVersion;

    /// <summary>
    /// Raised only when IsActive actually changes, through SetIsActive.
    /// </summary>
    public event Action<bool>? IsActiveChanged;

    public bool IsActive { get; private set; }

    public PresentationModeService(
        IContentDialogManager dialogManager,
        IFileResolver fileResolver,
        DummyMediaNodeService dummyMediaNodeService,
        EnginesViewModel enginesViewModel,
        PreviewViewModel previewViewModel,
        RendererPromptState rendererPromptState,
        IUnwatchedService unwatchedService)
    {
        _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
        _fileResolver = fileResolver ?? throw new ArgumentNullException(nameof(fileResolver));
        _dummyMediaNodeService = dummyMediaNodeService
            ?? throw new ArgumentNullException(nameof(dummyMediaNodeService));
        _enginesViewModel = enginesViewModel ?? throw new ArgumentNullException(nameof(enginesViewModel));
        _previewViewModel = previewViewModel ?? throw new ArgumentNullException(nameof(previewViewModel));
        _rendererPromptState = rendererPromptState ?? throw new ArgumentNullException(nameof(rendererPromptState));
        _unwatchedService = unwatchedService ?? throw new ArgumentNullException(nameof(unwatchedService));
    }

    /// <summary>
    /// Stops an active session. Otherwise it counts the non-dummy media nodes, shows an info dialog
    /// when there are none, and starts only after the user confirms with the primary button. The
    /// count in the prompt covers all non-dummy media nodes, not only the sources.
    /// </summary>
    public async Task ToggleAsync(CancellationToken cancellationToken = default)
    {
        if (IsActive)
        {
            Stop();
            return;
        }

        var count = EditorApi.Instance.Nodes.OfType<MediaNodeViewModel>()
            .Count(IsPresentableNode);
        if (count == 0)
        {
            await _dialogManager.ShowInfoIconAsync(
                "Presentation mode",
                "There are no nodes to present.",
                (Wpf.Ui.Controls.SymbolRegular)62628,
                false,
                cancellationToken);
            return;
        }

        var result = await _dialogManager.ShowAsync(
            DialogKey.ConfirmationWithIcon,
            new ContentDialogManager.ConfirmationWithIconData(
                "Presentation mode",
                $"Start presentation mode for {count} nodes?",
                (Wpf.Ui.Controls.SymbolRegular)59847,
                "Start",
                "Cancel",
                Wpf.Ui.Controls.ContentDialogButton.Primary),
            cancellationToken);

        // Any other result, such as the cancel button, leaves the editor untouched.
        if (result != Wpf.Ui.Controls.ContentDialogResult.Primary)
        {
            return;
        }

        Start();
    }

    /// <summary>
    /// Advances the presentation by one step. With no source shown it shows the first source.
    /// Otherwise, an idle dummy for the current node is started and a processing dummy is
    /// completed. When the current node has no dummy (already completed, or index -1), the index
    /// moves to the next node and its dummy is shown. Once the last node is completed, further
    /// calls do nothing.
    /// </summary>
    public void ShowNext()
    {
        if (!IsActive)
        {
            return;
        }

        if (_currentSourceIndex < 0)
        {
            ShowSource();
            return;
        }

        if (_orderedNodeIds.Count == 0)
        {
            return;
        }

        // The work is queued on the dispatcher so the editor collections are touched on the UI
        // thread. The returned task is not awaited, so callers return before the step finishes.
        _ = Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            if (_currentIndex >= 0 && _currentIndex < _orderedNodeIds.Count)
            {
                var currentTargetId = _orderedNodeIds[_currentIndex];
                var currentTarget = FindNode(currentTargetId);
                var currentDummy = FindDummyForTarget(currentTargetId);
                if (currentTarget is not null && currentDummy is not null)
                {
                    if (currentDummy.IsProcessing)
                    {
                        CompleteGeneration(currentTarget.Id);
                    }
                    else
                    {
                        StartGenerationOnDummy(currentTarget, currentDummy);
                    }

                    RefreshConnections();
                    return;
                }
            }

            // Example: with 3 ordered nodes and _currentIndex 2, the presentation has reached its
            // end and stays there until another source is shown.
            if (_currentIndex >= _orderedNodeIds.Count - 1)
            {
                return;
            }

            _currentIndex++;
            var nextNode = FindNode(_orderedNodeIds[_currentIndex]);
            if (nextNode == null)
            {
                return;
            }

            // ShowDummy checks _currentIndex after its awaits, so the index must already point at
            // nextNode here.
            await ShowDummy(nextNode);
            RefreshConnections();
        });
    }

    public void ShowSource()
    {
        ShowSource(1);
    }

    public void ShowPreviousSource()
    {
        ShowSource(-1);
    }

    /// <summary>
    /// Clears everything left from the previous source (timers, temporary connections, dummies) and
    /// restores and hides all media nodes. It then moves to the neighbouring source with
    /// wrap-around, reveals it alone, and rebuilds the list of nodes to present for it.
    /// </summary>
    private void ShowSource(int direction)
    {
        if (!IsActive || _sourceNodeIds.Count == 0)
        {
            return;
        }

        _ = Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            foreach (var (_, timerCts) in _completionTimers)
            {
                timerCts.Cancel();
            }
            _completionTimers.Clear();

            DeleteAllTemporaryConnections();
            DeletePresentationDummyMediaNodes();
            foreach (var node in EditorApi.Instance.Nodes.OfType<MediaNodeViewModel>())
            {
                RestoreNode(node);
                node.IsHidden = true;
                node.IsSelected = false;
            }

            if (_currentSourceIndex < 0)
            {
                // The first call picks the first source when going forward or the last one when
                // going backward.
                _currentSourceIndex = direction >= 0 ? 0 : _sourceNodeIds.Count - 1;
            }
            else
            {
                // Adding Count keeps the sum non-negative before the modulo. With 3 sources, index
                // 0 and direction -1 give (0 - 1 + 3) % 3 = 2, and index 2 with direction 1 gives
                // 6 % 3 = 0.
                _currentSourceIndex = (_currentSourceIndex + direction + _sourceNodeIds.Count) % _sourceNodeIds.Count;
            }

            var sourceNode = FindNode(_sourceNodeIds[_currentSourceIndex]);
            // If the source is no longer in the editor, the graph stays fully hidden while the new
            // index is kept.
            if (sourceNode is null)
            {
                return;
            }

            sourceNode.IsHidden = false;
            sourceNode.IsSelected = true;
            RebuildOrderedNodesForSource(sourceNode.Id);
            // Reset to -1 so the next ShowNext presents the first reachable node.
            _currentIndex = -1;
            _unwatchedService.RemoveUnwatched(sourceNode.Id);
            await _previewViewModel.ShowPreviewAsync(sourceNode);
            _rendererPromptState.RefreshCostEstimate?.Invoke(true, false);
            EditorApi.Instance.ZoomToNode(sourceNode.Id, 0.8, 20, 400, false);
            RefreshConnections();
        });
    }

    /// <summary>
    /// Steps backward. With only the source shown it hides the source. Otherwise it removes the
    /// current node's dummy, temporary connections and timer, restores the node from its snapshot
    /// and hides it.
    /// </summary>
    public void HideCurrent()
    {
        if (!IsActive)
        {
            return;
        }

        if (_currentIndex < 0)
        {
            HideCurrentSource();
            return;
        }

        if (_currentIndex >= _orderedNodeIds.Count)
        {
            return;
        }

        var nodeId = _orderedNodeIds[_currentIndex];
        // Decremented here, before the queued work runs, so quick repeated calls each step back
        // one more node.
        _currentIndex--;

        _ = Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var node = FindNode(nodeId);
            if (node is null)
            {
                return;
            }
            CancelCompletionTimer(node.Id);
            DeleteTemporaryConnectionsForTarget(node.Id);
            DeleteDummyForTarget(node.Id);
            RestoreNode(node);
            // Set after RestoreNode because the restore puts back the hidden flag recorded at
            // Start.
            node.IsHidden = true;
            node.IsSelected = false;
            RefreshConnections();
        });
    }

    /// <summary>
    /// Ends the session. Timers are cancelled first, so none can run CompleteGeneration during the
    /// restore. Then dummies and temporary connections are removed, media nodes get their snapshot
    /// visuals and hidden flag back, and connections get their saved hidden flag. Dispatcher.Invoke
    /// runs this synchronously, so the fields below are cleared only after the editor is restored.
    /// </summary>
    public void Stop()
    {
        if (!IsActive)
        {
            return;
        }

        foreach (var (_, timerCts) in _completionTimers)
        {
            timerCts.Cancel();
        }
        _completionTimers.Clear();

        Application.Current.Dispatcher.Invoke(() =>
        {
            var editor = EditorApi.Instance;

            DeleteAllTemporaryConnections();
            DeletePresentationDummyMediaNodes();

            foreach (var node in editor.Nodes.OfType<MediaNodeViewModel>())
            {
                RestoreNode(node);
            }

            foreach (var connection in editor.Connections)
            {
                // Connections absent from the snapshot were added during the session, and they end
                // up visible.
                connection.IsHidden = _connectionHiddenSnapshots.TryGetValue(connection.Id, out var isHidden)
                    ? isHidden
                    : false;
            }
        }, System.Windows.Threading.DispatcherPriority.Send);

        // Cleared after the restore because RestoreNode and the connection loop read these
        // collections.
        _snapshots.Clear();
        _connectionHiddenSnapshots.Clear();
        _dummyNodeIdsByTargetNodeId.Clear();
        _temporaryConnectionIdsByTargetNodeId.Clear();
        _sourceNodeIds.Clear();
        _orderedNodeIds.Clear();
        _currentSourceIndex = -1;
        _currentIndex = -1;
        SetIsActive(false);
    }

    /// <summary>
    /// Calls Stop first, which does nothing when no session is active. Then, on the UI thread, it
    /// records snapshots before changing anything, collects the sources, and hides every node (not
    /// only media nodes) and every connection.
    /// </summary>
    private void Start()
    {
        Stop();

        Application.Current.Dispatcher.Invoke(() =>
        {
            var editor = EditorApi.Instance;

            _snapshots.Clear();
            foreach (var node in editor.Nodes.OfType<MediaNodeViewModel>())
            {
                // Snapshots are taken before any node is hidden, so restores return nodes to how
                // they looked before presentation mode.
                _snapshots[node.Id] = NodeSnapshot.From(node);
            }

            _connectionHiddenSnapshots.Clear();
            foreach (var connection in editor.Connections)
            {
                _connectionHiddenSnapshots[connection.Id] = connection.IsHidden;
            }

            _sourceNodeIds.Clear();
            // Sources are the non-dummy media nodes that IsSourceNode accepts, ordered by X and
            // then Y.
            _sourceNodeIds.AddRange(
                editor.Nodes
                    .OfType<MediaNodeViewModel>()
                    .Where(IsPresentableNode)
                    .Where(IsSourceNode)
                    .OrderBy(n => n.X)
                    .ThenBy(n => n.Y)
                    .Select(n => n.Id));

            _orderedNodeIds.Clear();
            foreach (var node in editor.Nodes)
            {
                node.IsHidden = true;
                node.IsSelected = false;
            }

            foreach (var connection in editor.Connections)
            {
                connection.IsHidden = true;
            }

            _currentSourceIndex = -1;
            _currentIndex = -1;
            // IsActive becomes true only after the graph is hidden, and IsActiveChanged fires
            // inside this dispatcher call.
            SetIsActive(true);
            RefreshConnections();
        }, System.Windows.Threading.DispatcherPriority.Send);
    }

    private void SetIsActive(bool value)
    {
        if (IsActive == value)
        {
            return;
        }

        IsActive = value;
        IsActiveChanged?.Invoke(value);
    }

    /// <summary>
    /// Shows the dummy for a newly reached node. It clears any earlier dummy, connections and timer
    /// for the node and hides the real node. It then selects the engine and prompt from the node's
    /// payload and reveals the node's inputs. Finally it gets a dummy from DummyMediaNodeService,
    /// lays it over the target and wires it in the idle style. If the payload names no known
    /// engine, the node simply stays hidden.
    /// </summary>
    private async Task ShowDummy(MediaNodeViewModel node)
    {
        // Captured before the first await and compared by IsDummyRequestCurrent after each await.
        var version = ++_showDummyVersion;
        CancelCompletionTimer(node.Id);
        DeleteTemporaryConnectionsForTarget(node.Id);
        DeleteDummyForTarget(node.Id);
        RestoreNode(node);
        node.IsHidden = true;
        node.IsSelected = false;

        var engine = SelectEngineAndPromptFor(node);
        if (engine is null)
        {
            return;
        }

        var inputNodes = FindInputNodesFor(node);
        // Prefers a visible input, then any input, then the incoming-connection fallback.
        // sourceNode can still be null, which UpdateSourceNodeSidePanels handles by only
        // deselecting.
        var sourceNode = inputNodes.FirstOrDefault(n => !n.IsHidden)
            ?? inputNodes.FirstOrDefault()
            ?? FindSourceNodeFor(node);
        await UpdateSourceNodeSidePanels(sourceNode);
        // A newer ShowDummy call, a source change, HideCurrent or Stop may have happened during
        // the await. In that case nothing else is revealed.
        if (!IsDummyRequestCurrent(node.Id, version))
        {
            return;
        }
        RevealInputNodes(inputNodes);

        var dummyNode = await _dummyMediaNodeService.AddOrUpdate(
            sourceNode,
            engine.Role,
            engine.InputMediaKind);
        if (dummyNode is null)
        {
            return;
        }

        // A stale result deletes the dummy it got back, unless that same dummy is registered for
        // some target, so a dummy still in use is not removed.
        if (!IsDummyRequestCurrent(node.Id, version))
        {
            if (!_dummyNodeIdsByTargetNodeId.ContainsValue(dummyNode.Id) && FindNode(dummyNode.Id) is not null)
            {
                EditorApi.Instance.DeleteNode(dummyNode.Id);
            }
            return;
        }

        // Registered before the remaining setup so FindDummyForTarget and DeleteDummyForTarget can
        // reach it.
        _dummyNodeIdsByTargetNodeId[node.Id] = dummyNode.Id;
        PlaceDummyAtTargetNode(dummyNode, node);
        dummyNode.IsHidden = false;
        dummyNode.IsSelected = false;
        // Starts the dummy in the idle stage: not processing, no border effect and no image.
        // StartGenerationOnDummy later sets all three.
        dummyNode.IsProcessing = false;
        dummyNode.BorderEffect = NodeEditor.Enums.NodeBorderEffect.None;
        dummyNode.ImageUrl = null;
        EnsureDummyInputPortsForTarget(dummyNode, node);
        // Drops every connection touching the dummy before the temporary ones are added, so only
        // tracked temporary connections remain on it.
        DeleteConnectionsForNode(dummyNode.Id);
        CreateTemporaryConnectionsForTarget(node, dummyNode, isProcessing: false);
        _dummyMediaNodeService.RequestDummyMediaNodeSync(BuildDummyState(engine), dummyNode);
        EditorApi.Instance.ZoomToNode(dummyNode.Id, 0.8, 20, 400, false);
    }

    /// <summary>
    /// True only while the session is active, no newer ShowDummy has started, and _currentIndex
    /// still points at nodeId. Example: a call for node A awaits, and the user presses ShowNext
    /// again, which advances to B and bumps the version. A's continuation then sees the mismatch
    /// and stops.
    /// </summary>
    private bool IsDummyRequestCurrent(Guid nodeId, int version)
    {
        return IsActive
            && version == _showDummyVersion
            && _currentIndex >= 0
            && _currentIndex < _orderedNodeIds.Count
            && _orderedNodeIds[_currentIndex] == nodeId;
    }

    /// <summary>
    /// Copies position, size and size limits so the dummy occupies exactly the hidden target's
    /// place.
    /// </summary>
    private static void PlaceDummyAtTargetNode(DummyMediaNodeViewModel dummyNode, MediaNodeViewModel targetNode)
    {
        dummyNode.X = targetNode.X;
        dummyNode.Y = targetNode.Y;
        dummyNode.Width = targetNode.Width;
        dummyNode.Height = targetNode.Height;
        dummyNode.MinWidth = targetNode.MinWidth;
        dummyNode.MinHeight = targetNode.MinHeight;
        dummyNode.MaxWidth = targetNode.MaxWidth;
        dummyNode.MaxHeight = targetNode.MaxHeight;
    }

    /// <summary>
    /// Switches an idle dummy into the processing stage: selected, processing, rainbow border, and
    /// the blurred image if one is already known. The temporary connections are recreated in the
    /// processing style. It then starts the four-second auto-completion timer and, without
    /// awaiting, tries to resolve the blurred image for display.
    /// </summary>
    private void StartGenerationOnDummy(MediaNodeViewModel targetNode, DummyMediaNodeViewModel dummyNode)
    {
        CancelCompletionTimer(targetNode.Id);
        dummyNode.IsHidden = false;
        dummyNode.IsSelected = true;
        dummyNode.IsProcessing = true;
        dummyNode.BorderEffect = NodeEditor.Enums.NodeBorderEffect.Rainbow;
        dummyNode.ImageUrl = ResolveProcessingImage(targetNode);
        CreateTemporaryConnectionsForTarget(targetNode, dummyNode, isProcessing: true);
        // State sync is skipped when no engine is selected.
        if (_enginesViewModel.SelectedEngine != null)
        {
            _dummyMediaNodeService.RequestDummyMediaNodeSync(
                BuildDummyState(_enginesViewModel.SelectedEngine),
                dummyNode);
        }
        StartCompletionTimer(targetNode.Id);
        _ = ResolveBlurredImageAsync(targetNode.Id);
    }

    /// <summary>
    /// Final stage: stops the timer, removes the dummy and its temporary connections, and shows the
    /// real node with its snapshot visuals, visible and selected. It is called from ShowNext and
    /// from the timer. If the target node is gone, it returns after cancelling the timer and leaves
    /// the dummy as it is.
    /// </summary>
    private void CompleteGeneration(Guid nodeId)
    {
        CancelCompletionTimer(nodeId);

        var node = FindNode(nodeId);
        if (node is null)
        {
            return;
        }

        DeleteTemporaryConnectionsForTarget(nodeId);
        DeleteDummyForTarget(nodeId);

        // restoreHidden is false so the snapshot's hidden flag plays no part; the node is made
        // visible next.
        RestoreNode(node, restoreHidden: false);
        node.IsHidden = false;
        node.IsSelected = true;
        EditorApi.Instance.ZoomToNode(node.Id, 0.8, 20, 400, false);
        RefreshConnections();
    }

    /// <summary>
    /// Requires an InferenceWorkflowItem payload with an EngineId that matches a loaded engine;
    /// otherwise it returns null and changes nothing. On a match it selects the engine's role, then
    /// the engine. It pushes the item's prompt (empty when null) through both the SetPrompt
    /// callback and the Prompt property.
    /// </summary>
    private NorbeTo.Core.ClientConfiguration.ClientInferenceEngineResponse? SelectEngineAndPromptFor(
        MediaNodeViewModel node)
    {
        if (node.Payload is not NorbeTo.Core.ImageGeneration.Dto.InferenceWorkflowItem workflowItem
            || workflowItem.EngineId is not { } engineId)
        {
            return null;
        }

        var engine = _enginesViewModel.Engines.FirstOrDefault(e => e.Id == engineId);
        if (engine is null)
        {
            return null;
        }

        _enginesViewModel.SelectedRole = engine.Role;
        _enginesViewModel.SelectedEngine = engine;

        var prompt = workflowItem.Prompt ?? string.Empty;
        _rendererPromptState.SetPrompt?.Invoke(prompt);
        _rendererPromptState.Prompt = prompt;
        _rendererPromptState.RefreshCostEstimate?.Invoke(true, false);
        return engine;
    }

    /// <summary>
    /// Captures the renderer settings for the dummy. The prompt is included only while the prompt
    /// is visible, and missing values become empty strings.
    /// </summary>
    private DummyMediaNodeState BuildDummyState(NorbeTo.Core.ClientConfiguration.ClientInferenceEngineResponse engine)
        => new()
        {
            Prompt = _rendererPromptState.IsPromptVisible ? _rendererPromptState.Prompt ?? string.Empty : string.Empty,
            SelectedEngineName = engine.Name,
            AdditionalImagesMaxFiles = _enginesViewModel.AdditionalImagesMaxFiles,
            AdditionalMediaKind = _enginesViewModel.AdditionalMediaKind,
            RenderOptionsInfo = _enginesViewModel.OptionsViewModel?.BuildInfoString(10) ?? string.Empty,
            OutputMediaKind = engine.OutputMediaKind,
            InputMediaKind = engine.InputMediaKind
        };

    /// <summary>
    /// Fallback source lookup: the start node of an incoming connection whose start isn't a dummy,
    /// preferring visible nodes. Returns null when there is none or the node isn't a media node.
    /// </summary>
    private static MediaNodeViewModel? FindSourceNodeFor(MediaNodeViewModel node)
    {
        var vm = EditorApi.Instance;
        var incomingConnection = vm.Connections
            .Where(c => c.EndNodeId == node.Id)
            .Select(c => new { Connection = c, Node = vm.Nodes.FirstOrDefault(n => n.Id == c.StartNodeId) })
            .Where(x => x.Node is not DummyMediaNodeViewModel)
            .OrderByDescending(x => !x.Node!.IsHidden)
            .FirstOrDefault();

        return incomingConnection?.Node as MediaNodeViewModel;
    }

    /// <summary>
    /// Returns the distinct non-dummy start nodes of connections ending at the node, visible ones
    /// first, then by X and Y. A node feeding two of its ports appears once.
    /// </summary>
    private static IReadOnlyList<MediaNodeViewModel> FindInputNodesFor(MediaNodeViewModel node)
    {
        var vm = EditorApi.Instance;
        return vm.Connections
            .Where(c => c.EndNodeId == node.Id)
            .Select(c => vm.Nodes.FirstOrDefault(n => n.Id == c.StartNodeId))
            .Where(n => n is not DummyMediaNodeViewModel)
            .DistinctBy(n => n!.Id)
            .Cast<MediaNodeViewModel>()
            .OrderByDescending(n => !n.IsHidden)
            .ThenBy(n => n!.X)
            .ThenBy(n => n!.Y)
            .ToList();
    }

    /// <summary>
    /// Restores each input's snapshot visuals and then makes it visible, whatever its saved hidden
    /// flag.
    /// </summary>
    private void RevealInputNodes(IEnumerable<MediaNodeViewModel> inputNodes)
    {
        foreach (var inputNode in inputNodes)
        {
            RestoreNode(inputNode, restoreHidden: false);
            inputNode.IsHidden = false;
        }
    }

    /// <summary>
    /// Deselects every node. When a source is given, it then shows and selects it, clears its
    /// unwatched mark and loads its preview; with a null source it only deselects.
    /// </summary>
    private async Task UpdateSourceNodeSidePanels(MediaNodeViewModel? sourceNode)
    {
        foreach (var node in EditorApi.Instance.Nodes)
        {
            node.IsSelected = false;
        }

        if (sourceNode is null)
        {
            return;
        }

        sourceNode.IsHidden = false;
        sourceNode.IsSelected = true;
        _unwatchedService.RemoveUnwatched(sourceNode.Id);
        await _previewViewModel.ShowPreviewAsync(sourceNode);
        _rendererPromptState.RefreshCostEstimate?.Invoke(true, false);
    }

    /// <summary>
    /// Applies one visual style to every connection that starts or ends at the dummy, makes them
    /// visible, and refreshes the connection visuals.
    /// </summary>
    private static void SetDummyConnectionStyle(Guid dummyNodeId, ConnectionVisualStyle visualStyle)
    {
        foreach (var conn in EditorApi.Instance.Connections)
        {
            if (conn.StartNodeId == dummyNodeId || conn.EndNodeId == dummyNodeId)
            {
                conn.VisualStyle = visualStyle;
                conn.IsHidden = false;
            }
        }

        EditorApi.Instance.RefreshConnectionsVisuals(false);
    }

    /// <summary>
    /// Adds input ports to the dummy until it has as many as the target, copying each missing
    /// port's look by position. Existing dummy ports are kept, and extra ones are never removed.
    /// Example: a target with 3 inputs and a dummy with 1 gives the dummy two new ports copied from
    /// target inputs 1 and 2.
    /// </summary>
    private static void EnsureDummyInputPortsForTarget(
        MediaNodeViewModel dummyNode,
        MediaNodeViewModel targetNode)
    {
        var targetInputs = targetNode.Ports
            .Where(p => p.Type == PortType.Input)
            .ToList();
        var dummyInputs = dummyNode.Ports
            .Where(p => p.Type == PortType.Input)
            .ToList();

        for (var i = dummyInputs.Count; i < targetInputs.Count; i++)
        {
            var targetInput = targetInputs[i];
            // New ports refuse connection changes and start with a null CustomId.
            // CreateTemporaryConnectionsForTarget later copies the source port's CustomId onto
            // connected dummy inputs.
            dummyNode.AddPortAndRefresh(new PortViewModel
            {
                Type = PortType.Input,
                Category = targetInput.Category,
                CustomId = null,
                Description = targetInput.Description,
                Icon = targetInput.Icon,
                IsHidden = targetInput.IsHidden,
                AllowConnection = false,
                AllowDisconnection = false
            });
        }
    }

    /// <summary>
    /// Builds a dummy from the target's snapshot texts and icons, sized and positioned like the
    /// target. It gets copies of all the target's ports, ordered by port type, that refuse
    /// connection changes. The dummy is then added to the editor and registered for the target.
    /// Throws if the target has no snapshot, since the lookup uses the dictionary indexer.
    /// </summary>
    private async Task<DummyMediaNodeViewModel?> CreateDummyMediaNodeFor(MediaNodeViewModel targetNode)
    {
        var snapshot = _snapshots[targetNode.Id];
        // The blurred image is preferred over the original one for the dummy's image.
        var dummyNode = await EditorApi.Instance.CreateDummyMediaNodeAsync(
            snapshot.Name ?? string.Empty,
            snapshot.Info ?? string.Empty,
            snapshot.Subname ?? string.Empty,
            snapshot.InnerText,
            (int)Math.Round(targetNode.Width),
            (int)Math.Round(targetNode.Height),
            snapshot.BlurredImageUrl ?? snapshot.ImageUrl,
            null,
            null,
            null,
            null,
            NodePosition.Disabled,
            snapshot.TopIcon,
            snapshot.CenterIcon,
            NodeEditor.Wpf.Enums.NodeIcon.None,
            NodeEditor.Wpf.Enums.NodeIcon.None,
            null,
            "#252525",
            targetNode.Payload);

        dummyNode.X = targetNode.X;
        dummyNode.Y = targetNode.Y;
        dummyNode.MinWidth = targetNode.MinWidth;
        dummyNode.MinHeight = targetNode.MinHeight;
        dummyNode.MaxWidth = targetNode.MaxWidth;
        dummyNode.MaxHeight = targetNode.MaxHeight;

        foreach (var port in targetNode.Ports.OrderBy(p => p.Type))
        {
            dummyNode.Ports.Add(new PortViewModel
            {
                Type = port.Type,
                Category = port.Category,
                CustomId = port.CustomId,
                Description = port.Description,
                Icon = port.Icon,
                IsHidden = port.IsHidden,
                AllowConnection = false,
                AllowDisconnection = false
            });
        }

        await EditorApi.Instance.AddNodeAsync(dummyNode, fullRefresh: false);
        _dummyNodeIdsByTargetNodeId[targetNode.Id] = dummyNode.Id;
        return dummyNode;
    }

    /// <summary>
    /// Returns the blurred image only once ResolveBlurredImageAsync has stored it in the snapshot;
    /// until then the processing dummy shows no image.
    /// </summary>
    private string? ResolveProcessingImage(MediaNodeViewModel node)
    {
        if (_snapshots.TryGetValue(node.Id, out var snapshot))
        {
            var blurred = snapshot.BlurredImageUrl;
            return string.IsNullOrWhiteSpace(blurred) ? null : blurred;
        }
        return null;
    }

    /// <summary>
    /// Runs only for image nodes with a source URL. It resolves a blurred thumbnail and stores it
    /// in the snapshot, so later processing stages use it at once. It also pushes the thumbnail to
    /// the dummy if that dummy is still visible and processing. Any exception is swallowed, so a
    /// failed resolve just leaves the image empty.
    /// </summary>
    private async Task ResolveBlurredImageAsync(Guid nodeId)
    {
        if (!_snapshots.TryGetValue(nodeId, out var snapshot)
            || string.IsNullOrWhiteSpace(snapshot.ProcessingSourceUrl)
            || snapshot.ProcessingMediaKind != MediaKind.Image)
        {
            return;
        }

        try
        {
            var resolved = await _fileResolver.ResolveAsync(
                snapshot.ProcessingSourceUrl,
                snapshot.ProcessingMediaKind,
                tryCreateBlurredThumbnail: true);

            var blurredPath = resolved?.BlurredThumbnailPath;
            if (string.IsNullOrWhiteSpace(blurredPath))
            {
                return;
            }

            // Records are immutable, so the snapshot is replaced with a copy carrying the new URL.
            _snapshots[nodeId] = snapshot with { BlurredImageUrl = blurredPath };

            // Push the blurred image to the node only if it is currently processing (visible).
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The session may have stopped while the file was being resolved.
                if (!IsActive)
                {
                    return;
                }
                var dummy = FindDummyForTarget(nodeId);
                if (dummy is not null
                    && !dummy.IsHidden
                    && dummy.IsProcessing)
                {
                    dummy.ImageUrl = blurredPath;
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts the auto-completion. After four seconds, CompleteGeneration runs on the dispatcher
    /// unless the session ended or the timer was cancelled. The token is checked again on the
    /// dispatcher because cancellation can arrive after the delay has finished but before the
    /// queued callback runs.
    /// </summary>
    private void StartCompletionTimer(Guid nodeId)
    {
        var cts = new CancellationTokenSource();
        // Overwrites any entry for the node. StartGenerationOnDummy cancels the previous timer
        // first through CancelCompletionTimer.
        _completionTimers[nodeId] = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(4), cts.Token);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!IsActive || cts.IsCancellationRequested)
                    {
                        return;
                    }
                    CompleteGeneration(nodeId);
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The entry is removed and the source disposed on completion, cancellation or
                // error alike.
                _completionTimers.TryRemove(nodeId, out _);
                cts.Dispose();
            }
        });
    }

    /// <summary>
    /// Temporary connections are always shown. Every other connection is shown only when both its
    /// ends are visible nodes, so this runs after changes to node visibility.
    /// </summary>
    private void RefreshConnections()
    {
        var editor = EditorApi.Instance;
        var visibleNodeIds = editor.Nodes
            .Where(n => !n.IsHidden)
            .Select(n => n.Id)
            .ToHashSet();
        var temporaryConnectionIds = _temporaryConnectionIdsByTargetNodeId
            .SelectMany(x => x.Value)
            .ToHashSet();

        foreach (var conn in editor.Connections)
        {
            if (temporaryConnectionIds.Contains(conn.Id))
            {
                conn.IsHidden = false;
                continue;
            }

            conn.IsHidden = !visibleNodeIds.Contains(conn.StartNodeId)
                || !visibleNodeIds.Contains(conn.EndNodeId);
        }

        editor.RefreshConnectionsVisuals(false);
    }

    /// <summary>
    /// Puts back image, processing flag, border and icons from the Start snapshot, plus the hidden
    /// flag unless restoreHidden is false. Nodes without a snapshot are left as they are.
    /// </summary>
    private void RestoreNode(MediaNodeViewModel node, bool restoreHidden = true)
    {
        if (!_snapshots.TryGetValue(node.Id, out var snapshot))
        {
            return;
        }

        node.ImageUrl = snapshot.ImageUrl;
        node.IsProcessing = snapshot.IsProcessing;
        node.BorderEffect = snapshot.BorderEffect;
        node.CenterIcon = snapshot.CenterIcon;
        node.TopIcon = snapshot.TopIcon;
        if (restoreHidden)
        {
            node.IsHidden = snapshot.IsHidden;
        }
    }

    /// <summary>
    /// Returns null both for unknown ids and for ids of nodes that aren't media nodes.
    /// </summary>
    private static MediaNodeViewModel? FindNode(Guid nodeId)
    {
        return EditorApi.Instance.Nodes.OfType<MediaNodeViewModel>().FirstOrDefault(n => n.Id == nodeId);
    }

    /// <summary>
    /// Only dummy nodes are excluded.
    /// </summary>
    private static bool IsPresentableNode(MediaNodeViewModel node)
    {
        return node is not DummyMediaNodeViewModel;
    }

    /// <summary>
    /// Hides the current source and resets _currentSourceIndex to -1. The next ShowNext or
    /// ShowSource then starts again from the first source rather than the following one, and
    /// ShowPreviousSource starts from the last.
    /// </summary>
    private void HideCurrentSource()
    {
        if (_currentSourceIndex < 0 || _currentSourceIndex >= _sourceNodeIds.Count)
        {
            return;
        }

        var sourceNode = FindNode(_sourceNodeIds[_currentSourceIndex]);
        if (sourceNode is null)
        {
            return;
        }

        RestoreNode(sourceNode);
        sourceNode.IsHidden = true;
        sourceNode.IsSelected = false;
        _orderedNodeIds.Clear();
        _currentSourceIndex = -1;
        RefreshConnections();
    }

    /// <summary>
    /// Collects the nodes to present for a source: the non-dummy, non-source media nodes reachable
    /// from it, ordered by X then Y.
    /// </summary>
    private void RebuildOrderedNodesForSource(Guid sourceNodeId)
    {
        var editor = EditorApi.Instance;
        var reachableNodeIds = CollectReachableNodeIds(sourceNodeId);

        _orderedNodeIds.Clear();
        _orderedNodeIds.AddRange(
            editor.Nodes
                .OfType<MediaNodeViewModel>()
                .Where(IsPresentableNode)
                .Where(n => n.Id != sourceNodeId)
                .Where(n => !IsSourceNode(n))
                .Where(n => reachableNodeIds.Contains(n.Id))
                .OrderBy(n => n.X)
                .ThenBy(n => n.Y)
                .Select(n => n.Id));
    }

    /// <summary>
    /// Breadth-first walk along outgoing connections. The visited set keeps cycles from looping
    /// forever, and the start node appears in the result only if a cycle leads back to it. Source
    /// nodes are walked through, so nodes behind another source are still reachable.
    /// </summary>
    private static HashSet<Guid> CollectReachableNodeIds(Guid sourceNodeId)
    {
        var editor = EditorApi.Instance;
        var reachableNodeIds = new HashSet<Guid>();
        var queue = new Queue<Guid>();
        queue.Enqueue(sourceNodeId);

        while (queue.Count > 0)
        {
            var currentNodeId = queue.Dequeue();
            foreach (var connection in editor.Connections.Where(c => c.StartNodeId == currentNodeId))
            {
                if (!reachableNodeIds.Add(connection.EndNodeId))
                {
                    continue;
                }

                queue.Enqueue(connection.EndNodeId);
            }
        }

        return reachableNodeIds;
    }

    /// <summary>
    /// A node counts as a source when its payload isn't an InferenceWorkflowItem or its
    /// InferenceAttemptId is empty.
    /// </summary>
    private static bool IsSourceNode(MediaNodeViewModel node)
    {
        return node.Payload is not NorbeTo.Core.ImageGeneration.Dto.InferenceWorkflowItem workflowItem
            || workflowItem.InferenceAttemptId == Guid.Empty;
    }

    /// <summary>
    /// Mirrors the target's connections onto the dummy. Each connection from a visible node into
    /// the target gets a copy ending at the dummy input at the same position. Each connection from
    /// the target to a visible node gets a copy starting at the matching dummy output. Ports are
    /// paired by order, so ports beyond the shorter list get no copy. Earlier temporary connections
    /// for the target are deleted first, and the new ids replace them in the map.
    /// </summary>
    private void CreateTemporaryConnectionsForTarget(
        MediaNodeViewModel targetNode,
        MediaNodeViewModel dummyNode,
        bool isProcessing)
    {
        DeleteTemporaryConnectionsForTarget(targetNode.Id);

        var editor = EditorApi.Instance;
        var visibleNodeIds = editor.Nodes.Where(n => !n.IsHidden).Select(n => n.Id).ToHashSet();
        visibleNodeIds.Add(dummyNode.Id);

        var targetInputs = targetNode.Ports.Where(p => p.Type == NodeEditor.Wpf.Enums.PortType.Input).ToList();
        var dummyInputs = dummyNode.Ports.Where(p => p.Type == NodeEditor.Wpf.Enums.PortType.Input).ToList();
        var targetOutputs = targetNode.Ports.Where(p => p.Type == NodeEditor.Wpf.Enums.PortType.Output).ToList();
        var dummyOutputs = dummyNode.Ports.Where(p => p.Type == NodeEditor.Wpf.Enums.PortType.Output).ToList();

        var targetInputToDummyInput = new Dictionary<Guid, PortViewModel>();
        var targetOutputToDummyOutput = new Dictionary<Guid, PortViewModel>();
        for (var i = 0; i < Math.Min(targetInputs.Count, dummyInputs.Count); i++)
        {
            targetInputToDummyInput[targetInputs[i].Id] = dummyInputs[i];
        }
        for (var i = 0; i < Math.Min(targetOutputs.Count, dummyOutputs.Count); i++)
        {
            targetOutputToDummyOutput[targetOutputs[i].Id] = dummyOutputs[i];
        }

        var createdConnectionIds = new List<Guid>();
        var visualStyle = isProcessing
            ? ConnectionVisualStyle.Dotten3
            : ConnectionVisualStyle.Dotten2;

        // Iterates a copy because new connections are added to the same collection inside the
        // loop.
        foreach (var connection in editor.Connections.ToList())
        {
            Connection? temporaryConnection = null;

            if (connection.EndNodeId == targetNode.Id
                && visibleNodeIds.Contains(connection.StartNodeId)
                && targetInputToDummyInput.TryGetValue(connection.EndPortId, out var dummyInput))
            {
                var sourcePort = editor.Nodes
                    .SelectMany(n => n.Ports)
                    .FirstOrDefault(p => p.Id == connection.StartPortId);
                if (sourcePort is not null)
                {
                    // The source port's value and CustomId are copied to the dummy input, and both
                    // ports are marked connected.
                    dummyInput.Value = sourcePort.Value;
                    dummyInput.CustomId = sourcePort.CustomId;
                    dummyInput.IsConnected = true;
                    sourcePort.IsConnected = true;
                }
                temporaryConnection =
                    new Connection
                    {
                        StartNodeId = connection.StartNodeId,
                        StartPortId = connection.StartPortId,
                        EndNodeId = dummyNode.Id,
                        EndPortId = dummyInput.Id,
                        VisualStyle = visualStyle,
                        IsHidden = false
                    };
            }
            else if (connection.StartNodeId == targetNode.Id
                     && visibleNodeIds.Contains(connection.EndNodeId)
                     && targetOutputToDummyOutput.TryGetValue(connection.StartPortId, out var dummyOutput))
            {
                temporaryConnection =
                    new Connection
                    {
                        StartNodeId = dummyNode.Id,
                        StartPortId = dummyOutput.Id,
                        EndNodeId = connection.EndNodeId,
                        EndPortId = connection.EndPortId,
                        VisualStyle = visualStyle,
                        IsHidden = false
                    };
            }

            if (temporaryConnection is null)
            {
                continue;
            }

            editor.Connections.Add(temporaryConnection);
            createdConnectionIds.Add(temporaryConnection.Id);
        }

        _temporaryConnectionIdsByTargetNodeId[targetNode.Id] = createdConnectionIds;
        editor.RefreshConnectionsVisuals(false);
    }

    /// <summary>
    /// Cancels and disposes the node's timer if one is registered; otherwise does nothing.
    /// </summary>
    private void CancelCompletionTimer(Guid nodeId)
    {
        if (_completionTimers.TryRemove(nodeId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    /// <summary>
    /// Returns null when no dummy is registered or the registered dummy is no longer in the editor.
    /// </summary>
    private DummyMediaNodeViewModel? FindDummyForTarget(Guid targetNodeId)
    {
        if (!_dummyNodeIdsByTargetNodeId.TryGetValue(targetNodeId, out var dummyNodeId))
        {
            return null;
        }

        return FindNode(dummyNodeId) as DummyMediaNodeViewModel;
    }

    /// <summary>
    /// Unregisters first, then deletes the dummy from the editor if it still exists.
    /// </summary>
    private void DeleteDummyForTarget(Guid targetNodeId)
    {
        if (!_dummyNodeIdsByTargetNodeId.Remove(targetNodeId, out var dummyNodeId))
        {
            return;
        }

        if (FindNode(dummyNodeId) is not null)
        {
            EditorApi.Instance.DeleteNode(dummyNodeId);
        }
    }

    /// <summary>
    /// Removes the map entry, then deletes those of its connections still present in the editor.
    /// </summary>
    private void DeleteTemporaryConnectionsForTarget(Guid targetNodeId)
    {
        if (!_temporaryConnectionIdsByTargetNodeId.Remove(targetNodeId, out var connectionIds))
        {
            return;
        }

        var editor = EditorApi.Instance;
        foreach (var connectionId in connectionIds)
        {
            var connection = editor.Connections.FirstOrDefault(c => c.Id == connectionId);
            if (connection is not null)
            {
                editor.Connections.Remove(connection);
            }
        }
    }

    /// <summary>
    /// Keys are copied because DeleteTemporaryConnectionsForTarget removes entries while the loop
    /// runs.
    /// </summary>
    private void DeleteAllTemporaryConnections()
    {
        foreach (var targetNodeId in _temporaryConnectionIdsByTargetNodeId.Keys.ToList())
        {
            DeleteTemporaryConnectionsForTarget(targetNodeId);
        }
    }

    /// <summary>
    /// Matches are copied before removal since the collection changes inside the loop.
    /// </summary>
    private static void DeleteConnectionsForNode(Guid nodeId)
    {
        var editor = EditorApi.Instance;
        foreach (var connection in editor.Connections
                     .Where(c => c.StartNodeId == nodeId || c.EndNodeId == nodeId)
                     .ToList())
        {
            editor.Connections.Remove(connection);
        }
    }

    /// <summary>
    /// Deletes every registered dummy still in the editor and clears the map. Temporary connection
    /// ids are not touched, so callers remove those first.
    /// </summary>
    private void DeletePresentationDummyMediaNodes()
    {
        foreach (var dummyNodeId in _dummyNodeIdsByTargetNodeId.Values.ToList())
        {
            if (FindNode(dummyNodeId) is not null)
            {
                EditorApi.Instance.DeleteNode(dummyNodeId);
            }
        }

        _dummyNodeIdsByTargetNodeId.Clear();
    }

    /// <summary>
    /// Visual state of a media node at Start. BlurredImageUrl starts null and is later filled in on
    /// a copy. ProcessingSourceUrl and ProcessingMediaKind name the file the blurred thumbnail is
    /// made from.
    /// </summary>
    private sealed record NodeSnapshot(
        string Name,
        string Subname,
        string Info,
        string InnerText,
        string? ImageUrl,
        string? BlurredImageUrl,
        string? ProcessingSourceUrl,
        MediaKind ProcessingMediaKind,
        bool IsProcessing,
        bool IsHidden,
        NodeEditor.Enums.NodeBorderEffect BorderEffect,
        NodeIcon CenterIcon,
        NodeIcon TopIcon)
    {
        public static NodeSnapshot From(MediaNodeViewModel node)
        {
            var (sourceUrl, sourceKind) = ResolveProcessingMedia(node);
            return new NodeSnapshot(
                node.Name,
                node.Subname,
                node.Info,
                node.InnerText,
                node.ImageUrl,
                null, // blurred URL is resolved in the background
                sourceUrl,
                sourceKind,
                node.IsProcessing,
                node.IsHidden,
                node.BorderEffect,
                node.CenterIcon,
                node.TopIcon);
        }

        /// <summary>
        /// Workflow items use the output file and fall back to the input file; media items use
        /// their file location. Any other payload gets the Unknown kind, which
        /// ResolveBlurredImageAsync skips because it only handles images.
        /// </summary>
        private static (string? Url, MediaKind Kind) ResolveProcessingMedia(MediaNodeViewModel node)
        {
            if (node.Payload is NorbeTo.Core.ImageGeneration.Dto.InferenceWorkflowItem workflowItem)
            {
                return (
                    workflowItem.OutputFileUrl ?? workflowItem.InputFileUrl,
                    workflowItem.MediaKind);
            }

            if (node.Payload is NorbeTo.Models.NodeMediaItem mediaItem)
            {
                return (mediaItem.FileLocation, mediaItem.MediaKind);
            }

            // Fallback: treat the existing thumbnail path as source.
            return (node.ImageUrl, MediaKind.Unknown);
        }
    }
}
