/*
 * Sends requests to a local named pipe server as raw binary messages, opening a new connection for
 * each request. Each message starts with an operation byte and a plugin byte. Image requests then
 * carry a length-prefixed PNG, and instant render requests append a length-prefixed JSON block
 * holding the prompt and engine. Both public export methods go through the private ExportToPipe,
 * and connection or write failures are reported as false rather than thrown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace NorbeTo.Revit.Common
{
    public class PipeService
    {
        /// <summary>
        /// Milliseconds to wait for the server; if none is listening, Connect throws and the method
        /// returns false.
        /// </summary>
        private const int ConnectTimeout = 2000;

        public const string PipeName = "TorvaTec_AiRenderer_PromptImagePipe";

        public bool RecordEntireWindowRequest()
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    client.Connect(ConnectTimeout);

                    using (var writer = new BinaryWriter(client, Encoding.UTF8))
                    {
                        // This request carries only the two header bytes, with no length or
                        // payload.
                        writer.Write((byte)OperationType.RecordEntireWindow);
                        writer.Write((byte)PluginType.Revit);
                        writer.Flush();
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ExportToPipe(Bitmap bitmap)
        {
            return ExportToPipe(bitmap, OperationType.ImportPromptImage, instantRenderSettings: null);
        }

        public bool ExportInstantRenderToPipe(Bitmap bitmap, InstantRenderSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            return ExportToPipe(bitmap, OperationType.InstantRenderRequest, settings);
        }

        /// <summary>
        /// Takes ownership of the bitmap: it is disposed in the finally block whether the send
        /// succeeds or fails, so callers must not use it afterwards.
        /// </summary>
        private bool ExportToPipe(Bitmap bitmap, OperationType operationType, InstantRenderSettings instantRenderSettings)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    client.Connect(ConnectTimeout);

                    using (var writer = new BinaryWriter(client, Encoding.UTF8))
                    {
                        byte[] imageBytes;
                        // Encoding happens before any byte is written, so a failure here sends
                        // nothing over the pipe.
                        using (var ms = new MemoryStream())
                        {
                            bitmap.Save(ms, ImageFormat.Png);
                            imageBytes = ms.ToArray();
                        }

                        writer.Write((byte)operationType);
                        writer.Write((byte)PluginType.Revit);   // type
                        // BinaryWriter writes byte arrays without a length, so a four-byte
                        // little-endian Int32 count comes before each block to let the reader
                        // split the stream.
                        writer.Write(imageBytes.Length);
                        writer.Write(imageBytes);

                        if (operationType == OperationType.InstantRenderRequest)
                        {
                            var metadataBytes = SerializeInstantRenderSettings(instantRenderSettings);
                            writer.Write(metadataBytes.Length);
                            writer.Write(metadataBytes);
                        }

                        writer.Flush();
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                bitmap.Dispose();
            }
        }

        private static byte[] SerializeInstantRenderSettings(InstantRenderSettings settings)
        {
            // Applies the same fallbacks as the settings store without changing the caller's
            // object, so an empty prompt or an unknown engine still sends usable values.
            var transfer = new InstantRenderMetadata
            {
                Prompt = string.IsNullOrWhiteSpace(settings.Prompt)
                    ? InstantRenderSettings.DefaultPrompt
                    : settings.Prompt,
                EngineId = InstantRenderSettings.IsSupportedEngine(settings.EngineId)
                    ? settings.EngineId
                    : InstantRenderSettings.Engines[0].Id
            };

            var serializer = new DataContractJsonSerializer(typeof(InstantRenderMetadata));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, transfer);
                return stream.ToArray();
            }
        }

        [DataContract]
        private sealed class InstantRenderMetadata
        {
            [DataMember(Name = "Prompt")]
            public string Prompt { get; set; }

            [DataMember(Name = "EngineId")]
            public Guid EngineId { get; set; }
        }
    }
}
