/*
 * Tests the pipe library from both ends: the frames a sender writes, split the way the app's
 * reader splits them in AppPipe, a text listener that must survive stop and restart, PNG cropping
 * and saving, and the launcher's error when the app is absent. Each pipe read is started before
 * the code under test connects.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PipeBridge;
using Xunit;

namespace NorbeTo.Revit.Tests
{
    public class PipeBridgeTests
    {
        /// <summary>
        /// The pipe name the app listens on. ReadOneClient serves it with one instance at most, so
        /// each read is awaited before the next ReadOneClient reuses the name, and awaiting
        /// disposes the earlier server.
        /// </summary>
        private const string AppPipeName = "TorvaTec_AiRenderer_PromptImagePipe";

        [Fact]
        public async Task BytesPipe_Frames_ReadAsOneOperationEach()
        {
            var read = AppPipe.ReadOneClient(AppPipeName);
            // The arguments are bytes, op, plugin, name, connect timeout and JSON. Op 0 sends no
            // metadata, so any JSON on the wire would be read as extra operations and
            // Assert.Single would fail.
            BytesPipe.SendBytes(new byte[] { 9, 8, 7 }, 0, 3, AppPipeName, 2000, "{\"x\":1}");
            var sent = Assert.Single(AppPipe.Read(await read));
            Assert.Equal(new byte[] { 0, 3 }, new[] { sent.Op, sent.Plugin });
            Assert.Equal(new byte[] { 9, 8, 7 }, sent.Image);

            read = AppPipe.ReadOneClient(AppPipeName);
            BytesPipe.SendBytes(new byte[] { 1 }, 2, 3, AppPipeName, 2000, "{\"Prompt\":\"p\"}");
            sent = Assert.Single(AppPipe.Read(await read));
            Assert.Equal(new byte[] { 2, 3 }, new[] { sent.Op, sent.Plugin });
            Assert.Equal("{\"Prompt\":\"p\"}", sent.Metadata);

            read = AppPipe.ReadOneClient(AppPipeName);
            BytesPipe.SendCommandFireAndForget(3, 3, AppPipeName, 2000);
            // Op 3 carries only its op and plugin bytes, so the raw stream is exactly these two
            // bytes.
            Assert.Equal(new byte[] { 3, 3 }, await read);
        }

        private static void SendText(string pipeName, byte[] bytes)
        {
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                client.Connect(2000);
                client.Write(bytes, 0, bytes.Length);
            }
        }

        private static string WaitForText()
        {
            var timer = Stopwatch.StartNew();
            string text;
            // Polls every 20 ms for up to 5 s and returns null on timeout, so a lost message fails
            // the assertion instead of hanging the test.
            while ((text = IncomingPipeServer.DequeueOrNull()) == null && timer.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            return text;
        }

        [Fact]
        public void IncomingPipeServer_Receives_Stops_AndRestarts()
        {
            const string name = "RalroVel_Test_Incoming";
            // A stop straight after the start, then a new start.
            Assert.True(IncomingPipeServer.Start(name));
            IncomingPipeServer.Stop();
            Thread.Sleep(100);

            Assert.True(IncomingPipeServer.Start(name));
            // Sent raw, with no length prefix; the next client sends text framed by an Int32
            // length, and both must come out as the bare string.
            SendText(name, Encoding.UTF8.GetBytes("plain text"));
            Assert.Equal("plain text", WaitForText());
            Thread.Sleep(300);
            var body = Encoding.UTF8.GetBytes("prefixed");
            var framed = new byte[4 + body.Length];
            // For "prefixed" there are 8 UTF-8 bytes, so framed is 12 bytes: the length 8 in
            // BitConverter's byte order, then the text.
            BitConverter.GetBytes(body.Length).CopyTo(framed, 0);
            body.CopyTo(framed, 4);
            SendText(name, framed);
            Assert.Equal("prefixed", WaitForText());

            IncomingPipeServer.Stop();
            Assert.False(IncomingPipeServer.IsRunning);
            Thread.Sleep(300);

            Assert.True(IncomingPipeServer.Start(name));
            SendText(name, Encoding.UTF8.GetBytes("again"));
            Assert.Equal("again", WaitForText());
            IncomingPipeServer.Stop();
            // Mono aborts a process that exits while the listener is closing its pipe.
            Thread.Sleep(300);
        }

        [Fact]
        public void CropAndSave_CentreCropsInsideTheBorder_KeepingTheResolution()
        {
            byte[] png;
            using (var source = new Bitmap(100, 60))
            using (var ms = new MemoryStream())
            {
                // 5 px border, then 90x50 cropped to 50x50 from x = 25: red and green fall outside.
                using (var graphics = Graphics.FromImage(source))
                {
                    graphics.Clear(Color.Blue);
                    graphics.FillRectangle(Brushes.Red, 0, 0, 25, 60);
                    graphics.FillRectangle(Brushes.Lime, 75, 0, 25, 60);
                }
                source.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }

            var cropped = ImageProcessor.CropPngToAspectRatio(png, 4, 4, 5);
            // The GUID folder does not exist beforehand, so the save has to create it; the path
            // SaveBytes returns is the one read back and deleted.
            var path = BytesSaver.SaveBytes(cropped, Path.Combine(Path.GetTempPath(), "RalroVel-test", Guid.NewGuid().ToString("N"), "crop.png"));

            using (var input = Image.FromStream(new MemoryStream(png)))
            using (var image = new Bitmap(path))
            {
                Assert.Equal(new Size(50, 50), image.Size);
                Assert.Equal(input.HorizontalResolution, image.HorizontalResolution);
                // (0,0) and (49,49) map to source pixels (25,5) and (74,54), the first and last
                // blue columns, so a crop one pixel off sideways would read red or lime.
                Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(49, 49).ToArgb());
            }
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void EnsureReady_WithoutTheAppInstalled_TellsTheUser()
        {
            // The check runs in the background; the test polls IsComplete for up to 10 s and
            // expects the app to be absent from the machine.
            ClientLauncher.BeginEnsureReady();
            var timer = Stopwatch.StartNew();
            while (!ClientLauncher.IsComplete() && timer.ElapsedMilliseconds < 10000)
                Thread.Sleep(20);
            Assert.StartsWith("Could not find the installed RalroVel application.", ClientLauncher.GetErrorMessage());
        }
    }
}
