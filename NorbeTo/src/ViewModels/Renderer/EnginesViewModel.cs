using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Core.ClientConfiguration.Enums;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.FeatureFlags;
using NorbeTo.Core.Payments.Customers;
using NorbeTo.Domain;
using Options.Wpf.Abstractions;
using Options.Wpf.Definitions;
using Options.Wpf.Definitions.Fields;
using Options.Wpf.ViewModels;
using Options.Wpf.ViewModels.Fields;
using ImagesListItem = Options.Wpf.ViewModels.Fields.ImagesListItem;
using Wpf.Ui;

namespace NorbeTo.ViewModels.Renderer;

/// <summary>
/// View model that exposes available rendering engines and the currently selected one.
/// </summary>
public partial class EnginesViewModel : ViewModelBase
{
    private readonly ServerHttpClient _serverHttpClient;
    private readonly ISnackbarService _snackbarService;
    private readonly IOptionsPanelViewModelFactory _optionsPanelViewModelFactory;
    private readonly FeatureFlagService _featureFlagService;
    private readonly Dictionary<Guid, FormDefinition> _allUiFormDefinitions = new();
    private readonly SemaphoreSlim _loadEnginesLock = new(1, 1);
    private List<EngineRole> _rolesAvailable = new();
    private List<EngineRole>? _roleFilter;
    private string? _roleFilterTooltip;
    private IEnumerable<string>? _hiddenFormKeys;
    private SubscriptionDto? _subscription;
    private EngineListInputs? _loadedFor;
    private bool _updatingRoles;

    /// <summary>
    /// All available engines.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EnginesForSelectedRole))]
    private ObservableCollection<ClientInferenceEngineResponse> _engines = [];

    public EnginesViewModel(
        ServerHttpClient serverHttpClient,
        ISnackbarService snackbarService,
        IOptionsPanelViewModelFactory optionsPanelViewModelFactory,
        FeatureFlagService featureFlagService)
    {
        _serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
        _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
        _optionsPanelViewModelFactory = optionsPanelViewModelFactory ?? throw new ArgumentNullException(nameof(optionsPanelViewModelFactory));
        _featureFlagService = featureFlagService ?? throw new ArgumentNullException(nameof(featureFlagService));
    }

    /// <summary>
    /// Roles of the selected category, each flagged with whether it has a visible engine.
    /// Refreshed whenever the engine list or the selected category changes.
    /// </summary>
    public ObservableCollection<EngineRoleOption> VisibleRoles { get; } = [];

    /// <summary>
    /// Engine categories offered in the UI: image, video and 3D always, the others only when an available role belongs to them.
    /// </summary>
    public ObservableCollection<EngineCategoryOption> VisibleCategories { get; } = [];

    /// <summary>
    /// Callback invoked after a new engine is chosen.
    /// Paired with <see cref="SelectedEngine"/>'s generated setter which fires it on change.
    /// </summary>
    public Func<ClientInferenceEngineResponse, Task>? SelectedEngineChanged { get; set; }

    /// <summary>
    /// Callback invoked after a new form definition is set.
    /// Paired with <see cref="CurrentFormDefinition"/>'s generated setter which fires it on change.
    /// </summary>
    public Action? CurrentFormDefinitionChanged { get; set; }

    /// <summary>
    /// Callback invoked after option values change.
    /// </summary>
    public Action? OptionsValuesChanged { get; set; }

    /// <summary>
    /// Selected engine, which overrides the default engine for the role if set.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LockedEngineForSelectedRole))]
    private ClientInferenceEngineResponse? _selectedEngine;

    /// <summary>
    /// Current form definition, which is generated based on the selected engine.
    /// </summary>
    [ObservableProperty]
    private FormDefinition? _currentFormDefinition;

    /// <summary>
    /// Last video input media kind engine.
    /// </summary>
    [ObservableProperty]
    private ClientInferenceEngineResponse? _lastVideoInputMediaKindEngine;

    /// <summary>
    /// Last image input media kind engine.
    /// </summary>
    [ObservableProperty]
    private ClientInferenceEngineResponse? _lastImageInputMediaKindEngine;

    /// <summary>
    /// Last text input media kind engine.
    /// </summary>
    [ObservableProperty]
    private ClientInferenceEngineResponse? _lastTextInputMediaKindEngine;

    /// <summary>
    /// Options view model for the selected engine.
    /// </summary>
    [ObservableProperty]
    private OptionsPanelViewModel? _optionsViewModel;

    /// <summary>
    /// Additional images max files.
    /// </summary>
    [ObservableProperty]
    private int _additionalImagesMaxFiles;

    /// <summary>
    /// Additional media kind.
    /// </summary>
    [ObservableProperty]
    private MediaKind _additionalMediaKind;

    /// <summary>
    /// Additional images shown in the UI, if any.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ImagesListItem> _additionalImages = [];

    /// <summary>
    /// Role used for filtering server registry entries for the UI.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EnginesForSelectedRole)), NotifyPropertyChangedFor(nameof(SelectedCategory)), NotifyPropertyChangedFor(nameof(LockedEngineForSelectedRole))]
    private EngineRole? _selectedRole;

    /// <summary>
    /// Selects the nearest visible role in a render category.
    /// </summary>
    [RelayCommand]
    private void SelectCategory(EngineCategory category)
    {
        // Choosing the category that is already active does nothing, which keeps the current role.
        if (category == SelectedCategory) return;

        var role = _rolesAvailable
            .Where(role => EngineCategory.FromRole(role) == category)
            .Cast<EngineRole?>()
            .FirstOrDefault(role => Engines.Any(engine => engine.Role == role && engine.IsVisible));
        // When no role in the category has a visible engine, the selection stays as it was.
        if (role is not null) SelectedRole = role;
    }

    /// <summary>
    /// Engines filtered to the user's currently selected role.
    /// </summary>
    public IEnumerable<ClientInferenceEngineResponse> EnginesForSelectedRole =>
        Engines.Where(e => e.Role == SelectedRole);

    /// <summary>
    /// The locked engine of the selected role, shown only while no engine is selected.
    /// </summary>
    public ClientInferenceEngineResponse? LockedEngineForSelectedRole =>
        SelectedEngine is not null
            ? null
            : EnginesForSelectedRole.FirstOrDefault(e => e.IsLocked);

    /// <summary>
    /// Render category of the selected role; Image when no role is selected.
    /// </summary>
    public EngineCategory SelectedCategory => SelectedRole is { } role ? EngineCategory.FromRole(role) : EngineCategory.Image;

    /// <summary>
    /// Makes the client load engines from the server.
    /// </summary>
    public Task LoadEngines() => LoadEngines(false);

    private async Task LoadEngines(bool onlyIfStale)
    {
        // Serializes concurrent reloads so the body never runs twice at once.
        await _loadEnginesLock.WaitAsync();
        try
        {
            var inputs = CurrentInputs;
            // For the change handlers: nothing has loaded yet (_loadedFor is null), or the inputs
            // are unchanged, so no reload is needed. An explicit LoadEngines() passes false and
            // always fetches.
            if (onlyIfStale && (_loadedFor is null || _loadedFor == inputs)) return;

            var result = inputs.EngineOffers
                ? await _serverHttpClient.GetClientEnginesV3()
                : await _serverHttpClient.GetClientEngines();
            // A failed call and an empty list are both treated as errors. The current engines stay
            // in place and _loadedFor is left alone, so a later change can retry.
            if (!result.Succeeded || result.Value is not { Count: > 0 })
            {
                _snackbarService.Caution("Engines", "Cannot load engines configuration");
                return;
            }

            ReplaceEngines(result.Value);
            // Recorded only after a successful replace, so a failed fetch never counts as loaded.
            _loadedFor = inputs;
        }
        finally
        {
            _loadEnginesLock.Release();
        }
    }

    /// <summary>
    /// Rebuilds the engine list from a fresh server response and carries the user's choices across.
    /// The caller holds _loadEnginesLock. The order matters: the old free set and the old selection
    /// are captured before the rebuild clears them, and the per-media-kind memories are restored
    /// before the role is chosen.
    /// </summary>
    private void ReplaceEngines(IEnumerable<ClientInferenceEngineResponse> engines)
    {
        // Capture before replacing: an engine that has just become free takes over as the default.
        var wasFree = Engines.Where(e => e.IsFree).Select(e => e.Id).ToHashSet();
        var previousRole = SelectedRole;

        var pick = SelectedEngine; // restored after the engine list is rebuilt
        RebuildEngineList(engines);
        // Keeps the previous pick when it still exists and is unlocked, otherwise falls back to
        // the new default. The exception is a default that is free now but was not free before.
        // That engine replaces the pick even if the pick is still valid, so a newly free engine
        // gets offered.
        ClientInferenceEngineResponse? PreserveOrDefault(ClientInferenceEngineResponse? pick, ClientInferenceEngineResponse? newDefault) =>
            newDefault is not { IsFree: true } || wasFree.Contains(newDefault.Id)
                ? Engines.FirstOrDefault(e => e.Id == pick?.Id && !e.IsLocked) ?? newDefault
                : newDefault;
        LastVideoInputMediaKindEngine = PreserveOrDefault(LastVideoInputMediaKindEngine, GetDefaultEngineForInputMediaKind(MediaKind.Video));
        LastImageInputMediaKindEngine = PreserveOrDefault(LastImageInputMediaKindEngine, GetDefaultEngineForInputMediaKind(MediaKind.Image));
        LastTextInputMediaKindEngine = PreserveOrDefault(LastTextInputMediaKindEngine, GetDefaultEngineForInputMediaKind(MediaKind.Text));

        var visibleRoles = _rolesAvailable
            .Where(role => Engines.Any(engine => engine.Role == role && engine.IsVisible))
            .ToList();
        // The previous role wins if it still has a visible engine. After that comes ImageEditor, then
        // the first visible role in enum order. With no visible role at all, the selection becomes
        // null.
        SelectedRole = previousRole is not null && visibleRoles.Contains(previousRole.Value)
            ? previousRole
            : visibleRoles.Contains(EngineRole.ImageEditor)
                ? EngineRole.ImageEditor
                : visibleRoles.Cast<EngineRole?>().FirstOrDefault();
        RefreshVisibleRoles();
        RefreshCategoryStates();
        // The old pick is kept only if it belongs to the role chosen above. A pick from another
        // role would leave the engine and the role out of step.
        SelectedEngine = PreserveOrDefault(pick?.Role == SelectedRole ? pick : null, DefaultEngineForSelectedRole());
    }


    /// <summary>
    /// Also re-applies the stored role filter and hidden form keys. A server reload would otherwise
    /// make every engine visible again and bring back every form field.
    /// </summary>
    private void RebuildEngineList(IEnumerable<ClientInferenceEngineResponse> engines)
    {
        Engines.Clear();
        _allUiFormDefinitions.Clear();
        _rolesAvailable.Clear();
        // Recommended engines come first, then the rest by name. SelectCategory and the role lists
        // pick the first match, so this order decides which one wins.
        foreach (var engine in engines.OrderByDescending(e => e.IsRecommended).ThenBy(e => e.Name))
        {
            Engines.Add(engine);
            if (engine.UiFormDefinition is not null)
                _allUiFormDefinitions[engine.Id] = engine.UiFormDefinition;
        }
        foreach (var role in Engines.Select(e => e.Role).Distinct().OrderBy(r => r))
            _rolesAvailable.Add(role);
        VisibleCategories.Clear();
        // Image, Video and 3D always get a tab, even when they have no engines, in which case they
        // are disabled. Other categories appear only when an available role maps to them.
        foreach (var category in EngineCategory.All.Where(category =>
                     category == EngineCategory.Image
                     || category == EngineCategory.Video
                     || category == EngineCategory.Model3d
                     || _rolesAvailable.Any(role => EngineCategory.FromRole(role) == category)))
            VisibleCategories.Add(new EngineCategoryOption(category));

        RefreshVisibleRoles();
        FilterRoles(_roleFilter, _roleFilterTooltip);
        FilterUiFormDefinitions(_hiddenFormKeys);

        OnPropertyChanged(nameof(EnginesForSelectedRole));
        OnPropertyChanged(nameof(LockedEngineForSelectedRole));
    }

    /// <summary>
    /// Shows only the engines of the given roles; the rest stay in <see cref="Engines"/>
    /// but are marked hidden with the given tooltip.
    /// </summary>
    public void FilterRoles(List<EngineRole>? engineRoles = null, string? disabledTooltip = null)
    {
        _roleFilter = engineRoles;
        _roleFilterTooltip = disabledTooltip;
        var hasFilter = engineRoles != null;
        var allowedRoles = hasFilter ? engineRoles!.ToHashSet() : null;
        foreach (var engine in Engines)
        {
            // A null list means no filter and every engine shown. An empty list hides every
            // engine.
            engine.IsVisible = allowedRoles == null || allowedRoles.Contains(engine.Role);
            engine.DisabledTooltip = engine.IsVisible ? null : disabledTooltip;
        }
        // Only roles of the selected category live in VisibleRoles. Roles in other categories get
        // their flags when RefreshVisibleRoles rebuilds the list.
        foreach (var role in VisibleRoles)
        {
            role.IsVisible = Engines.Any(engine => engine.Role == role.Role && engine.IsVisible);
            role.DisabledTooltip = role.IsVisible ? null : disabledTooltip;
        }
        RefreshCategoryStates();
        OnPropertyChanged(nameof(EnginesForSelectedRole));
    }
    
    /// <summary>
    /// Rebuilds <see cref="VisibleRoles"/> from the roles of the selected category, if they changed,
    /// and restores the selected role without triggering the role change handling.
    /// </summary>
    private void RefreshVisibleRoles()
    {
        var visibleRoles = _rolesAvailable
            .Where(role => EngineCategory.FromRole(role) == SelectedCategory)
            .ToList();

        // Skips the rebuild when the role sequence is unchanged. Clearing the collection would
        // reset a bound selection and fire role changes for nothing.
        if (VisibleRoles.Select(option => option.Role).SequenceEqual(visibleRoles)) return;
        var selectedRole = SelectedRole;
        // Saves the old flag rather than forcing it to false afterwards, because this method can
        // run while an outer update is already in progress.
        var updatingRoles = _updatingRoles;
        _updatingRoles = true;
        try
        {
            VisibleRoles.Clear();
            foreach (var role in visibleRoles)
            {
                var visible = Engines.Any(engine => engine.Role == role && engine.IsVisible);
                VisibleRoles.Add(new EngineRoleOption(role)
                {
                    IsVisible = visible,
                    DisabledTooltip = visible ? null : _roleFilterTooltip
                });
            }
            // Clearing the bound collection can null out SelectedRole through the binding, so it
            // is restored while _updatingRoles suppresses OnSelectedRoleChanged.
            SelectedRole = selectedRole;
        }
        finally
        {
            _updatingRoles = updatingRoles;
        }
    }

    private void RefreshCategoryStates()
    {
        foreach (var option in VisibleCategories)
        {
            option.IsSelected = option.Category == SelectedCategory;
            option.IsEnabled = Engines.Any(engine => engine.IsVisible && EngineCategory.FromRole(engine.Role) == option.Category);
            // The filter tooltip takes priority over the generic message, since it explains why
            // roles were hidden.
            option.DisabledTooltip = option.IsEnabled ? null : _roleFilterTooltip ?? "No engines available in this category.";
        }
    }

    /// <summary>
    /// Hides the named form fields from every engine's form definition.
    /// The original definitions are kept, so the filter can be changed later.
    /// </summary>
    public void FilterUiFormDefinitions(IEnumerable<string>? hiddenKeys = null)
    {
        _hiddenFormKeys = hiddenKeys;
        var keysToHide = hiddenKeys?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var engine in Engines)
        {
            if (!_allUiFormDefinitions.TryGetValue(engine.Id, out var source)) continue;
            // Starts from the stored original every time, so keys hidden by an earlier call come
            // back when they are no longer listed.
            engine.UiFormDefinition = source;
            // Key matching ignores case. A null or empty key set leaves the original definition in
            // place.
            if (keysToHide is { Count: > 0 })
                engine.UiFormDefinition = new FormDefinition { Fields = source.Fields.Where(field => !keysToHide.Contains(field.Key)).ToList() };
        }
        // Reassigning rebuilds the options panel even when the selected engine is unchanged.
        CurrentFormDefinition = SelectedEngine?.UiFormDefinition;
    }

    public void SetEngineFromLastInputMediaKind(MediaKind? inputMediaKind)
    {
        if (inputMediaKind is null) return;

        var engine = inputMediaKind switch
        {
            MediaKind.Image => LastImageInputMediaKindEngine,
            MediaKind.Video => LastVideoInputMediaKindEngine,
            MediaKind.Text => LastTextInputMediaKindEngine,
            _ => null
        };

        if (engine is null) return;
        // The remembered engine may no longer be in the engine list.
        if (!Engines.Any(e => e.Id == engine.Id)) return;
        // The role is set first. Its change handler picks the role's default engine, which the
        // next line then overrides.
        SelectedRole = engine.Role;
        SelectedEngine = engine;
    }

    /// <summary>A new subscription can change which engines are unlocked.</summary>
    public Task HandleSubscriptionChanged(SubscriptionDto? subscription)
    {
        _subscription = subscription;
        return LoadEngines(true);
    }

    /// <summary>Turning engine offers on/off changes which engine list is served.</summary>
    public Task HandleEngineOffersFlagChanged() => LoadEngines(true);

    /// <summary>
    /// With offers off, the subscription is left out of the inputs. A subscription change then
    /// compares equal and triggers no reload.
    /// </summary>
    private EngineListInputs CurrentInputs => _featureFlagService.EngineOffers
        ? new EngineListInputs(true, _subscription?.Status, _subscription?.PlanId)
        : new EngineListInputs(false, null, null);

    /// <summary>Everything that decides what the engines endpoint returns.</summary>
    private readonly record struct EngineListInputs(
        bool EngineOffers,
        NorbeTo.Domain.Payments.Subscriptions.SubscriptionStatus? Status,
        Guid? PlanId);

    private void OptionsViewModel_ValuesChanged(object? sender, EventArgs e) => OptionsValuesChanged?.Invoke();

    /// <summary>
    /// async void: an exception would otherwise be lost or crash the dispatcher, so every failure
    /// is shown as a snackbar instead.
    /// </summary>
    async partial void OnSelectedEngineChanged(ClientInferenceEngineResponse? value)
    {
        try
        {
            // A selected engine that is not selectable is replaced by the role's default.
            // Reassigning re-enters this handler with the replacement.
            if (value is not null && !value.IsSelectable)
            {
                SelectedEngine = DefaultEngineForSelectedRole();
                return;
            }
            CurrentFormDefinition = value?.UiFormDefinition;
            if (value?.InputMediaKind is MediaKind.Image) LastImageInputMediaKindEngine = value;
            else if (value?.InputMediaKind is MediaKind.Video) LastVideoInputMediaKindEngine = value;
            else if (value?.InputMediaKind is MediaKind.Text) LastTextInputMediaKindEngine = value;

            // SelectedEngineChanged can receive null despite the non-null signature, because value
            // may be null here.
            if (SelectedEngineChanged is not null) await SelectedEngineChanged(value!);
        }
        catch (Exception e)
        {
            _snackbarService.Error("Engine", e.Message);
        }
    }

    /// <summary>
    /// Makes sure the options view is updated if the number of additional images changed.
    /// </summary>
    partial void OnAdditionalImagesChanged(IReadOnlyList<ImagesListItem> oldValue, IReadOnlyList<ImagesListItem> newValue)
    {
        if (oldValue.Count != newValue.Count)
        {
            OptionsValuesChanged?.Invoke();
        }
    }

    partial void OnCurrentFormDefinitionChanged(FormDefinition? value)
    {
        // Unsubscribes from the old panel before it is replaced, so the old instance no longer
        // raises OptionsValuesChanged.
        if (OptionsViewModel is not null) OptionsViewModel.ValuesChanged -= OptionsViewModel_ValuesChanged;
        var imagesField = value?.Fields.OfType<ImagesListFieldDefinition>().FirstOrDefault();
        // With no images field, the limit falls to 0 and the media kind to Image.
        AdditionalImagesMaxFiles = imagesField?.MaxFiles ?? 0;
        AdditionalMediaKind = imagesField?.MediaKind ?? MediaKind.Image;
        OptionsViewModel = value is null ? null : _optionsPanelViewModelFactory.Create(value);
        var forcedArgs = SelectedEngine?.ForcedArgs;
        // Forced arguments from the engine are locked after the panel is created, so the user
        // cannot edit them.
        if (forcedArgs is { Count: > 0 }) OptionsViewModel?.LockValues(forcedArgs);
        if (OptionsViewModel is not null) OptionsViewModel.ValuesChanged += OptionsViewModel_ValuesChanged;
        CurrentFormDefinitionChanged?.Invoke();
    }

    private ClientInferenceEngineResponse? GetDefaultEngineForInputMediaKind(MediaKind inputMediaKind)
    {
        // Only the media kind is matched, not the role. Locked engines are skipped, but the
        // visibility filter is not applied.
        return Engines.Where(e => e.InputMediaKind == inputMediaKind && !e.IsLocked)
            .OrderByDescending(e => e.IsRecommended).ThenBy(e => e.Name)
            .FirstOrDefault();
    }

    /// <summary>
    /// The default engine for the currently selected role.
    /// </summary>
    private ClientInferenceEngineResponse? DefaultEngineForSelectedRole()
    {
        // Returns null when the selected role has no selectable engine.
        return EnginesForSelectedRole.Where(e => e.IsSelectable).OrderByDescending(e => e.IsRecommended).ThenBy(e => e.Name).FirstOrDefault();
    }

    partial void OnSelectedRoleChanged(EngineRole? value)
    {
        // Skips the handling while RefreshVisibleRoles is putting back the role it had before the
        // rebuild.
        if (_updatingRoles) return;
        // A role with no visible engine is redirected to the first role that has one, or to null.
        // Reassigning re-enters this handler, and it goes on past this check.
        if (value is not null && !Engines.Any(engine => engine.IsVisible && engine.Role == value))
        {
            SelectedRole = _rolesAvailable.Cast<EngineRole?>().FirstOrDefault(role =>
                Engines.Any(engine => engine.IsVisible && engine.Role == role));
            return;
        }

        RefreshVisibleRoles();
        RefreshCategoryStates();
        OnPropertyChanged(nameof(EnginesForSelectedRole));
        // Changing role always resets the engine to that role's default. Callers that want a
        // particular engine must set it afterwards.
        SelectedEngine = DefaultEngineForSelectedRole();
    }
}
