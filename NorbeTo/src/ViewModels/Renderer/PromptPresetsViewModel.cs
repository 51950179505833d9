/*
 * Exposes prompt presets from a PromptPresetService to a view and forwards add, edit and delete
 * commands to that service. Both collections are read from the service on each access, so the view
 * model raises property-change notifications itself after loading or switching engine. Selecting
 * or appending a preset hands its text to callbacks that the host sets. Null presets and blank
 * content are ignored.
 */
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.ApplicationConfiguration;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Services.PromptPresets;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace NorbeTo.ViewModels.Renderer
{
    public partial class PromptPresetsViewModel : ViewModelBase
    {
        private readonly PromptPresetService _promptPresetService;

        public PromptPresetsViewModel(
            PromptPresetService promptPresetService)
        {
            _promptPresetService = promptPresetService
                ?? throw new ArgumentNullException(nameof(promptPresetService));
        }


        /// <summary>
        /// Assigned from outside; while it is null, the select command does nothing.
        /// </summary>
        public Action<string>? SetPromptAction { get; set; }

        public Action<string>? AppendPromptAction { get; set; }

        /// <summary>
        /// Returns the service's collection on every get, so the view picks up a replaced
        /// collection only when PropertyChanged is raised for this name.
        /// </summary>
        public ObservableCollection<PromptPresetResponse> PromptPresetsForSelectedEngine
            => _promptPresetService.RecommendedForSelectedEngine;

        public ObservableCollection<PromptPresetResponse> UserPromptPresets
            => _promptPresetService.UserItems;


        [RelayCommand]
        private void AddPromptPreset()
        {
            _promptPresetService.OpenAddWindow();
        }

        [RelayCommand]
        private void EditPromptPreset(PromptPresetResponse? preset)
        {
            if (preset is null)
                return;

            _promptPresetService.OpenEditWindow(preset);
        }

        [RelayCommand]
        private async Task DeletePromptPreset(PromptPresetResponse? preset)
        {
            if (preset is null)
                return;

            await _promptPresetService.DeleteAsync(preset);
        }

        [RelayCommand]
        private void SelectPromptPreset(
            PromptPresetResponse? promptPreset)
        {
            if (promptPreset is null)
                return;

            // Empty or whitespace-only content is filtered out, so such text never reaches either
            // prompt callback.
            if (string.IsNullOrWhiteSpace(promptPreset.Content))
                return;

            SetPromptAction?.Invoke(promptPreset.Content);
        }

        [RelayCommand]
        private void AppendPromptPreset(
            PromptPresetResponse? promptPreset)
        {
            if (promptPreset is null)
                return;

            if (string.IsNullOrWhiteSpace(promptPreset.Content))
                return;

            AppendPromptAction?.Invoke(promptPreset.Content);
        }


        public async Task LoadPromptPresets(
            ClientInferenceEngineResponse engineResponse)
        {
            // The engine is set before LoadAllAsync runs, and both notifications are raised only
            // after the awaited load has finished.
            _promptPresetService.SetSelectedEngine(engineResponse);

            await _promptPresetService.LoadAllAsync();

            OnPropertyChanged(nameof(PromptPresetsForSelectedEngine));
            OnPropertyChanged(nameof(UserPromptPresets));
        }
        public void SetSelectedEngine(
            ClientInferenceEngineResponse engineResponse)
        {
            _promptPresetService.SetSelectedEngine(engineResponse);

            // Only the engine-specific list is announced here. User presets are neither reloaded
            // nor re-announced.
            OnPropertyChanged(nameof(PromptPresetsForSelectedEngine));
        }
    }
}
