// Example: a 3ds Max script's part, making the calls a MAXScript makes into PipeBridge.dll: crop a
// rendered frame to the output ratio and save it, send it to the RalroVel app as the prompt image,
// send the "record entire window" command, and serve a pipe on which text arrives for the script.
// Sends need a running RalroVel app; without one they report that.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using PipeBridge;

namespace ThreeDsMaxScript
{
    internal static class Program
    {
        private const string AppPipe = "TorvaTec_AiRenderer_PromptImagePipe";
        private const byte ImportPromptImage = 0, RecordEntireWindow = 3, ThreeDsMax = 3;

        private static void Main(string[] args)
        {
            // The script's own pipe for text from the app; its name is the script's choice.
            var textPipe = args.Length > 0 ? args[0] : "RalroVel_3dsMax_Example";
            var seconds = args.Length > 1 ? int.Parse(args[1]) : 5;

            // A rendered 640x400 frame, cropped to the 4:3 output size less a 2 px border, saved.
            byte[] frame;
            using (var render = new Bitmap(640, 400))
            using (var ms = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(render))
                    graphics.Clear(Color.SteelBlue);
                render.Save(ms, ImageFormat.Png);
                frame = ImageProcessor.CropPngToAspectRatio(ms.ToArray(), 800, 600, 2);
            }
            Console.WriteLine("saved " + BytesSaver.SaveBytes(frame, Path.Combine(Path.GetTempPath(), "RalroVel", "viewport.png")));

            Console.WriteLine("app ready: " + ClientLauncher.IsReady());
            try
            {
                BytesPipe.SendBytes(frame, ImportPromptImage, ThreeDsMax, AppPipe, 2000);
                Console.WriteLine("sent the image (" + frame.Length + " bytes)");
                // The app serves one connection at a time: leave it a moment before the command.
                Thread.Sleep(500);
                BytesPipe.SendCommandFireAndForget(RecordEntireWindow, ThreeDsMax, AppPipe, 2000);
                Console.WriteLine("sent the record-window command");
            }
            catch (TimeoutException ex)
            {
                Console.WriteLine("not sent: " + ex.Message + " (is RalroVel running?)");
            }

            IncomingPipeServer.Start(textPipe);
            Console.WriteLine("serving pipe '" + textPipe + "' for " + seconds + " s");
            for (var i = 0; i < seconds * 10; i++)
            {
                string text;
                while ((text = IncomingPipeServer.DequeueOrNull()) != null)
                    Console.WriteLine("received: " + text);
                Thread.Sleep(100);
            }
            IncomingPipeServer.Stop();
            // The listener closes its pipe on its own thread; Mono aborts a process that exits
            // during that close, so leave it a moment.
            Thread.Sleep(300);
            Console.WriteLine("stopped");
        }
    }
}
