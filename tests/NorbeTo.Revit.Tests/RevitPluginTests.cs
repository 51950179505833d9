/*
 * Runs the plugin's commands, the settings dialog model and the ribbon start-up against a 3D view
 * of 1600 by 900. What the commands send is read with the app's end of the pipe. Tests that save
 * settings delete the file again at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NorbeTo.Revit.Common;
using NorbeTo.Revit.Shared;
using NorbeTo.Revit.Shared.Commands;
using Xunit;

namespace NorbeTo.Revit.Tests
{
    public class RevitPluginTests
    {
        private static readonly ExternalCommandData ActiveView =
            new ExternalCommandData(new UIApplication(new UIDocument(new Document(new View("{3D}", 1600, 900)))));

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalroVel", "RevitPlugin", "InstantRenderSettings.xml");

        /// <summary>
        /// Starts the server before executing, requires Succeeded, then blocks on read.Result until
        /// the command closes its connection. Assert.Single requires exactly one frame per command.
        /// </summary>
        private static AppPipe.Operation Run(IExternalCommand command)
        {
            var read = AppPipe.ReadOneClient(PipeService.PipeName);
            var message = string.Empty;
            Assert.Equal(Result.Succeeded, command.Execute(ActiveView, ref message, new ElementSet()));
            return Assert.Single(AppPipe.Read(read.Result));
        }

        [Fact]
        public void Commands_SendTheActiveViewAndRequests_AsTheAppReadsThem()
        {
            var sent = Run(new SendViewCommand());
            Assert.Equal(new byte[] { 0, 1 }, new[] { sent.Op, sent.Plugin });
            Assert.NotEmpty(sent.Image);

            // Instant Render reads its engine and prompt from the saved file, so the values saved
            // here must appear in its JSON.
            InstantRenderSettingsStore.Save(new InstantRenderSettings { EngineId = InstantRenderSettings.Engines[2].Id, Prompt = "Dusk" });
            sent = Run(new InstantRenderCommand());
            Assert.Equal(new byte[] { 2, 1 }, new[] { sent.Op, sent.Plugin });
            Assert.NotEmpty(sent.Image);
            Assert.Contains("\"Prompt\":\"Dusk\"", sent.Metadata);
            Assert.Contains(InstantRenderSettings.Engines[2].Id.ToString(), sent.Metadata, StringComparison.OrdinalIgnoreCase);
            File.Delete(SettingsPath);

            sent = Run(new RecordWindowCommand());
            // Record Window sends op 3, a bare command with no image.
            Assert.Equal(new byte[] { 3, 1 }, new[] { sent.Op, sent.Plugin });
        }

        [Fact]
        public void Command_WithoutTheApp_FailsWithAMessageForRevit()
        {
            var message = string.Empty;
            // No server is listening on the pipe, so the send fails and the command reports Failed
            // with a message naming the app.
            Assert.Equal(Result.Failed, new SendViewCommand().Execute(ActiveView, ref message, new ElementSet()));
            Assert.Contains("RalroVel", message);
        }

        [Fact]
        public void SettingsDialog_ShowsTheSavedSettings_AndSavesTheChoice()
        {
            InstantRenderSettingsStore.Save(new InstantRenderSettings { EngineId = InstantRenderSettings.Engines[1].Id, Prompt = "Morning" });
            var dialog = new SettingsDialogModel();
            // Assert.Same checks that the model takes the instance from Engines that matches the
            // saved id, not a copy of it.
            Assert.Same(InstantRenderSettings.Engines[1], dialog.SelectedEngine);
            Assert.Equal("Morning", dialog.Prompt);

            dialog.SelectedEngine = InstantRenderSettings.Engines[2];
            dialog.Prompt = "Night";
            dialog.Save();
            var saved = InstantRenderSettingsStore.Load();
            Assert.Equal(InstantRenderSettings.Engines[2].Id, saved.EngineId);
            Assert.Equal("Night", saved.Prompt);
            File.Delete(SettingsPath);
        }

        [Fact]
        public void Start_AddsButtonsNamingCommands_WithLightAndDarkIcons()
        {
            var revit = new UIControlledApplication();
            // Without WPF (Mono) the start stops at applying the icons, after the buttons are made.
            Record.Exception(() => new RibbonApplication().OnStartup(revit));

            // Exactly one panel is expected, holding four push buttons in this order.
            var buttons = revit.GetRibbonPanels().Single().GetItems().Cast<PushButton>().ToList();
            Assert.Equal(new[] { "Send View", "Instant Render", "Record Window", "Settings" }, buttons.Select(b => b.ItemText));
            var resources = typeof(OperationType).Assembly.GetManifestResourceNames();
            foreach (var button in buttons)
            {
                // GetType with throwOnError throws when ClassName names no type in the plugin
                // assembly; the type found must implement IExternalCommand.
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(RibbonApplication).Assembly.GetType(button.ClassName, true)));
                // Each button needs light and dark icons embedded in the assembly of
                // OperationType, named after the button's Name.
                Assert.Contains("NorbeTo.Revit.Common.Resources." + button.Name + "_light.png", resources);
                Assert.Contains("NorbeTo.Revit.Common.Resources." + button.Name + "_dark.png", resources);
            }
        }
    }
}
