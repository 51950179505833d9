using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.ApplicationConfiguration;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Services;
using NorbeTo.Views.Windows;

namespace NorbeTo.Services.PromptPresets;

/// <summary>
/// Holds the server's prompt presets and the user's own ones for the renderer: the server's are
/// filtered to the selected engine, the user's are shown whole; adding, editing and deleting go
/// through the server and reload the lists.
/// </summary>
public sealed class PromptPresetService
{
    private readonly ServerHttpClient _serverHttpClient;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<PromptPresetService> _logger;
    private List<PromptPresetResponse> _serverPresets = [];
    private ClientInferenceEngineResponse? _selectedEngine;

    public PromptPresetService(
        ServerHttpClient serverHttpClient,
        IServiceProvider serviceProvider,
        ILogger<PromptPresetService> logger)
    {
        _serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public ObservableCollection<PromptPresetResponse> RecommendedForSelectedEngine { get; } = [];

    public ObservableCollection<PromptPresetResponse> UserItems { get; } = [];

    public void SetSelectedEngine(ClientInferenceEngineResponse? engine)
    {
        _selectedEngine = engine;
        Replace(RecommendedForSelectedEngine, ForEngine(_serverPresets, engine));
    }

    public async Task LoadAllAsync()
    {
        var serverPresets = await _serverHttpClient.GetPromptPresets();
        if (serverPresets.Succeeded && serverPresets.Value != null)
            _serverPresets = serverPresets.Value;
        else
            _logger.LogWarning("Prompt presets could not be loaded: {Error}", serverPresets.Error);

        Replace(RecommendedForSelectedEngine, ForEngine(_serverPresets, _selectedEngine));
        await LoadUserItemsAsync();
    }

    public void OpenAddWindow() => OpenWindow(null);

    public void OpenEditWindow(PromptPresetResponse preset) => OpenWindow(preset);

    public async Task DeleteAsync(PromptPresetResponse preset)
    {
        var result = await _serverHttpClient.DeleteMyPromptPreset(preset.Id);
        if (!result.Succeeded)
        {
            _logger.LogWarning("Prompt preset {Id} could not be deleted: {Error}", preset.Id, result.Error);
            return;
        }

        UserItems.Remove(preset);
    }

    /// <summary>
    /// The server's presets that name the engine, in the server's order (presets without an
    /// order last).
    /// </summary>
    public static IEnumerable<PromptPresetResponse> ForEngine(
        IEnumerable<PromptPresetResponse> presets,
        ClientInferenceEngineResponse? engine)
    {
        if (engine is null)
            return [];

        return presets
            .Where(p => p.EngineIds.Contains(engine.Id))
            .OrderBy(p => p.Order ?? int.MaxValue);
    }

    private void OpenWindow(PromptPresetResponse? preset)
    {
        // The window service gives each window its own scope, so every window has a view model
        // of its own: Add starts empty, and no saving state is left from an earlier window.
        var window = _serviceProvider.GetRequiredService<IWindowService>()
            .ShowSingleWindow<AddPresetWindow>(showAsDialog: true);
        if (preset != null)
            window.ViewModel.LoadForEdit(preset);

        window.Closed += (_, _) =>
        {
            if (window.ViewModel.WasSaved)
                _ = LoadUserItemsAsync();
        };
    }

    private async Task LoadUserItemsAsync()
    {
        var userPresets = await _serverHttpClient.GetMyPromptPresets();
        if (!userPresets.Succeeded || userPresets.Value == null)
        {
            _logger.LogWarning("User prompt presets could not be loaded: {Error}", userPresets.Error);
            return;
        }

        Replace(UserItems, userPresets.Value.OrderBy(p => p.Order ?? int.MaxValue));
    }

    private static void Replace(ObservableCollection<PromptPresetResponse> target, IEnumerable<PromptPresetResponse> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }
}
