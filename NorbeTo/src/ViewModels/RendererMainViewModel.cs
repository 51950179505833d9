/*
 * Coordinates the renderer screen's child view models. It wires callbacks between engine
 * selection, file loading, prompt presets, preview and the node editor, and relays change
 * notifications from shared services into prompt generation state and cost estimates. The
 * constructor assigns those callbacks, then subscribes stored handler delegates to the shared view
 * model, feature flags, loading state, preview, current media and unwatched-count events, and adds
 * two messenger registrations. Load must run after construction to fetch the customer, then
 * subscription state, engines and the presets for the selected engine. Close and Dispose both go
 * through UnregisterSubscriptions, which detaches those same delegates and sets the flag that
 * disables the screen-recording commands.
 */
#region

using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NodeEditor.Api;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Core.ClientConfiguration.Enums;
using NorbeTo.Core.ExternalClients;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.FeatureFlags;
using NorbeTo.Core.ImageGeneration;
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Payments.Customers;
using NorbeTo.Core.Prompts.Parsing;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Domain;
using NorbeTo.Messages;
using NorbeTo.Services;
using NorbeTo.Services.Clipboard;
using NorbeTo.Services.Generation;
using NorbeTo.ViewModels.Presets;
using NorbeTo.ViewModels.Renderer;
using NorbeTo.ViewModels.Renderer.Models;
using NorbeTo.ViewModels.Renderer.Nodes;
using NorbeTo.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using WebWindow = NorbeTo.Views.Windows.WebWindow;

#endregion

namespace NorbeTo.ViewModels;

public partial class RendererMainViewModel : ViewModelBase
{
    /// <summary>
    /// Source of Customer. Its PropertyChanged is relayed by the handler built in the constructor.
    /// </summary>
    private readonly SharedViewModel _sharedViewModel;
    [ObservableProperty]
    private bool _isLoaded;
    /// <summary>
    /// Has no backing field, so bindings learn of a new customer only through the
    /// OnPropertyChanged(nameof(Customer)) raised by the shared-view-model handler.
    /// </summary>
    public CustomerDto? Customer => _sharedViewModel.Customer;
    [ObservableProperty]
    private bool _isToolsPanelVisible = true;
    [ObservableProperty]
    private bool _privateModeOn;
    /// <summary>
    /// IsAnyLoading is derived, so setting this field must also raise IsAnyLoading. The
    /// renderer-loading-state handler raises the other half.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAnyLoading))]
    private bool _isProjectLoading = false;
    
    
    private readonly FeatureFlagService _featureFlagService;
    private readonly ISnackbarService _snackbarService;
    private readonly IWindowService _windowService;
    private readonly IContentDialogManager _dialogManager;
    private readonly RendererLoadingState _rendererLoadingState;
    private readonly IUserPreferencesService _userPreferencesService;
    private readonly GenerationNodeStartService _generationStartService;
    private readonly IUnwatchedService _unwatchedService;
    /// <summary>
    /// Handlers are kept as fields because -= only removes a delegate equal to the one added. A
    /// fresh lambda written at unsubscribe time would not match, and the subscription would stay
    /// attached.
    /// </summary>
    private readonly System.ComponentModel.PropertyChangedEventHandler _rendererLoadingStatePropertyChangedHandler;
    private readonly System.ComponentModel.PropertyChangedEventHandler _previewViewModelPropertyChangedHandler;
    private readonly System.ComponentModel.PropertyChangedEventHandler _currentMediaPropertyChangedHandler;
    private readonly System.ComponentModel.PropertyChangedEventHandler _featureFlagsPropertyChangedHandler;
    private readonly System.ComponentModel.PropertyChangedEventHandler _sharedViewModelPropertyChangedHandler;
    private readonly Action<int> _unwatchedCountChangedHandler;
    /// <summary>
    /// The CurrentMedia instance that currently carries _currentMediaPropertyChangedHandler. It is
    /// kept so the handler can be detached from the old object when the preview switches media.
    /// </summary>
    private NorbeTo.Core.ImageGeneration.Models.CurrentMediaModel? _subscribedCurrentMedia;
    /// <summary>
    /// Set once by UnregisterSubscriptions. It disables the screen-recorder commands and makes
    /// later cleanup calls skip detaching events a second time.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// True while either source is loading. For example, an idle renderer state with a loading
    /// project still yields true.
    /// </summary>
    public bool IsAnyLoading => _rendererLoadingState.IsLoading || IsProjectLoading;
    public PromptPresetsViewModel PromptPresetsViewModel { get; }
    public PromptViewModel PromptViewModel { get; }
    public EnginesViewModel EnginesViewModel { get; }
    public LoadFileViewModel LoadFileViewModel { get; }
    public PreviewViewModel PreviewViewModel { get; }
    public NodeEditorViewModel NodeEditorViewModel { get; }
    
    public RendererMainViewModel(
        SharedViewModel sharedViewModel,
        FeatureFlagService featureFlagService,
        ServerHttpClient serverHttpClient,
        ISnackbarService snackbarService,
        IWindowService windowService,
        IGenerationNodePresenterService nodeGeneration,
        IContentDialogManager dialogManager,
        IUserPreferencesService userPreferencesService,
        PromptPresetsViewModel promptPresetsViewModel,
        PromptViewModel promptViewModel,
        LoadFileViewModel loadFileViewModel,
        PreviewViewModel previewViewModel,
        NodeEditorViewModel nodeEditorViewModel,
        EnginesViewModel enginesViewModel,
        GenerationNodeStartService generationStartService,
        RendererLoadingState rendererLoadingState,
        IUnwatchedService unwatchedService,
        MediaTransfer imageUpload,
        IClipboardImagePasteService clipboardImagePasteService
        )
    {
        _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
        _sharedViewModel = sharedViewModel ?? throw new ArgumentNullException(nameof(sharedViewModel));
        _featureFlagService = featureFlagService ?? throw new ArgumentNullException(nameof(featureFlagService));
        _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
        _unwatchedService = unwatchedService ?? throw new ArgumentNullException(nameof(unwatchedService));
        _rendererLoadingState = rendererLoadingState ?? throw new ArgumentNullException(nameof(rendererLoadingState));
        _userPreferencesService = userPreferencesService ?? throw new ArgumentNullException(nameof(userPreferencesService));
        _generationStartService = generationStartService ?? throw new ArgumentNullException(nameof(generationStartService));
        
        PromptPresetsViewModel = promptPresetsViewModel ?? throw new ArgumentNullException(nameof(promptPresetsViewModel));
        PromptViewModel = promptViewModel ?? throw new ArgumentNullException(nameof(promptViewModel));
        LoadFileViewModel = loadFileViewModel ?? throw new ArgumentNullException(nameof(loadFileViewModel));
        PreviewViewModel = previewViewModel ?? throw new ArgumentNullException(nameof(previewViewModel));
        EnginesViewModel = enginesViewModel ?? throw new ArgumentNullException(nameof(enginesViewModel));
        NodeEditorViewModel = nodeEditorViewModel ?? throw new ArgumentNullException(nameof(nodeEditorViewModel));

        // These callbacks are plain delegate assignments, not events, so each assignment replaces
        // whatever handler was set before.
        EnginesViewModel.SelectedEngineChanged = HandleEngineChanged;
        EnginesViewModel.OptionsValuesChanged = HandleOptionsValuesChanged;
        // Method groups send loaded media straight into the node editor without passing through
        // this view model.
        LoadFileViewModel.LocalMediaReady = NodeEditorViewModel.AddLocalMediaNode;
        LoadFileViewModel.RenderedVideoReady = NodeEditorViewModel.AddRenderedVideoNode;
        LoadFileViewModel.OnlineMediaReady = NodeEditorViewModel.AddInferenceWorkflow;
        LoadFileViewModel.InstantRenderRequest = HandleInstantRenderRequest;

        PromptPresetsViewModel.SetPromptAction = HandleSetPromptFromPreset;
        PromptPresetsViewModel.AppendPromptAction = HandleAppendPromptFromPreset;

        // The Customer handler is kept in a field so it can be removed from the shared view model
        // on Close or Dispose.
        _sharedViewModelPropertyChangedHandler = (_, e) =>
        {
            // Only Customer changes matter here. Other shared-view-model properties are ignored.
            if (e.PropertyName != nameof(SharedViewModel.Customer)) return;
            OnPropertyChanged(nameof(Customer));
            PromptViewModel.NotifyCanGenerateChanged();
            // The engine update is queued on the UI dispatcher and not awaited, so this handler
            // returns before engines reflect the new subscription.
            Application.Current.Dispatcher.InvokeAsync(
                () => EnginesViewModel.HandleSubscriptionChanged(Customer?.Subscription));
        };
        _sharedViewModel.PropertyChanged += _sharedViewModelPropertyChangedHandler;

        _featureFlagsPropertyChangedHandler = (_, e) =>
        {
            // Only changes to EngineOffers lead to an engine refresh, which is queued on the UI
            // dispatcher.
            if (e.PropertyName != nameof(FeatureFlagService.EngineOffers)) return;
            Application.Current.Dispatcher.InvokeAsync(
                () => EnginesViewModel.HandleEngineOffersFlagChanged());
        };
        _featureFlagService.PropertyChanged += _featureFlagsPropertyChangedHandler;

        _rendererLoadingStatePropertyChangedHandler = (_, e) =>
        {
            // Only IsLoading feeds IsAnyLoading and the generate button's enabled state.
            if (e.PropertyName != nameof(RendererLoadingState.IsLoading))
            {
                return;
            }

            OnPropertyChanged(nameof(IsAnyLoading));
            PromptViewModel.NotifyCanGenerateChanged();
        };
        _rendererLoadingState.PropertyChanged += _rendererLoadingStatePropertyChangedHandler;

        _currentMediaPropertyChangedHandler = (_, e) =>
        {
            // Only a duration change on the current media refreshes the cost estimate. Its other
            // properties are ignored.
            if (e.PropertyName != nameof(NorbeTo.Core.ImageGeneration.Models.CurrentMediaModel.DurationSeconds))
            {
                return;
            }

            PromptViewModel.RefreshCostEstimate();
        };
        _previewViewModelPropertyChangedHandler = (_, e) =>
        {
            // When the preview points at a different media object, the duration handler moves to
            // it first. Duration changes on the new media then refresh cost, and the old media no
            // longer does.
            if (e.PropertyName == nameof(PreviewViewModel.CurrentMedia))
            {
                SubscribeToCurrentMedia();
                PromptViewModel.NotifyCanGenerateChanged();
                PromptViewModel.RefreshCostEstimate();
            }

            // Visibility of ink, drawing or arrow overlays affects only whether generation is
            // allowed, not the cost, so only CanGenerate is re-evaluated.
            if (e.PropertyName is nameof(PreviewViewModel.HasVisibleInkLayerContent)
                or nameof(PreviewViewModel.HasVisibleAddedDrawingImage)
                or nameof(PreviewViewModel.HasVisibleArrowTextContent))
            {
                PromptViewModel.NotifyCanGenerateChanged();
            }

            if (e.PropertyName is nameof(PreviewViewModel.SelectedImageSourceTab)
                or nameof(PreviewViewModel.IsReferenceImagePickerAvailable)
                or nameof(PreviewViewModel.DrawingCombined))
                PromptViewModel.RefreshCostEstimate();
            // Passes the current media's node id as the drawing key. The key is null when no media
            // is shown.
            if (e.PropertyName == nameof(NorbeTo.ViewModels.Renderer.PreviewViewModel.IsSelectedAreaActive))
                OnSelectedAreaActiveChanged(PreviewViewModel.CurrentMedia?.NodeId);

            // Either dimension changing triggers a check. OnSelectedAreaBoundsChanged then ignores
            // the change unless both dimensions are set.
            if (e.PropertyName is nameof(NorbeTo.ViewModels.Renderer.PreviewViewModel.SelectedAreaPixelWidth)
                or nameof(NorbeTo.ViewModels.Renderer.PreviewViewModel.SelectedAreaPixelHeight))
                OnSelectedAreaBoundsChanged();
        };
        PreviewViewModel.PropertyChanged += _previewViewModelPropertyChangedHandler;
        PreviewViewModel.OnPainterOpened += OnPainterOpened;
        PreviewViewModel.OnPainterClosed += OnPainterClosed;
        // PropertyChanged only reports later changes, so this first call attaches to whatever
        // media the preview already holds.
        SubscribeToCurrentMedia();

        // Dispatcher.Invoke blocks the raising thread until the count has been written on the UI
        // thread.
        _unwatchedCountChangedHandler = count => Application.Current.Dispatcher.Invoke(() =>
        {
            NodeEditorViewModel.UnwatchedNodesCount = count;
        });
        _unwatchedService.UnwatchedCountChanged += _unwatchedCountChangedHandler;
        PrivateModeOn = _userPreferencesService.PrivateMode;
        // The recipient is held weakly, and these registrations are also removed explicitly by
        // UnregisterAll during cleanup. A private-mode change updates the flag and then resyncs
        // the dummy media node.
        WeakReferenceMessenger.Default.Register<PrivateModeChangedMessage>(this, (_, msg) =>
        {
            PrivateModeOn = msg.Value;
            NodeEditorViewModel.RequestDummyMediaNodeSync();
        });
        WeakReferenceMessenger.Default.Register<EngineListReloadRequestedMessage>(this, (_, _) =>
            Application.Current.Dispatcher.InvokeAsync(() => EnginesViewModel.LoadEngines()));
    }

    /// <summary>
    /// IsLoaded is set only after every await finishes, so the guard skips calls made after a
    /// completed load.
    /// </summary>
    public async Task Load()
    {
        if (IsLoaded) return;

        // Await Customer first so offer/feature flags reads are populated.
        await _sharedViewModel.Load();
        // Subscription state is applied before engines load. Presets are then loaded for whichever
        // engine is selected once LoadEngines has completed.
        await EnginesViewModel.HandleSubscriptionChanged(Customer?.Subscription);
        await EnginesViewModel.LoadEngines();
        await PromptPresetsViewModel.LoadPromptPresets(EnginesViewModel.SelectedEngine);
        IsLoaded = true;
    }

    /// <summary>
    /// Detaching before attaching keeps at most one subscription. If CurrentMedia is the same
    /// object, the handler is removed and re-added, leaving a single subscription.
    /// </summary>
    private void SubscribeToCurrentMedia()
    {
        if (_subscribedCurrentMedia != null)
            _subscribedCurrentMedia.PropertyChanged -= _currentMediaPropertyChangedHandler;

        _subscribedCurrentMedia = PreviewViewModel.CurrentMedia;

        if (_subscribedCurrentMedia != null)
            _subscribedCurrentMedia.PropertyChanged += _currentMediaPropertyChangedHandler;
    }

    /// <summary>
    /// Refreshes generation state and cost, then keeps a drawing node in step with the selection
    /// area. While the area is active, the drawing node for this key is removed. When the area is
    /// turned off, a node with the same key is added back.
    /// </summary>
    private async void OnSelectedAreaActiveChanged(Guid? drawingKey)
    {
        PromptViewModel.NotifyCanGenerateChanged();
        PromptViewModel.RefreshCostEstimate();
        if (PreviewViewModel.IsSelectedAreaActive)
            NodeEditorViewModel.DeleteNodeByPayload<DrawingNodePayload>(drawingKey);
        else
            await NodeEditorViewModel.AddDrawingMediaNode(new DrawingNodePayload { DrawingKey = drawingKey });
    }

    private void OnSelectedAreaBoundsChanged()
    {
        // Both pixel dimensions must be known and the area active. A partly set selection leaves
        // the estimate untouched.
        if (!PreviewViewModel.IsSelectedAreaActive ||
            PreviewViewModel.SelectedAreaPixelWidth is null ||
            PreviewViewModel.SelectedAreaPixelHeight is null)
        {
            return;
        }

        PromptViewModel.NotifyCanGenerateChanged();
        PromptViewModel.RefreshCostEstimate();
    }

    /// <summary>
    /// Entering the painter limits engine roles to image editor and image tool, with the given
    /// message for the others. It passes aspect_ratio to the form-definition filter, selects the
    /// editor role and adds a drawing node keyed by drawingKey.
    /// </summary>
    private async void OnPainterOpened(Guid? drawingKey)
    {
        EnginesViewModel.FilterRoles([EngineRole.ImageEditor, EngineRole.ImageTool], "This option is not available in Draw mode.");
        EnginesViewModel.FilterUiFormDefinitions(["aspect_ratio"]);
        EnginesViewModel.SelectedRole = EngineRole.ImageEditor;
        PromptViewModel.NotifyCanGenerateChanged();
        await NodeEditorViewModel.AddDrawingMediaNode(new DrawingNodePayload { DrawingKey = drawingKey });
    }

    /// <summary>
    /// Calling the filters with no arguments reverts the painter's restrictions. The engine is then
    /// picked from the current media's kind, and the drawing node added on open is deleted by the
    /// same key.
    /// </summary>
    private void OnPainterClosed(Guid? drawingKey)
    {
        EnginesViewModel.FilterRoles();
        EnginesViewModel.FilterUiFormDefinitions();
        EnginesViewModel.SetEngineFromLastInputMediaKind(PreviewViewModel.CurrentMedia?.MediaKind);
        PromptViewModel.NotifyCanGenerateChanged();
        NodeEditorViewModel.DeleteNodeByPayload<DrawingNodePayload>(drawingKey);
    }

    /// <summary>
    /// The node editor is disabled for the whole request. The finally block re-enables it on every
    /// exit, including the three early returns and any exception.
    /// </summary>
    public async Task HandleInstantRenderRequest(InstantRenderRequestModel model)
    {
        NodeEditorViewModel.IsEnabled = false;

        try
        {
            // The engine is looked up by Id among the loaded engines. A missing engine or a locked
            // one stops the request with a caution message.
            var engine = EnginesViewModel.Engines.FirstOrDefault(e => e.Id == model.EngineId);
            if (engine is null)
            {
                _snackbarService.Caution("Cannot generate", "Engine not found");
                return;
            }

            if (engine.IsLocked)
            {
                _snackbarService.Caution("Cannot generate", engine.DisplayedLockedReason);
                return;
            }

            // The source node, prompt, role and engine are pushed into the shared view models
            // before the dummy node is built from the source node.
            model.SourceNode.IsSelected = true;

            PromptViewModel.Prompt = model.Prompt;
            EnginesViewModel.SelectedRole = engine.Role;
            EnginesViewModel.SelectedEngine = engine;

            var dummyNode = await NodeEditorViewModel.AddOrUpdateDummyMediaNode(model.SourceNode, engine.Role,
                engine.InputMediaKind);
            // A null dummy node is treated as no usable media selected.
            if (dummyNode is null)
            {
                _snackbarService.Caution("Cannot generate", "Please select some media");
                return;
            }
            
            // Option args come from the options view model. Without one, an empty case-insensitive
            // dictionary is used, so a key such as "Seed" would match "seed".
            var instantRenderModel = new InstantRenderModel(
                model,
                dummyNode,
                engine.OutputMediaKind,
                engine.InputMediaKind,
                EnginesViewModel.OptionsViewModel?.BuildArgs()
                ?? new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.OrdinalIgnoreCase));

            await _generationStartService.InstantRender(instantRenderModel); 
        }
        finally
        {
            NodeEditorViewModel.IsEnabled = true;
        }
    }
    
    /// <summary>
    /// False only after UnregisterSubscriptions has run.
    /// </summary>
    private bool CanOpenScreenRecorder() => !_isDisposed;

    /// <summary>
    /// The RelayCommand attribute generates RecordEntireWindowCommand, whose CanExecute uses
    /// CanOpenScreenRecorder.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenScreenRecorder))]
    private void RecordEntireWindow()
    {
        RequestScreenRecording(ScreenCaptureMode.EntireWindow);
    }

    [RelayCommand(CanExecute = nameof(CanOpenScreenRecorder))]
    private void RecordSingleApp()
    {
        RequestScreenRecording(ScreenCaptureMode.SingleApp);
    }

    private void RequestScreenRecording(ScreenCaptureMode mode)
    {
        // Execute can be invoked without a prior CanExecute query, so the flag is checked again
        // before the request is sent.
        if (!CanOpenScreenRecorder()) return;
        WeakReferenceMessenger.Default.Send(new ScreenRecordingRequestedMessage(mode));
    }

    [RelayCommand]
    private void OpenAiChat(string? prompt)
    {
        // Requires a subscription that reports itself valid. Otherwise an info dialog is shown
        // without being awaited, and no window opens.
        if (Customer?.Subscription is null || !Customer.Subscription.HasValidSubscription)
        {
            _dialogManager.ShowInfoIconAsync("Unlock AI Chat",
                "AI Chat is available with an active subscription. Upgrade to continue.", SymbolRegular.LockClosed24, true);
            return;
        }
        _windowService.ShowSingleWindow<WebWindow>(
            "https://web.example/00000000-0000-0000-0000-000000000000");
    }

    /// <summary>
    /// Presets follow the new engine first. With no selected engine, the dummy node update is
    /// skipped, but the prompt is still told the engine changed.
    /// </summary>
    private async Task HandleEngineChanged(ClientInferenceEngineResponse? value)
    {
        PromptPresetsViewModel.SetSelectedEngine(value);

        if (EnginesViewModel.SelectedEngine is null)
        {
            PromptViewModel.NotifyEngineChanged();
            return;
        }

        await NodeEditorViewModel.AddOrUpdateDummyMediaNode(NodeEditorViewModel.SelectedNode,
            EnginesViewModel.SelectedEngine.Role, EnginesViewModel.SelectedEngine.InputMediaKind);
        PromptViewModel.NotifyEngineChanged();
    }

    /// <summary>
    /// A change in option values resyncs the dummy node and recomputes the cost.
    /// </summary>
    private void HandleOptionsValuesChanged()
    {
        NodeEditorViewModel.RequestDummyMediaNodeSync();
        PromptViewModel.UpdateCostEstimate();
    }

    private void HandleSetPromptFromPreset(string promptContent) => ApplyPromptPreset(promptContent);

    private void HandleAppendPromptFromPreset(string promptContent) => ApplyPromptPreset(promptContent, append: true);

    /// <summary>
    /// Templates with parameters open a fill window. Its result is applied on close only if WasUsed
    /// is set, and the append choice is captured by the Closed handler. Plain presets are parsed
    /// and applied at once.
    /// </summary>
    private void ApplyPromptPreset(string promptContent, bool append = false)
    {
        if (PromptTemplateParser.HasParameters(promptContent))
        {
            var window = _windowService.ShowSingleWindow<PromptFillWindow>(
                new PromptFillViewModel.Params { PromptTemplate = promptContent });
            window.ViewModel.Load(promptContent);
            window.Closed += (_, _) =>
            {
                if (window.ViewModel.WasUsed)
                    ApplyPrompt(window.ViewModel.FilledPrompt, append);
            };
            return;
        }

        ApplyPrompt(PromptTemplateParser.ParseDefinition(promptContent).Content, append);
    }

    /// <summary>
    /// Content that is empty after trimming leaves the prompt unchanged. Replace mode, or an empty
    /// current prompt, sets the prompt directly.
    /// </summary>
    private void ApplyPrompt(string promptContent, bool append = false)
    {
        var content = promptContent.Trim();
        if (string.IsNullOrEmpty(content)) return;

        if (!append || string.IsNullOrWhiteSpace(PromptViewModel.Prompt))
        {
            PromptViewModel.Prompt = content;
            return;
        }

        var existing = PromptViewModel.Prompt.TrimEnd();
        // A case-insensitive containment check avoids duplicates. For example, appending "AT
        // NIGHT" to "A red car at night" changes nothing.
        if (existing.Contains(content, StringComparison.OrdinalIgnoreCase))
            return;

        // "A red car" plus "at night" gives "A red car. at night". "A red car." plus the same
        // gives "A red car. at night".
        var separator = existing.EndsWith(".", StringComparison.Ordinal) ? " " : ". ";
        PromptViewModel.Prompt = existing + separator + content;
    }

    [RelayCommand]
    private void ToggleToolsPanel()
    {
        IsToolsPanelVisible = !IsToolsPanelVisible;
    }

    [RelayCommand]
    private void SwapTwoControls()
    {
        // The selected node is captured before the swap message, so the zoom targets the node
        // selected before the layout changes.
        var selectedNode = NodeEditorViewModel.SelectedNode;
        WeakReferenceMessenger.Default.Send(new SwapRendererLayoutMessage());
        if (selectedNode is null) return;
        // Background priority runs the zoom after higher-priority layout and render work already
        // queued. Invoke waits until the zoom has been started.
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            EditorApi.Instance.ZoomToNode(
                selectedNode.Id, 
                targetScale: 0.8,
                padding: 20,
                durationMs: 400);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Close and Dispose share the same cleanup, and both also close LoadFileViewModel before the
    /// base call.
    /// </summary>
    public override void Close()
    {
        UnregisterSubscriptions();
        LoadFileViewModel.Close();
        base.Close();
    }

    public override void Dispose()
    {
        UnregisterSubscriptions();
        LoadFileViewModel.Close();
        base.Dispose();
    }
    
    private void UnregisterSubscriptions()
    {
        // Messenger unregistration sits before the flag check, so it runs on every call.
        WeakReferenceMessenger.Default.UnregisterAll(this);

        if (_isDisposed) return;
        _isDisposed = true;

        // Re-queries CanExecute so controls bound to the recording commands become disabled once
        // _isDisposed is true.
        RecordEntireWindowCommand.NotifyCanExecuteChanged();
        RecordSingleAppCommand.NotifyCanExecuteChanged();
        _rendererLoadingState.PropertyChanged -= _rendererLoadingStatePropertyChangedHandler;
        PreviewViewModel.PropertyChanged -= _previewViewModelPropertyChangedHandler;
        PreviewViewModel.OnPainterOpened -= OnPainterOpened;
        PreviewViewModel.OnPainterClosed -= OnPainterClosed;
        if (_subscribedCurrentMedia is not null)
            _subscribedCurrentMedia.PropertyChanged -= _currentMediaPropertyChangedHandler;
        _unwatchedService.UnwatchedCountChanged -= _unwatchedCountChangedHandler;
        _featureFlagService.PropertyChanged -= _featureFlagsPropertyChangedHandler;
        _sharedViewModel.PropertyChanged -= _sharedViewModelPropertyChangedHandler;
    }
}
