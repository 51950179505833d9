/*
 * Keeps the render prompt, the server's cost estimate and the Generate command's enabled state in
 * step. Prompt and visibility changes are pushed into the shared RendererPromptState, which in
 * turn receives callbacks to set the prompt, refresh the cost or invalidate it. Each change that
 * can affect generation ends in NotifyCanGenerateChanged, which makes the command re-run
 * CanGenerate. CanGenerate hands all state to GenerationNodeStartService and stores its tooltip.
 * Generate renders either the active painter selection through GenerationPainterStartService or a
 * node through a dummy media node.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Domain.Generation.Enums;
using NorbeTo.Services.Generation;
using NorbeTo.ViewModels.Renderer.Models;
using NorbeTo.ViewModels.Renderer.Nodes;

namespace NorbeTo.ViewModels.Renderer;

/// <summary>
/// The renderer's prompt: its text, the cost estimate of the selected engine with its options,
/// and the Generate command, which starts a render from the selected (or best candidate) node.
/// </summary>
public partial class PromptViewModel : ViewModelBase
{
    private readonly EnginesViewModel _enginesViewModel;
    private readonly NodeEditorViewModel _nodeEditorViewModel;
    private readonly PreviewViewModel _previewViewModel;
    private readonly GenerationNodeStartService _generationNodeStartService;
    private readonly GenerationPainterStartService _generationPainterStartService;
    private readonly ServerHttpClient _serverHttpClient;
    private readonly RendererPromptState _rendererPromptState;
    /// <summary>
    /// Raised by each UpdateCostEstimate. An answer writes state only if no later request has
    /// started: if request 3 is still pending when 4 begins, the answer to 3 is dropped.
    /// </summary>
    private int _costRequestVersion;

    /// <summary>
    /// The toolkit generates a Prompt property and the OnPromptChanged hook below from this field,
    /// as it does for the other marked fields.
    /// </summary>
    [ObservableProperty]
    private string? _prompt;

    [ObservableProperty]
    private bool _isPromptVisible = true;

    [ObservableProperty]
    private bool _isPromptRequired = true;

    [ObservableProperty]
    private bool _isCostLoading;

    /// <summary>
    /// Starts true, so the estimate counts as stale until a request succeeds.
    /// </summary>
    [ObservableProperty]
    private bool _isCostDirty = true;

    [ObservableProperty]
    private CostResponse? _cost;

    [ObservableProperty]
    private string? _costEstimateError;

    [ObservableProperty]
    private bool _isGenerationLoading;

    [ObservableProperty]
    private string? _generateToolTip;

    public PromptViewModel(
        EnginesViewModel enginesViewModel,
        NodeEditorViewModel nodeEditorViewModel,
        PreviewViewModel previewViewModel,
        GenerationNodeStartService generationNodeStartService,
        GenerationPainterStartService generationPainterStartService,
        ServerHttpClient serverHttpClient,
        RendererPromptState rendererPromptState)
    {
        _enginesViewModel = enginesViewModel ?? throw new ArgumentNullException(nameof(enginesViewModel));
        _nodeEditorViewModel = nodeEditorViewModel ?? throw new ArgumentNullException(nameof(nodeEditorViewModel));
        _previewViewModel = previewViewModel ?? throw new ArgumentNullException(nameof(previewViewModel));
        _generationNodeStartService = generationNodeStartService ?? throw new ArgumentNullException(nameof(generationNodeStartService));
        _generationPainterStartService = generationPainterStartService ?? throw new ArgumentNullException(nameof(generationPainterStartService));
        _serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
        _rendererPromptState = rendererPromptState ?? throw new ArgumentNullException(nameof(rendererPromptState));

        // The shared state starts with this view model's initial visibility;
        // OnIsPromptVisibleChanged keeps it current afterwards.
        _rendererPromptState.IsPromptVisible = IsPromptVisible;
        _rendererPromptState.SetPrompt = prompt => Prompt = prompt;
        // Both arguments are ignored; any caller just triggers a fresh request.
        _rendererPromptState.RefreshCostEstimate = (_, _) => RefreshCostEstimate();
        // Marks the cost stale and records an error without contacting the server.
        _rendererPromptState.InvalidateCost = error =>
        {
            IsCostDirty = true;
            CostEstimateError = error;
            NotifyCanGenerateChanged();
        };
    }

    /// <summary>
    /// With no estimate yet, credits are not treated as lacking.
    /// </summary>
    public bool HasEnoughCredits => Cost?.HasEnoughCredits ?? true;

    /// <summary>
    /// "0.##" drops trailing zeros: 1.5 shows "1.5 credits" and 2 shows "2 credits".
    /// </summary>
    public string CostText => Cost is null ? string.Empty : $"{Cost.Cost:0.##} credits";

    /// <summary>
    /// An arrow with text drawn on the Draw tab goes with the request, as the painter resolves it.
    /// </summary>
    private List<GenerationInstruction> Instructions =>
        _previewViewModel.IsDrawTabActive && _previewViewModel.HasVisibleArrowTextContent
            ? [GenerationInstruction.ArrowWithText]
            : [];

    /// <summary>
    /// Each edit reaches the shared state, asks the node editor to resync its dummy media node and
    /// re-checks whether Generate is allowed.
    /// </summary>
    partial void OnPromptChanged(string? value)
    {
        _rendererPromptState.Prompt = value;
        _nodeEditorViewModel.RequestDummyMediaNodeSync();
        NotifyCanGenerateChanged();
    }

    partial void OnIsPromptVisibleChanged(bool value) => _rendererPromptState.IsPromptVisible = value;

    /// <summary>
    /// The generated setter raises a change only for Cost itself, so the two properties derived
    /// from it are announced here.
    /// </summary>
    partial void OnCostChanged(CostResponse? value)
    {
        OnPropertyChanged(nameof(HasEnoughCredits));
        OnPropertyChanged(nameof(CostText));
    }

    /// <summary>
    /// The prompt field follows the role of the newly selected engine, and its cost is asked anew.
    /// </summary>
    public void NotifyEngineChanged()
    {
        // With no engine selected, the role passed on is null.
        var role = _enginesViewModel.SelectedEngine?.Role;
        IsPromptVisible = _generationNodeStartService.IsPromptVisible(role);
        IsPromptRequired = _generationNodeStartService.IsPromptRequired(role);
        RefreshCostEstimate();
    }

    public void NotifyCanGenerateChanged()
    {
        // The command calls CanGenerate again, which also refreshes GenerateToolTip.
        GenerateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Marks the estimate stale (Generate waits for it) and asks the server again.
    /// </summary>
    public void RefreshCostEstimate()
    {
        // Set before the request starts, so Generate sees a stale estimate during the wait.
        IsCostDirty = true;
        NotifyCanGenerateChanged();
        // Not awaited: this returns at once, and the answer is applied later by
        // UpdateCostEstimate.
        _ = UpdateCostEstimate();
    }

    public async Task UpdateCostEstimate()
    {
        var engine = _enginesViewModel.SelectedEngine;
        // Raised even without an engine, so a pending answer for an earlier engine is dropped.
        var version = ++_costRequestVersion;
        if (engine is null)
        {
            // Without an engine the cost is cleared and loading ends; IsCostDirty is left
            // unchanged.
            Cost = null;
            IsCostLoading = false;
            NotifyCanGenerateChanged();
            return;
        }

        IsCostLoading = true;
        NotifyCanGenerateChanged();
        // Options without a view model are sent as empty args; the count of additional images is
        // sent along.
        var result = await _serverHttpClient.CheckCost(new CostRequest
        {
            EngineId = engine.Id,
            Args = _enginesViewModel.OptionsViewModel?.BuildArgs() ?? [],
            InputMediaKind = engine.InputMediaKind,
            AdditionalMediaCount = _enginesViewModel.AdditionalImages.Count
        });

        // An answer to an older request is dropped; the latest request decides.
        if (version != _costRequestVersion)
            return;

        // Success stores the cost and clears the error and the stale flag; failure clears the
        // cost, keeps the error and leaves the estimate stale.
        IsCostLoading = false;
        Cost = result.Succeeded ? result.Value : null;
        CostEstimateError = result.Succeeded ? null : result.Error;
        IsCostDirty = !result.Succeeded;
        NotifyCanGenerateChanged();
    }

    /// <summary>
    /// The source node falls back to the best render candidate, the same fallback Generate uses, so
    /// the check and the render look at one node.
    /// </summary>
    private bool CanGenerate()
    {
        var canGenerate = _generationNodeStartService.CanGenerate(
            _enginesViewModel.SelectedEngine,
            _nodeEditorViewModel.SelectedNode ?? _nodeEditorViewModel.FindBestRenderCandidateSourceNode(),
            Prompt,
            Instructions,
            IsCostLoading,
            IsCostDirty,
            Cost,
            CostEstimateError,
            IsGenerationLoading,
            _previewViewModel.SelectedImageSourceTab,
            _previewViewModel.HasVisibleInkLayerContent,
            _previewViewModel.HasVisibleAddedDrawingImage,
            _previewViewModel.HasVisibleArrowTextContent,
            _previewViewModel.IsSelectedAreaActive,
            out var tooltip);

        // Each evaluation replaces the tooltip with the service's latest reason.
        GenerateToolTip = tooltip;
        return canGenerate;
    }

    /// <summary>
    /// The toolkit turns this into GenerateCommand, which is enabled by CanGenerate.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task Generate()
    {
        // A missing engine returns before the loading flag is raised.
        var engine = _enginesViewModel.SelectedEngine;
        if (engine is null)
            return;

        // Raised before any await, so CanGenerate disables the command while this runs.
        IsGenerationLoading = true;
        NotifyCanGenerateChanged();
        try
        {
            // An active painter selection is generated into its own painter layer, not a node.
            if (_previewViewModel.IsSelectedAreaActive && _previewViewModel.AiGenerateSelectionAsync is { } aiGenerateSelection)
            {
                // A null selection renders nothing; the method still returns, and finally clears
                // the flag.
                var selection = await aiGenerateSelection();
                if (selection is not null)
                    await _generationPainterStartService.RenderPainterSelection(selection, engine, Prompt, IsPromptVisible,
                        Instructions, _enginesViewModel.OptionsViewModel?.BuildArgs() ?? [], null);
                return;
            }

            // A pending drawing is rendered first and sent with the request as DrawingCombined.
            var drawing = await _nodeEditorViewModel.RenderDirtyDrawingIfActiveAsync();
            var source = _nodeEditorViewModel.SelectedNode ?? _nodeEditorViewModel.FindBestRenderCandidateSourceNode();
            // Without a dummy node nothing is rendered.
            var dummyNode = await _nodeEditorViewModel.AcquireDummyMediaNodeForGeneration(source, engine.Role, engine.InputMediaKind);
            if (dummyNode is null)
                return;

            // DrawingKey is the node id of the media shown in the preview, or null when there is
            // none.
            await _generationNodeStartService.Render(new RenderModel
            {
                Engine = engine,
                Prompt = Prompt,
                IsPromptVisible = IsPromptVisible,
                Instructions = Instructions,
                SelectedNode = source!,
                DummyMediaNode = dummyNode,
                Args = _enginesViewModel.OptionsViewModel?.BuildArgs() ?? [],
                DrawingCombined = drawing,
                DrawingKey = _previewViewModel.CurrentMedia?.NodeId
            });
        }
        finally
        {
            // Runs on success, early return and exception alike, so the command never stays
            // disabled by this flag.
            IsGenerationLoading = false;
            NotifyCanGenerateChanged();
        }
    }
}
