using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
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
        public void SaveAndLoad_KeepsSupportedValues_AndFallsBackForUnknownOnes()
        {
            if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
            var defaults = InstantRenderSettingsStore.Load();
            Assert.Equal(InstantRenderSettings.Engines[0].Id, defaults.EngineId);
            Assert.Equal(InstantRenderSettings.DefaultPrompt, defaults.Prompt);

            var chosen = new InstantRenderSettings { EngineId = InstantRenderSettings.Engines[2].Id, Prompt = "Evening light" };
            InstantRenderSettingsStore.Save(chosen);
            var loaded = InstantRenderSettingsStore.Load();
            Assert.Equal(chosen.EngineId, loaded.EngineId);
            Assert.Equal("Evening light", loaded.Prompt);

            var invalid = new InstantRenderSettings { EngineId = Guid.NewGuid(), Prompt = "  " };
            InstantRenderSettingsStore.Save(invalid);
            Assert.Equal(InstantRenderSettings.Engines[0].Id, invalid.EngineId);
            Assert.Equal(InstantRenderSettings.DefaultPrompt, InstantRenderSettingsStore.Load().Prompt);

            File.WriteAllText(SettingsPath, "<InstantRenderSettings><EngineId>" + Guid.NewGuid() + "</EngineId><Prompt> </Prompt></InstantRenderSettings>");
            loaded = InstantRenderSettingsStore.Load();
            Assert.Equal(InstantRenderSettings.Engines[0].Id, loaded.EngineId);
            Assert.Equal(InstantRenderSettings.DefaultPrompt, loaded.Prompt);
            File.Delete(SettingsPath);
        }
    }

    public class PipeServiceTests
    {
        private static Task<byte[]> ReadOneClient()
        {
            var server = new NamedPipeServerStream(PipeService.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            return Task.Run(async () =>
            {
                using (server)
                using (var ms = new MemoryStream())
                {
                    await server.WaitForConnectionAsync();
                    await server.CopyToAsync(ms);
                    return ms.ToArray();
                }
            });
        }

        [Fact]
        public async Task Frames_CarryOperationPluginLengthsPngAndMetadata()
        {
            var read = ReadOneClient();
            Assert.True(new PipeService().RecordEntireWindowRequest());
            Assert.Equal(new byte[] { 3, 1 }, await read);

            read = ReadOneClient();
            Assert.True(new PipeService().ExportToPipe(new Bitmap(3, 2)));
            using (var reader = new BinaryReader(new MemoryStream(await read)))
            {
                Assert.Equal(new byte[] { 0, 1 }, reader.ReadBytes(2));
                var png = reader.ReadBytes(reader.ReadInt32());
                using (var image = Image.FromStream(new MemoryStream(png)))
                    Assert.Equal(new Size(3, 2), image.Size);
                Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
            }

            read = ReadOneClient();
            var settings = new InstantRenderSettings { EngineId = InstantRenderSettings.Engines[1].Id, Prompt = " " };
            Assert.True(new PipeService().ExportInstantRenderToPipe(new Bitmap(2, 2), settings));
            using (var reader = new BinaryReader(new MemoryStream(await read)))
            {
                Assert.Equal(new byte[] { 2, 1 }, reader.ReadBytes(2));
                reader.ReadBytes(reader.ReadInt32());
                var json = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                Assert.Contains("\"Prompt\":\"" + InstantRenderSettings.DefaultPrompt + "\"", json);
                Assert.Contains(InstantRenderSettings.Engines[1].Id.ToString(), json, StringComparison.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void Export_WithoutListeningApp_ReturnsFalse()
        {
            Assert.False(new PipeService().RecordEntireWindowRequest());
        }
    }
}
