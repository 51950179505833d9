using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The tests share the app's pipe name and the settings file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeTo.Revit.Tests
{
    /// <summary>
    /// The app's end of the pipe: takes one connection and splits what arrived into operations the
    /// way the app's ExternalApiNamedPipeService reads them (op byte; ops 0, 2, 3: plugin byte;
    /// ops 0, 2: Int32-prefixed image; op 2: Int32-prefixed JSON), until the stream ends.
    /// </summary>
    internal static class AppPipe
    {
        public sealed class Operation
        {
            public byte Op;
            public byte Plugin;
            public byte[] Image;
            public string Metadata;
        }

        public static Task<byte[]> ReadOneClient(string pipeName)
        {
            var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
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

        public static List<Operation> Read(byte[] bytes)
        {
            var operations = new List<Operation>();
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    var operation = new Operation { Op = reader.ReadByte() };
                    operations.Add(operation);
                    if (operation.Op != 0 && operation.Op != 2 && operation.Op != 3)
                        continue;
                    operation.Plugin = reader.ReadByte();
                    if (operation.Op == 3)
                        continue;
                    operation.Image = reader.ReadBytes(reader.ReadInt32());
                    if (operation.Op == 2)
                        operation.Metadata = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                }
            }
            return operations;
        }
    }
}
