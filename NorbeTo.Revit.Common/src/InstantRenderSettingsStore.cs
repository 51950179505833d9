/*
 * Persists render settings as a small XML file under the user's roaming application data folder.
 * Load starts from defaults and overrides a field only when the file supplies a valid value for
 * it, and returns full defaults on any read or parse error. Save normalizes the settings in place
 * before writing, so the stored file can always be read back by Load.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace NorbeTo.Revit.Common
{
    public static class InstantRenderSettingsStore
    {
        private const string SettingsFileName = "InstantRenderSettings.xml";

        public static InstantRenderSettings Load()
        {
            var settings = new InstantRenderSettings();
            var path = GetSettingsPath();
            // A missing file is the normal first-run case and yields defaults without error.
            if (!File.Exists(path))
            {
                return settings;
            }

            try
            {
                var document = XDocument.Load(path);
                var root = document.Root;
                if (root == null)
                {
                    return settings;
                }

                var engineElement = root.Element("EngineId");
                // The engine is taken only if the text parses as a Guid and is in the supported
                // list, so an identifier for an engine no longer listed leaves the default in
                // place.
                if (engineElement != null &&
                    Guid.TryParse(engineElement.Value, out var engineId) &&
                    InstantRenderSettings.IsSupportedEngine(engineId))
                {
                    settings.EngineId = engineId;
                }

                var promptElement = root.Element("Prompt");
                if (promptElement != null && !string.IsNullOrWhiteSpace(promptElement.Value))
                {
                    settings.Prompt = promptElement.Value;
                }
            }
            catch
            {
                // Any exception, such as malformed XML or an unreadable file, discards values
                // already applied and returns fresh defaults.
                return new InstantRenderSettings();
            }

            return settings;
        }

        public static void Save(InstantRenderSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Normalization changes the caller's object, not only the file.
            if (!InstantRenderSettings.IsSupportedEngine(settings.EngineId))
            {
                settings.EngineId = InstantRenderSettings.Engines[0].Id;
            }

            if (string.IsNullOrWhiteSpace(settings.Prompt))
            {
                settings.Prompt = InstantRenderSettings.DefaultPrompt;
            }

            var path = GetSettingsPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            var document = new XDocument(
                new XElement("InstantRenderSettings",
                    new XElement("EngineId", settings.EngineId),
                    new XElement("Prompt", settings.Prompt)));
            document.Save(path);
        }

        private static string GetSettingsPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RalroVel",
                "RevitPlugin",
                SettingsFileName);
        }
    }
}
