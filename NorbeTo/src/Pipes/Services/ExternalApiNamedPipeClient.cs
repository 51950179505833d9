/*
 * Forwards an open-file path or a protocol-activation URI to a running instance's pipe service as
 * one frame: an operation byte, an Int32 byte count, then the UTF-8 bytes.
 */
using System.IO.Pipes;
using System.Text;
using NorbeTo.Pipes.Enums;

namespace NorbeTo.Pipes.Services;

internal static class ExternalApiNamedPipeClient
{
    public static void SendOpenFile(string filePath) => Send(OperationType.OpenProjectFile, filePath);
    public static void SendProtocolActivation(string uri) => Send(OperationType.ProtocolActivation, uri);

    private static void Send(OperationType operation, string value)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", ExternalApiNamedPipeService.PipeName, PipeDirection.Out);
            // Waits at most 500 ms for a server; if none is listening, the exception is caught
            // below and only protocol activations log it.
            pipe.Connect(500);
            using var writer = new BinaryWriter(pipe, Encoding.UTF8, leaveOpen: true);
            writer.Write((byte)operation);
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            writer.Write(bytes.Length);
            writer.Write(bytes);
            writer.Flush();
        }
        catch (Exception ex)
        {
            if (operation == OperationType.ProtocolActivation) Serilog.Log.Warning(ex, "Could not forward the RalroVel protocol activation to the running application.");
        }
    }
}
