/*
 * Checks the instant-render settings against the real settings file in the user's application
 * data, and checks that the pipe service's instant-render frame carries the default prompt when
 * the chosen one is blank.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using NorbeTo.Revit.Common;
using Xunit;

namespace NorbeTo.Revit.Tests
{
    public class InstantRenderSettingsStoreTests
    {
        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalroVel", "RevitPlugin", "InstantRenderSettings.xml");

        [Fact]
        public void SaveAndLoad_FallBackToTheDefaultsForUnknownOrBlankValues()
        {
            // With no file, Load returns the defaults: the first engine and the default prompt.
            if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
            var defaults = InstantRenderSettingsStore.Load();
            Assert.Equal(InstantRenderSettings.Engines[0].Id, defaults.EngineId);
            Assert.Equal(InstantRenderSettings.DefaultPrompt, defaults.Prompt);

            var invalid = new InstantRenderSettings { EngineId = Guid.NewGuid(), Prompt = "  " };
            InstantRenderSettingsStore.Save(invalid);
            // Save corrects the object passed in, putting the first engine in place of an unknown
            // id.
            Assert.Equal(InstantRenderSettings.Engines[0].Id, invalid.EngineId);
            Assert.Equal(InstantRenderSettings.DefaultPrompt, InstantRenderSettingsStore.Load().Prompt);

            // A hand-written file with the same bad values checks that Load validates too, not
            // only Save.
            File.WriteAllText(SettingsPath, "<InstantRenderSettings><EngineId>" + Guid.NewGuid() + "</EngineId><Prompt> </Prompt></InstantRenderSettings>");
            var loaded = InstantRenderSettingsStore.Load();
            Assert.Equal(InstantRenderSettings.Engines[0].Id, loaded.EngineId);
            Assert.Equal(InstantRenderSettings.DefaultPrompt, loaded.Prompt);
            // Deleted so the next test starts from the defaults.
            File.Delete(SettingsPath);
        }
    }

    public class PipeServiceTests
    {
        [Fact]
        public async Task InstantRender_WithABlankPrompt_SendsTheDefaultPrompt()
        {
            var read = AppPipe.ReadOneClient(PipeService.PipeName);
            var settings = new InstantRenderSettings { EngineId = InstantRenderSettings.Engines[1].Id, Prompt = " " };
            Assert.True(new PipeService().ExportInstantRenderToPipe(new Bitmap(2, 2), settings));
            var sent = Assert.Single(AppPipe.Read(await read));
            // Op 2 carries an image and JSON; plugin byte 1 is what this service sends.
            Assert.Equal(new byte[] { 2, 1 }, new[] { sent.Op, sent.Plugin });
            Assert.Contains("\"Prompt\":\"" + InstantRenderSettings.DefaultPrompt + "\"", sent.Metadata);
            // Compared without case, so the casing of the GUID in the JSON does not matter.
            Assert.Contains(InstantRenderSettings.Engines[1].Id.ToString(), sent.Metadata, StringComparison.OrdinalIgnoreCase);
        }
    }
}
