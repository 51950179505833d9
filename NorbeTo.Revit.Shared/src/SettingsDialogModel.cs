using System.Collections.Generic;
using System.Linq;
using NorbeTo.Revit.Common;

namespace NorbeTo.Revit.Shared
{
    /// <summary>
    /// What the settings dialog shows and saves: the engine picked from
    /// <see cref="InstantRenderSettings.Engines"/> and the prompt, loaded from and saved to
    /// <see cref="InstantRenderSettingsStore"/>.
    /// </summary>
    public sealed class SettingsDialogModel
    {
        private readonly InstantRenderSettings _settings = InstantRenderSettingsStore.Load();

        public SettingsDialogModel()
        {
            SelectedEngine = Engines.First(engine => engine.Id == _settings.EngineId);
            Prompt = _settings.Prompt;
        }

        public IReadOnlyList<InstantRenderEngine> Engines => InstantRenderSettings.Engines;

        public InstantRenderEngine SelectedEngine { get; set; }

        public string Prompt { get; set; }

        public void Save()
        {
            _settings.EngineId = SelectedEngine?.Id ?? Engines[0].Id;
            _settings.Prompt = Prompt;
            InstantRenderSettingsStore.Save(_settings);
        }
    }
}
