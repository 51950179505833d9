/*
 * Backs the node-editor canvas by sitting between the editor singleton `EditorApi.Instance`, the
 * preview pane, the engine selection and a set of node services that do the actual node creation.
 * The constructor wires it up: it subscribes to the editor's node and history events, to
 * presentation-mode changes and to messenger messages, and it routes the preview's drawing
 * callbacks to the bitmap node service. Placeholder dummy nodes stand for the next generation and
 * are kept in step with the current prompt and engine through `RequestDummyMediaNodeSync`.
 * Presentation mode blocks dummy edits, and user-driven graph edits stop it. `Close` and `Dispose`
 * share one guarded teardown that removes the editor and presentation subscriptions and the
 * preview callbacks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Hosting;
using NodeEditor.Api;
using NodeEditor.ViewModels;
using NodeEditor.Wpf;
using NodeEditor.Wpf.Debugging;
using NorbeTo.Core.ClientConfiguration.Enums;
using NorbeTo.Core.Realtime.Messages;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.ImageGeneration;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Media;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Workspaces;
using NorbeTo.Domain;
using NorbeTo.Helpers;
using NorbeTo.Helpers.Linq;
using NorbeTo.Messages;
using NorbeTo.Models;
using NorbeTo.Services;
using NorbeTo.Services.Files;
using NorbeTo.Services.Nodes;
using NorbeTo.Services.Presentation;
using NorbeTo.UserControls.Compare;
using NorbeTo.ViewModels.Renderer.Models;
using NorbeTo.Views.Windows;
using NorbeTo.Workspaces.Services;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.Renderer.Nodes
{
    public partial class NodeEditorViewModel : ViewModelBase
    {
        private readonly ISnackbarService _snackbarService;
        private readonly IUnwatchedService _unwatchedService;
        private readonly IContentDialogManager _dialogManager;
        private readonly IProjectManagerService _projectManager;
        private readonly IFileResolver _fileResolver;
        private readonly IFilesSaver _filesSaver;
        private readonly IWindowService _windowService;
        private readonly DummyMediaNodeService _dummyMediaNodeService;
        private readonly MediaNodeService _mediaNodeService;
        private readonly BitmapNodeService _bitmapNodeService;
        private readonly GroupNodeService _groupNodeService;
        private readonly PreviewViewModel _previewViewModel;
        private readonly RendererPromptState _rendererPromptState;
        /// <summary>
        /// Kept as a field so that `UnregisterSubscriptions` can detach the same delegate instance.
        /// A newly built lambda would not compare equal to it, so `-=` with a new lambda would
        /// remove nothing.
        /// </summary>
        private readonly Action<bool> _presentationModeChangedHandler;
        private readonly IPresentationModeService _presentationModeService;
        /// <summary>
        /// Created on the application dispatcher and used only by `ScheduleAddDummyMediaNode`,
        /// which hands it each delayed dummy-node add.
        /// </summary>
        private readonly Debouncer _scheduleAddDebouncer;
        private readonly EnginesViewModel _enginesViewModel;
        /// <summary>
        /// Set by the first call to `UnregisterSubscriptions`. Both `Close` and `Dispose` call that
        /// method, and this flag makes the second call a no-op.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Holds the single node the user selected through `NodeClicked`. It is compared by `Id`
        /// when deciding whether a click repeats the selection and when a deleted node must clear
        /// it.
        /// </summary>
        [ObservableProperty]
        private MediaNodeViewModel? _selectedNode;

        /// <summary>
        /// Recomputed from the editor's node collection on every collection change and once at
        /// construction.
        /// </summary>
        [ObservableProperty]
        private bool _hasAnyNodes;

        [ObservableProperty]
        private bool _isEnabled = true;

        [ObservableProperty]
        private bool _isPresentationModeActive;

        [ObservableProperty]
        private int _unwatchedNodesCount;

        /// <summary>
        /// Left side of the compare view, filled by `CompareA` from a resolved local path; it stays
        /// null until an image or video node is picked.
        /// </summary>
        [ObservableProperty]
        private CompareMediaSource? _compareLeft;

        /// <summary>
        /// Right side of the compare view, filled by `CompareB` under the same rules as
        /// `CompareLeft`.
        /// </summary>
        [ObservableProperty]
        private CompareMediaSource? _compareRight;

        public NodeEditorViewModel(
            ISnackbarService? snackbarService,
            IUnwatchedService unwatchedService,
            IContentDialogManager dialogManager,
            IProjectManagerService projectManager,
            IFileResolver fileResolver,
            IFilesSaver filesSaver,
            IWindowService windowService,
            DummyMediaNodeService dummyMediaNodeService,
            MediaNodeService mediaNodeService,
            BitmapNodeService bitmapNodeService,
            GroupNodeService groupNodeService,
            PreviewViewModel previewViewModel,
            RendererPromptState rendererPromptState,
            EnginesViewModel enginesViewModel,
            IPresentationModeService presentationModeService)
        {
            _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
            _unwatchedService = unwatchedService ?? throw new ArgumentNullException(nameof(unwatchedService));
            _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
            _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
            _fileResolver = fileResolver ?? throw new ArgumentNullException(nameof(fileResolver));
            _filesSaver = filesSaver ?? throw new ArgumentNullException(nameof(filesSaver));
            _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
            _dummyMediaNodeService = dummyMediaNodeService ?? throw new ArgumentNullException(nameof(dummyMediaNodeService));
            _mediaNodeService = mediaNodeService ?? throw new ArgumentNullException(nameof(mediaNodeService));
            _bitmapNodeService = bitmapNodeService ?? throw new ArgumentNullException(nameof(bitmapNodeService));
            _groupNodeService = groupNodeService ?? throw new ArgumentNullException(nameof(groupNodeService));
            _previewViewModel = previewViewModel ?? throw new ArgumentNullException(nameof(previewViewModel));
            _rendererPromptState = rendererPromptState ?? throw new ArgumentNullException(nameof(rendererPromptState));
            _enginesViewModel = enginesViewModel ?? throw new ArgumentNullException(nameof(enginesViewModel));
            // Reads `Application.Current.Dispatcher` directly, so this view model can only be
            // built while a WPF `Application` exists.
            _scheduleAddDebouncer = new Debouncer(System.Windows.Application.Current.Dispatcher);
            _presentationModeService = presentationModeService ?? throw new ArgumentNullException(nameof(presentationModeService));

            // The service may raise the event from any thread, and `Dispatcher.Invoke` moves the
            // property write onto the UI thread. Because the lambda is an assignment expression,
            // it binds to the `Func<bool>` overload, and the returned value is discarded.
            _presentationModeChangedHandler = value =>
            {
                _ = Application.Current.Dispatcher.Invoke(() => IsPresentationModeActive = value);
            };
            _presentationModeService.IsActiveChanged += _presentationModeChangedHandler;
            // Seeds the flag from the current state, because the event only reports later changes.
            IsPresentationModeActive = _presentationModeService.IsActive;

            // The preview pane reports drawing save state and drawing previews straight to the
            // bitmap service. `UnregisterSubscriptions` clears these callbacks only while they
            // still point at these same methods.
            _previewViewModel.DrawingSaveStateChanged = _bitmapNodeService.HandleDrawingSaveStateChanged;
            _previewViewModel.DrawingPreviewChanged = _bitmapNodeService.UpdateDrawingPreview;
            // `EditorApi.Instance` is shared, so these handlers keep this instance reachable from
            // the singleton until `UnregisterSubscriptions` removes them.
            EditorApi.Instance.Nodes.CollectionChanged += Nodes_CollectionChanged;
            EditorApi.Instance.HistoryContentChanged += OnHistoryContentChanged;
            // `IsCloudProject` has no backing field, so a project-name change is the signal used
            // to raise its change notification.
            WeakReferenceMessenger.Default.Register<AppTitleProjectName>(this, (_, _) => OnPropertyChanged(nameof(IsCloudProject)));
            WeakReferenceMessenger.Default.Register<MediaDeletedMessage>(this, (_, msg) => MarkNodeAsDeleted(msg.Value));
            // Queued at `ContextIdle` so that it runs after pending dispatcher work. It then
            // yields to a render pass and waits 100 ms before adding the workflow node for the
            // requested media id.
            WeakReferenceMessenger.Default.Register<UseMediaRequestedMessage>(this, (recipient, message) =>
            {
                _ = Application.Current.Dispatcher.BeginInvoke(async () =>
                {
                    await Dispatcher.Yield(DispatcherPriority.Render);
                    // Small delay ensures the UI layout is processed
                    await Task.Delay(100);

                    await AddInferenceWorkflow(message.Value);
                }, DispatcherPriority.ContextIdle);
            });

            // Sets the initial value, since the collection handler only fires on later changes.
            RefreshHasAnyNodes();
        }

        /// <summary>
        /// Read from the current project on every access, so its value follows project switches
        /// without any caching.
        /// </summary>
        public bool IsCloudProject => _projectManager.CurrentProject.Source == ProjectDefinition.ProjectSource.Cloud;

        // ════════════════════════════════════════════════════════
        // Dummy Media nodes
        // ════════════════════════════════════════════════════════
        public async Task<DummyMediaNodeViewModel?> AddOrUpdateDummyMediaNode(MediaNodeViewModel? startNode, EngineRole selectedEngineRole, MediaKind engineInput)
        {
            // In presentation mode no dummy node is created or changed, and callers receive null.
            if (_presentationModeService.IsActive)
                return null;

            // The order matters here: the service first creates or moves the dummy, then the
            // current prompt and engine state is pushed into it. Last, a drawing node is ensured
            // when the draw tab is active.
            var dummyNode = await _dummyMediaNodeService.AddOrUpdate(startNode, selectedEngineRole, engineInput);
            RequestDummyMediaNodeSync();
            await EnsureDrawingMediaNodeForActiveDrawTabAsync();
            return dummyNode;
        }

        /// <summary>
        /// Unlike `AddOrUpdateDummyMediaNode`, this path has no presentation-mode check and does
        /// not sync the prompt state. For the `VideoTool` role, a non-null result is also passed
        /// through `NodeClicked`.
        /// </summary>
        public async Task<DummyMediaNodeViewModel?> AcquireDummyMediaNodeForGeneration(MediaNodeViewModel? startNode, EngineRole selectedEngineRole, MediaKind engineInput)
        {
            var dummyNode = await _dummyMediaNodeService.AcquireForGeneration(startNode, selectedEngineRole, engineInput);
            if (selectedEngineRole == EngineRole.VideoTool && dummyNode != null)
                await NodeClicked(dummyNode);

            return dummyNode;
        }

        /// <summary>
        /// A null `delayMs` falls back to 1000 ms; for example, null gives 1 s and 250 gives 250
        /// ms. The add is handed to the debouncer at `Background` priority with the captured node
        /// and engine arguments.
        /// </summary>
        public void ScheduleAddDummyMediaNode(MediaNodeViewModel? node, EngineRole selectedEngineRole, MediaKind engineInput, int? delayMs = 1000)
        {
            var effectiveDelay = TimeSpan.FromMilliseconds(delayMs ?? 1000);
            _scheduleAddDebouncer.Debounce(
                effectiveDelay,
                () => AddOrUpdateDummyMediaNode(node, selectedEngineRole, engineInput),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds a snapshot of the prompt and engine state and hands it to the dummy service. With
        /// no argument, the service decides which dummy to update; otherwise it targets the given
        /// node. Nothing happens in presentation mode.
        /// </summary>
        public void RequestDummyMediaNodeSync(DummyMediaNodeViewModel? specifiedDummyMediaNode = null)
        {
            if (_presentationModeService.IsActive)
                return;

            var state = new DummyMediaNodeState
            {
                Prompt = _rendererPromptState.IsPromptVisible
                    ? _rendererPromptState.Prompt ?? string.Empty
                    : string.Empty,
                SelectedEngineName = _enginesViewModel.SelectedEngine?.Name ?? "New node",
                AdditionalImagesMaxFiles = _enginesViewModel.AdditionalImagesMaxFiles,
                AdditionalMediaKind = _enginesViewModel.AdditionalMediaKind,
                RenderOptionsInfo = _enginesViewModel.OptionsViewModel?.BuildInfoString() ?? string.Empty,
                OutputMediaKind = _enginesViewModel.SelectedEngine?.OutputMediaKind ?? MediaKind.Unknown,
                InputMediaKind = _enginesViewModel.SelectedEngine?.InputMediaKind ?? MediaKind.Unknown
            };

            _dummyMediaNodeService.RequestDummyMediaNodeSync(state, specifiedDummyMediaNode);
        }

        public Task<System.Windows.Media.Imaging.BitmapSource?> RenderDirtyDrawingIfActiveAsync()
        {
            return _bitmapNodeService.RenderDirtyDrawingIfActiveAsync();
        }

        // ════════════════════════════════════════════════════════
        // Delete dummy media nodes
        // ════════════════════════════════════════════════════════
        public void DeleteDummyMediaNodes()
        {
            _dummyMediaNodeService.DeleteDummyMediaNodes();
        }
        // ════════════════════════════════════════════════════════
        // Find node by best render candidate
        // ════════════════════════════════════════════════════════
        public MediaNodeViewModel? FindBestRenderCandidateSourceNode()
        {
            // Asks the dummy service for its best candidate and then returns the node that feeds
            // it in the editor graph. The result is null when there is no candidate.
            var candidate = _dummyMediaNodeService.FindBestRenderCandidate();
            return candidate != null ? EditorApi.Instance.Nodes.FindSourceNodeByNode(candidate) : null;
        }

        // ════════════════════════════════════════════════════════
        // AddLocalMediaNode
        // ════════════════════════════════════════════════════════
        public Task<MediaNodeViewModel> AddLocalMediaNode(string filePath, MediaKind mediaKind, string? nodeSubname)
        {
            return _mediaNodeService.AddLocalMediaNode(filePath, mediaKind, nodeSubname);
        }

        public Task<MediaNodeViewModel> AddRenderedVideoNode(string filePath)
        {
            return _mediaNodeService.AddRenderedVideoNode(filePath);
        }

        public async Task<NodeViewModel?> AddDrawingMediaNode(DrawingNodePayload payload)
        {
            // When the service returns null, the method skips both the 500 ms wait and the zoom
            // and returns null.
            var node = await _bitmapNodeService.AddDrawingMediaNode(payload);
            if (node != null)
            {
                await Task.Delay(500);
                await ZoomToDummyContext(node);
            }

            return node;
        }

        private async Task<NodeViewModel?> EnsureDrawingMediaNodeForActiveDrawTabAsync()
        {
            return await _bitmapNodeService.EnsureDrawingMediaNodeForActiveDrawTabAsync();
        }

        /// <summary>
        /// Zooms to a dummy node together with every node directly connected to it. If the given
        /// node is not a dummy, the dummy connected to it is looked up instead, and when none
        /// exists the method returns a completed task without zooming.
        /// </summary>
        public Task ZoomToDummyContext(NodeViewModel contextNode, int durationMs = 400)
        {
            var editor = EditorApi.Instance;
            var dummyNode = contextNode as DummyMediaNodeViewModel ?? editor.Nodes.FindConnectedDummyNode(editor.Connections, contextNode);
            if (dummyNode == null)
            {
                return Task.CompletedTask;
            }

            // Takes both end ids of each connection that touches the dummy and then adds the dummy
            // itself. Example: for connections A→D and D→B the list is [A, D, D, B, D], and
            // `Distinct` reduces it to [A, D, B].
            var nodeIds = editor.Connections.Where(connection => connection.StartNodeId == dummyNode.Id || connection.EndNodeId == dummyNode.Id)
                .SelectMany(connection => new[] { connection.StartNodeId, connection.EndNodeId })
                .Append(dummyNode.Id)
                .Distinct()
                .ToList();

            return editor.ZoomToNodesAsync(nodeIds, padding: 20, durationMs: durationMs);
        }

        /// <summary>
        /// Returns false for a null or empty key, or when no node's payload matches. Only the first
        /// matching node is removed, through `DeleteNode`, so presentation mode stops and the
        /// selection, dummy, preview, unwatched state and unsaved flag are all handled there.
        /// </summary>
        public bool DeleteNodeByPayload<TPayload>(Guid? payloadKey)
        {
            if (payloadKey is null || payloadKey.Value == Guid.Empty)
            {
                return false;
            }

            var node = EditorApi.Instance.Nodes
                .FirstOrDefault(node => MatchesPayload<TPayload>(node.GetNodePayload(), payloadKey.Value));

            if (node is null)
            {
                return false;
            }

            DeleteNode(node);
            return true;
        }

        public Task AddInferenceWorkflow(Guid mediaId) => _mediaNodeService.AddInferenceWorkflow(mediaId);


        // ════════════════════════════════════════════════════════
        // Global
        // ════════════════════════════════════════════════════════
        public override void Close()
        {
            // Both teardown paths call the same guarded unsubscription, so closing and then
            // disposing detaches once.
            UnregisterSubscriptions();
            base.Close();
        }

        public override void Dispose()
        {
            UnregisterSubscriptions();
            base.Dispose();
        }


        // ════════════════════════════════════════════════════════
        // PDF export
        // ════════════════════════════════════════════════════════
        [RelayCommand]
        private void ExportToPdf(string all)
        {
            // The command parameter arrives as a string such as "True" or "false", which
            // `bool.TryParse` reads without regard to case. Any other value leaves the command
            // with nothing done.
            if (!bool.TryParse(all, out var allNodes)) return;

            // Only images are collected for the PDF; with no images, the export window is not
            // opened.
            var urls = NodesHelper.CollectImagesAndVideosMediaUrls(allNodes, imagesOnly: true);
            if (urls.Count == 0) return;

            var window = _windowService.ShowSingleWindow<ExportWindow>(true);
            window.ViewModel.LoadImages(urls);
        }
        // ════════════════════════════════════════════════════════
        // Retire node
        // ════════════════════════════════════════════════════════  
        [RelayCommand]
        private void DeleteNode(NodeViewModel node)
        {
            // Presentation mode stops before the null check, so even a null argument ends it.
            StopPresentationModeForUserAction();
            if (node == null) return;

            // The selection is cleared first so that `SelectedNode` never refers to a node that is
            // no longer in the editor.
            if (SelectedNode?.Id == node.Id) SelectedNode = null;
            EditorApi.Instance.DeleteNode(node.Id);

            // A media node also takes its connected dummy node with it; other node types leave
            // dummies as they are.
            if (node is MediaNodeViewModel mediaNode)
                _dummyMediaNodeService.DeleteConnectedDummyMediaNode(mediaNode);

            // The preview is cleared only when it is showing the node being deleted.
            if (_previewViewModel.CurrentMedia?.NodeId == node.Id)
                _previewViewModel.ClearMedia();

            _unwatchedService.RemoveUnwatched(node.Id);
            _projectManager.MarkUnsaved();
        }

        /// <summary>
        /// The match is chosen by `TPayload` as well as by the payload's runtime type. A drawing
        /// payload matches on its drawing key, and an inference payload matches if any of its
        /// attempt, input or output ids equals the key. A mismatched pair, such as `TPayload`
        /// `DrawingNodePayload` against an inference payload, gives false.
        /// </summary>
        private static bool MatchesPayload<TPayload>(object? payload, Guid payloadKey)
        {
            return payload switch
            {
                DrawingNodePayload drawing when typeof(TPayload) == typeof(DrawingNodePayload)
                    => drawing.DrawingKey == payloadKey,
                InferenceWorkflowItem inference when typeof(TPayload) == typeof(InferenceWorkflowItem)
                    => inference.InferenceAttemptId == payloadKey ||
                       inference.InputMediaId == payloadKey ||
                       inference.OutputMediaId == payloadKey,
                _ => false
            };
        }
        // ════════════════════════════════════════════════════════
        // Zoom to node
        // ════════════════════════════════════════════════════════  
        [RelayCommand]
        private void ZoomNode(NodeViewModel? node)
        {
            // Picks the explicit node first, then the current selection, then the first node in
            // the editor. With an empty editor and no argument, nothing is zoomed.
            var target = node ?? SelectedNode ?? EditorApi.Instance.Nodes.FirstOrDefault();
            if (target == null)
                return;

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                EditorApi.Instance.ZoomToNode(target.Id, targetScale: 2);
            }, DispatcherPriority.ContextIdle);
        }

        // ════════════════════════════════════════════════════════
        // Delete selected
        // ════════════════════════════════════════════════════════  
        [RelayCommand]
        private void DeleteSelectedFromEditor()
        {
            // Presentation mode is stopped, dummies are removed and the preview is cleared before
            // the selected nodes are deleted. Only the nodes that `DeleteSelected` reports back
            // have their unwatched marks removed.
            StopPresentationModeForUserAction();
            DeleteDummyMediaNodes();
            _previewViewModel.ClearMedia();

            var deletedNodes = EditorApi.Instance.DeleteSelected();
            foreach (var node in deletedNodes)
                _unwatchedService.RemoveUnwatched(node.Id);

            _projectManager.MarkUnsaved();
        }

        // ════════════════════════════════════════════════════════
        // NodeClicked
        // ════════════════════════════════════════════════════════  
        [RelayCommand]
        public async Task NodeClicked(MediaNodeViewModel node)
        {
            // Nodes that are still processing, dummy nodes and drawing nodes ignore clicks
            // entirely.
            if (node.IsProcessing)
                return;

            if (node is DummyMediaNodeViewModel || node.Payload is DrawingNodePayload)
                return;

            // Resets the preview to the first tab unless the compare tab is open, so that an
            // ongoing comparison is not interrupted.
            if (_previewViewModel.SelectedImageSourceTab != ImageSourceTab.Compare)
                _previewViewModel.SelectedImageSourceTabIndex = 0;

            // The zoom runs instantly, with duration 0, before the selection check, so clicking an
            // already selected node still recenters it.
            await EditorApi.Instance.ZoomToNodeAsync(node.Id, targetScale: 0.8, durationMs: 0);

            // Toggle behavior
            if (SelectedNode?.Id == node.Id)
            {
                await _previewViewModel.ShowPreviewAsync(node);

                return;
            }

            // Deselecting everything first keeps the editor at one selected node: the one just
            // clicked.
            EditorApi.Instance.DeselectAll();

            SelectedNode = node;
            node.IsSelected = true;

            _unwatchedService.RemoveUnwatched(node.Id);
            await _previewViewModel.ShowPreviewAsync(node);

            // With an engine selected, the dummy node is placed after this node for that engine's
            // role and input kind.
            if (_enginesViewModel.SelectedEngine is not null)
            {
                await AddOrUpdateDummyMediaNode(node, _enginesViewModel.SelectedEngine.Role, _enginesViewModel.SelectedEngine.InputMediaKind);
            }

            // Synchronize
            if (_previewViewModel.SelectedImageSourceTab != ImageSourceTab.Compare)
                _previewViewModel.SelectedImageSourceTabIndex = 0;

            // A blank prompt on the node leaves the current prompt text as it is.
            if (!string.IsNullOrWhiteSpace(node.GetPrompt()))
                _rendererPromptState.SetPrompt?.Invoke(node.GetPrompt());

            // The engine is chosen from the media kind of the clicked node's payload, and the cost
            // estimate is then refreshed.
            _enginesViewModel.SetEngineFromLastInputMediaKind(node.Payload.GetMediaKindFromPayload());
            _rendererPromptState.RefreshCostEstimate?.Invoke(true, false);
        }

        // ════════════════════════════════════════════════════════
        // Deselect node
        // ════════════════════════════════════════════════════════
        [RelayCommand]
        private async Task DeselectNode(MediaNodeViewModel? node)
        {
            // Deselecting is ignored while a `VideoTool` engine is active and for dummy nodes.
            if (_enginesViewModel.SelectedEngine?.Role == EngineRole.VideoTool)
                return;

            if (node is DummyMediaNodeViewModel)
                return;

            // Queued at `ContextIdle` and awaited. It clears the selection, removes dummy nodes,
            // empties the preview and invalidates the cost estimate with null.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (node != null)
                    node.IsSelected = false;

                SelectedNode = null;
                DeleteDummyMediaNodes();
                _previewViewModel.ClearMedia();
                _rendererPromptState.InvalidateCost?.Invoke(null);
            }, DispatcherPriority.ContextIdle);
        }

        // ════════════════════════════════════════════════════════
        // Debug node values
        // ════════════════════════════════════════════════════════  
        [RelayCommand]
        private async Task ShowNodeDebugInfo(NodeViewModel? node)
        {
            if (node == null)
                return;

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var editor = EditorApi.Instance;

                // The port-connected check and the disconnect action come from a helper built over
                // the current nodes and connections, and the debug view model receives both.
                var connections = new NodeDebugConnections(editor.Nodes, editor.Connections);
                var vm = new NodeDebugViewModel(
                    node,
                    connections.IsPortConnected,
                    connections.DisconnectPort
                );

                // A debug-edit save marks the project unsaved and fully redraws connections, since
                // the edit may have changed ports.
                vm.Saved += (_, _) =>
                {
                    // mark the project as needing a save
                    _projectManager.MarkUnsaved();

                    // refresh the visual connections
                    editor.RefreshConnectionsVisuals(fullRefresh: true);
                };

                // The window is owned by the current window, falling back to the main window when
                // there is none.
                var window = new DebugNodeWindow(vm)
                {
                    Owner = _windowService.CurrentWindow ?? System.Windows.Application.Current.MainWindow
                };

                // If the node is removed while the debugger is open, close the window and stop holding it.
                void OnNodesChanged(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    if (!editor.Nodes.Contains(node))
                        window.Close();
                }

                editor.Nodes.CollectionChanged += OnNodesChanged;

                // Removing the handler on close stops the editor's node collection from keeping
                // the closed window and its view model reachable.
                window.Closed += (_, _) =>
                    editor.Nodes.CollectionChanged -= OnNodesChanged;

                window.Show();
            });
        }

        // ════════════════════════════════════════════════════════
        // Focus last unwatched
        // ════════════════════════════════════════════════════════  
        [RelayCommand]
        private void FocusLastUnwatched()
        {
            var nodeId = _unwatchedService.LastUnwatched();
            // `Guid.Empty` is the "nothing unwatched" result.
            if (nodeId == Guid.Empty) return;

            var node = EditorApi.Instance.Nodes.FirstOrDefault(n => n.Id == nodeId);
            // If the id no longer matches a node, the method returns without removing it from the
            // unwatched list.
            if(node == null) return;

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                EditorApi.Instance.ZoomToNode(nodeId, targetScale: 2);
            }, DispatcherPriority.ContextIdle);
            // The node stops counting as unwatched only after it has been zoomed to.
            _unwatchedService.RemoveUnwatched(node.Id);
        }

        // ════════════════════════════════════════════════════════
        // PortConnectionDropped
        // ════════════════════════════════════════════════════════  
        [RelayCommand]
        private void PortConnectionDropped((NodeViewModel SourceNode, Point OutputPoint) ctx)
        {            
            // Dropping a port connection resyncs the dummy nodes with the current prompt and
            // engine state and marks the project unsaved.
            RequestDummyMediaNodeSync();
            _projectManager.MarkUnsaved();
        }


        // ════════════════════════════════════════════════════════
        // ConnectionEllipseDropped
        // ════════════════════════════════════════════════════════
        [RelayCommand]
        private void ConnectionEllipseDropped((NodeViewModel SourceNode, PortViewModel OutputPort) context)
        {
            // Unlike `PortConnectionDropped`, this only resyncs the dummy nodes and does not mark
            // the project unsaved.
            RequestDummyMediaNodeSync();
        }

        // ════════════════════════════════════════════════════════
        // AddGroupNode
        // ════════════════════════════════════════════════════════
        [RelayCommand]
        private Task AddGroupNode() => _groupNodeService.AddGroupNode();

        // ════════════════════════════════════════════════════════
        // ChangeNodeColor
        // ════════════════════════════════════════════════════════
        [RelayCommand]
        private Task ChangeNodeColor(GroupNodeViewModel node) => _groupNodeService.ChangeNodeColor(node);

        [RelayCommand]
        private void ToggleGroupChildrenMovement(GroupNodeViewModel? node)
        {
            _groupNodeService.ToggleChildrenMovement(node);
        }

        [RelayCommand]
        private Task ExecuteGroupNodeAction(NodeEditor.Wpf.Models.NodeActionRequest request)
        {
            return _groupNodeService.ExecuteGroupNodeAction(request);
        }

        [RelayCommand]
        private async Task SaveProject()
        {
            try
            {
                // A null service means the user made no choice, so nothing is saved. Exceptions
                // from selecting or saving are shown as a snackbar and do not propagate out of the
                // command.
                var service = await _projectManager.SelectServiceAsync(chooseDestination: false);
                if (service is null)
                    return;

                await service.SaveAsync(saveAs: false);
            }
            catch (Exception ex)
            {
                _snackbarService?.Caution("Save workspace", ex.Message);
            }
        }

        [RelayCommand]
        private async Task SaveProjectAs()
        {
            try
            {
                // Same as `SaveProject`, except that the user picks a destination and the save is
                // done as "save as".
                var service = await _projectManager.SelectServiceAsync(chooseDestination: true);
                if (service is null)
                    return;

                await service.SaveAsync(saveAs: true);
            }
            catch (Exception ex)
            {
                _snackbarService?.Caution("Save workspace", ex.Message);
            }
        }

        [RelayCommand]
        private async Task ShareProject()
        {
            // Sharing only applies to cloud projects, and only when the selected service
            // implements `IProjectCloudService`.
            if (!IsCloudProject)
                return;

            try
            {
                if (await _projectManager.SelectServiceAsync(chooseDestination: false) is IProjectCloudService cloudService)
                    await cloudService.ShareAsync();
            }
            catch (Exception ex)
            {
                _snackbarService.Caution("Share project", ex.Message);
            }
        }

        [RelayCommand]
        private void ClearAllNodes(object parameter)
        {
            // Resets the project instead of marking it unsaved, after clearing every node and
            // every unwatched mark.
            StopPresentationModeForUserAction();
            EditorApi.Instance.DeleteAllNodes();
            _unwatchedService.ClearUnwatched();
            _projectManager.ResetProject();
        }

        // ════════════════════════════════════════════════════════
        // RearrangeNodesTree
        // ════════════════════════════════════════════════════════
        [RelayCommand]
        private void RearrangeNodesTree()
        {
            StopPresentationModeForUserAction();
            // Lays out the whole graph with no root node, starting at (100, 100) with 120-unit
            // gaps between rows, columns and groups.
            EditorApi.Instance.ArrangeFlatSlotsFrom(
                rootNodeId: null,
                startX: 100,
                startY: 100,
                horizontalGap: 120,
                verticalGap: 120,
                groupGap: 120);

            _projectManager.MarkUnsaved();
        }
        [RelayCommand]
        private void RearrangeNodesGrid()
        {
            StopPresentationModeForUserAction();
            // Grid layout over the whole graph from the same origin and spacing as the tree
            // layout, with no group gap.
            EditorApi.Instance.ArrangeConnectedGridFrom(
                rootNodeId: null,
                startX: 100,
                startY: 100,
                horizontalGap: 120,
                verticalGap: 120);

            _projectManager.MarkUnsaved();
        }

        /// <summary>
        /// `HasAnyNodes` is refreshed for any kind of change, but only `Remove` actions mark the
        /// project unsaved here.
        /// </summary>
        private void Nodes_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshHasAnyNodes();
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                _projectManager.MarkUnsaved();
        }

        /// <summary>
        /// Any change to the editor's undo history marks the project unsaved.
        /// </summary>
        private void OnHistoryContentChanged() => _projectManager.MarkUnsaved();

        private void RefreshHasAnyNodes()
        {
            HasAnyNodes = EditorApi.Instance.Nodes.Any();
        }

        /// <summary>
        /// Called at the start of graph-changing commands. It does nothing when presentation mode
        /// is already off.
        /// </summary>
        private void StopPresentationModeForUserAction()
        {
            if (_presentationModeService.IsActive)
                _presentationModeService.Stop();
        }

        // ════════════════════════════════════════════════════════
        // PRESENTATION MODE
        // ════════════════════════════════════════════════════════
        [RelayCommand]
        private Task TogglePresentationMode()
        {
            return _presentationModeService.ToggleAsync();
        }

        [RelayCommand]
        private void PresentationNext()
        {
            _presentationModeService.ShowNext();
        }

        [RelayCommand]
        private void PresentationSource()
        {
            _presentationModeService.ShowSource();
        }

        [RelayCommand]
        private void PresentationPreviousSource()
        {
            _presentationModeService.ShowPreviousSource();
        }

        [RelayCommand]
        private void PresentationPrevious()
        {
            // The "previous" command is mapped to hiding the current presentation item.
            _presentationModeService.HideCurrent();
        }

        // ════════════════════════════════════════════════════════
        // COPY PROMPT
        // ════════════════════════════════════════════════════════
        [RelayCommand]
        private void CopyPrompt(MediaNodeViewModel node)
        {
            // Only inference nodes with a non-blank prompt copy anything; the text goes to the
            // Windows Forms clipboard, and a one-second success snackbar follows.
            if (node.Payload is InferenceWorkflowItem inference)
            {
                if (string.IsNullOrWhiteSpace(inference.Prompt))
                    return;

                System.Windows.Forms.Clipboard.SetText(inference.Prompt);
                _snackbarService.Show("Prompt", "Copied succesfully", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Copy20), TimeSpan.FromSeconds(1));
            }
        }

        [RelayCommand]
        private async Task SaveSelectedOrAllMedia(string all)
        {
            // "True" saves media from every media node; "False" saves only the selected ones. Any
            // other string does nothing.
            if (!bool.TryParse(all, out var allNodes)) return;

            var urls = allNodes
                ? EditorApi.Instance.Nodes.OfType<MediaNodeViewModel>().ToList()
                : [.. EditorApi.Instance.Nodes.OfType<MediaNodeViewModel>().Where(x => x.IsSelected == true)];

            await SaveMediaFromNodes(urls);
        }

        [RelayCommand]
        private async Task SaveSingleNodeMedia(MediaNodeViewModel node)
        {
            var selectedNodes = EditorApi.Instance.Nodes
                .OfType<MediaNodeViewModel>()
                .Where(x => x.IsSelected == true)
                .ToList();

            // The clicked node is saved on its own unless more than one node is selected. Example:
            // with three nodes selected, all three are saved; with one other node selected, only
            // the clicked node is saved.
            var targetNodes = selectedNodes.Count > 1
                ? selectedNodes
                : new List<MediaNodeViewModel> { node };

            await SaveMediaFromNodes(targetNodes);
        }

        [RelayCommand]
        private async Task OpenSavedFileLocation(MediaNodeViewModel node)
        {
            try
            {
                string? savedPath = null;
                if (node.Payload is InferenceWorkflowItem inference)
                {
                    // The output file is preferred over the input file. The generated file is
                    // keyed by the inference attempt id, or by the node id when the attempt id is
                    // empty, and is named after the node or, failing that, the engine.
                    var sourceLocation = inference.OutputFileUrl ?? inference.InputFileUrl;
                    var resolved = await _fileResolver.ResolveAsync(sourceLocation, inference.MediaKind);
                    if (resolved is not null)
                    {
                        var outputKey = inference.InferenceAttemptId == Guid.Empty ? node.Id : inference.InferenceAttemptId;
                        savedPath = _fileResolver.EnsureGeneratedOutputFile(
                            resolved.LocalPath,
                            inference.MediaKind,
                            inference.Prompt,
                            node.Name ?? inference.EngineName,
                            outputKey);
                    }
                }
                else if (node.Payload is NodeMediaItem localMedia)
                {
                    // A local media path that already exists is used as is; otherwise it is
                    // resolved and a generated output file is ensured for it.
                    if (File.Exists(localMedia.FileLocation))
                    {
                        savedPath = localMedia.FileLocation;
                    }
                    else
                    {
                        var resolved = await _fileResolver.ResolveAsync(localMedia.FileLocation, localMedia.MediaKind);
                        if (resolved is not null)
                            savedPath = _fileResolver.EnsureGeneratedOutputFile(
                                resolved.LocalPath,
                                localMedia.MediaKind,
                                null,
                                localMedia.DisplayName ?? node.Name,
                                node.Id);
                    }
                }

                // Nothing is opened when no path could be found or created.
                if (string.IsNullOrWhiteSpace(savedPath))
                {
                    _snackbarService.Caution("Saved file", "File not found.");
                    return;
                }

                // Explorer's `/select,` switch opens the containing folder with the file
                // highlighted. The full path is quoted so that spaces do not split the argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + Path.GetFullPath(savedPath) + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _snackbarService.Caution("Saved file", ex.Message);
            }
        }

        /// <summary>
        /// Does nothing for an empty collection. One media URL goes to the single-file save and
        /// several go to the multi-file save; 3D models are handled after both.
        /// </summary>
        private async Task SaveMediaFromNodes(IReadOnlyCollection<MediaNodeViewModel> targetNodes)
        {
            if (targetNodes.Count == 0) return;

            var urls = NodesHelper.CollectImagesAndVideosMediaUrls(targetNodes, imagesOnly: false);
            if (urls.Count == 1)
            {
                await _filesSaver.SaveMedia(urls.First());
            }

            if (urls.Count > 1)
            {
                await _filesSaver.SaveMultipleMedia(urls);
            }

            // Each 3D model node is first passed through `NodeClicked`, which selects and previews
            // it, and is then saved by its id. The nodes are handled one after another.
            var models3d = NodesHelper.CollectModel3dNodeIds(targetNodes);
            if (models3d.Count != 0)
            {
                foreach (var node in models3d)
                {                      
                    await NodeClicked(node);
                    await _filesSaver.Save3dModelFromNode(node.Id);
                }
            }
        }

        [RelayCommand]
        private async Task CompareA(MediaNodeViewModel node)
        {
            // Accepts only image or video payloads with a non-blank source that resolves to a
            // local file. In any other case, the left side stays as it was.
            var media = node.Payload.GetMediaPayload();
            if (media is null || media.Value.MediaKind is not (MediaKind.Image or MediaKind.Video))
                return;

            var source = media.Value.Source;
            if (string.IsNullOrWhiteSpace(source))
                return;

            var resolved = await _fileResolver.ResolveAsync(source, media.Value.MediaKind);
            if (resolved is null)
                return;

            // Switches the preview to tab index 1 after setting the left compare source.
            CompareLeft = new CompareMediaSource(resolved.LocalPath, media.Value.MediaKind, node.Name);
            _previewViewModel.SelectedImageSourceTabIndex = 1;
        }

        [RelayCommand]
        private async Task CompareB(MediaNodeViewModel node)
        {
            // Mirrors `CompareA`, but fills the right side of the comparison.
            var media = node.Payload.GetMediaPayload();
            if (media is null || media.Value.MediaKind is not (MediaKind.Image or MediaKind.Video))
                return;

            var source = media.Value.Source;
            if (string.IsNullOrWhiteSpace(source))
                return;

            var resolved = await _fileResolver.ResolveAsync(source, media.Value.MediaKind);
            if (resolved is null)
                return;

            CompareRight = new CompareMediaSource(resolved.LocalPath, media.Value.MediaKind, node.Name);
            _previewViewModel.SelectedImageSourceTabIndex = 1;
        }

        [RelayCommand]
        private void StopPresentationMode()
        {
            StopPresentationModeForUserAction();
        }

        /// <summary>
        /// Runs when media is deleted elsewhere and flags the inference nodes that used that media.
        /// A node matches on its output media id, or on its input media id when its attempt id is
        /// empty.
        /// </summary>
        private void MarkNodeAsDeleted(Guid mediaId)
        {
            var targetNodes = EditorApi.Instance.Nodes
                .OfType<MediaNodeViewModel>()
                .Where(x => x.Payload is InferenceWorkflowItem inference &&
                (inference.OutputMediaId == mediaId ||
                 (inference.InferenceAttemptId == Guid.Empty && inference.InputMediaId == mediaId)))
                .ToList();

            foreach (var mediaNode in targetNodes)
            {
                var url = NodesHelper.FindOutputFilePathOrUrlByNode(mediaNode);
                // A node without a URL is skipped; the remaining matched nodes are still updated.
                if (string.IsNullOrWhiteSpace(url))
                    continue;

                // The "File deleted" look is applied only when the URL is no longer in the local
                // cache. The top icon is set on every node that has a URL, whether cached or not.
                if (!_fileResolver.ExistsInCache(url))
                {
                    mediaNode.CenterIcon = NodeEditor.Wpf.Enums.NodeIcon.image_off;
                    mediaNode.InnerText = "File deleted";
                }
                mediaNode.TopIcon = NodeEditor.Wpf.Enums.NodeIcon.database_off;
            }
        }

        /// <summary>
        /// Runs at most once. It removes the editor, history and presentation handlers.
        /// </summary>
        private void UnregisterSubscriptions()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;

            EditorApi.Instance.Nodes.CollectionChanged -= Nodes_CollectionChanged;
            EditorApi.Instance.HistoryContentChanged -= OnHistoryContentChanged;

            // Delegate equality compares target and method, so each preview callback is cleared
            // only if it is still the one the constructor assigned, leaving callbacks that another
            // owner assigned in place.
            if (_previewViewModel.DrawingSaveStateChanged == new Action<Guid?, bool>(_bitmapNodeService.HandleDrawingSaveStateChanged))
                _previewViewModel.DrawingSaveStateChanged = null;

            if (_previewViewModel.DrawingPreviewChanged == new Action<Guid?, System.Windows.Media.Imaging.BitmapSource?>(_bitmapNodeService.UpdateDrawingPreview))
                _previewViewModel.DrawingPreviewChanged = null;

            _presentationModeService.IsActiveChanged -= _presentationModeChangedHandler;
        }
    }
}
