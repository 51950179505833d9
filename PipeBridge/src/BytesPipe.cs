using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using PipeBridge;

namespace PipeBridge
{
    /// <summary>
    /// Sends one byte[] payload over a NamedPipe with length-prefixed framing.
    ///
    /// Protocol of a DATA message:
    /// [byte op][byte plugin][int32 dataLength][data bytes], then for an instant-render request
    /// (op 2) only: [int32 metadataLength][metadata bytes]
    /// </summary>
    public static class BytesPipe
    {
        private const byte InstantRenderRequest = 2;

        /// <summary>
        /// Opens a fresh connection per call and closes it after one message, so the receiver sees
        /// end-of-stream once the frame is complete. Throws on a null payload, an empty pipe name
        /// or a failed connect; a non-positive timeout becomes 3000 ms.
        /// </summary>
        public static void SendBytes(
            byte[] data,
            byte operationType,  // RalroVel operation type
            byte pluginType,     // plugin type for the RalroVel plugin
            string pipeName,
            int connectTimeoutMs,
            string metadataJson = null)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (string.IsNullOrEmpty(pipeName)) throw new ArgumentException("pipeName is null/empty.", nameof(pipeName));
            if (connectTimeoutMs <= 0) connectTimeoutMs = 3000;

            // PipeDirection.Out => we only send; we don't expect a reply on this pipe.
            using (var client = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.Out,
                PipeOptions.None  // No async needed
            ))
            {
                var connected = TryConnect(client, connectTimeoutMs);
                if (!connected)
                    throw new TimeoutException("Pipe connect timeout: " + pipeName);

                // The writer owns the pipe stream here, so disposing it also closes the pipe
                // before the outer using disposes the client again.
                using (var bw = new BinaryWriter(client, Encoding.UTF8, leaveOpen: false))
                {
                    // [byte][byte][int][data], op 2: [int][metadata]
                    bw.Write(operationType);                  // type tag
                    bw.Write(pluginType);                 // plugin type
                    // BinaryWriter writes the int32 little-endian, so a 5-byte payload is framed
                    // as op, plugin, 05 00 00 00, then the 5 bytes.
                    bw.Write(data.Length);   // length
                    bw.Write(data);                           // payload

                    // The instant render's prompt and engine (JSON); the app reads this block after
                    // the image of op 2 only, and would take it for a new operation after op 0.
                    byte[] metadataBytes = string.IsNullOrWhiteSpace(metadataJson)
                        ? Array.Empty<byte>()
                        : Encoding.UTF8.GetBytes(metadataJson);
                    // For op 2 the metadata length is always written, as 0 when there is no
                    // metadata, so the reader can always expect the trailing int32.
                    if (operationType == InstantRenderRequest)
                    {
                        bw.Write(metadataBytes.Length);
                        if (metadataBytes.Length > 0)
                            bw.Write(metadataBytes);
                    }

                    // Flushes before the writer and pipe are disposed so the whole frame reaches
                    // the server.
                    bw.Flush();
                }
            } // client disposed => pipe closes
        }

        /// <summary>
        /// Hands delivery to a background sender thread so callers return immediately.
        /// </summary>
        public static void SendBytesFireAndForget(
            byte[] data,
            byte operationType,
            byte pluginType,
            string pipeName,
            int connectTimeoutMs,
            string metadataJson = null)
        {
            // Unlike SendBytes, a null payload is dropped silently here, because nothing would be
            // there to catch an exception from the background thread.
            if (data == null) return;
            if (string.IsNullOrEmpty(pipeName)) pipeName = "TorvaTec_AiRenderer_PromptImagePipe";
            if (connectTimeoutMs <= 0) connectTimeoutMs = 3000;

            // The thread uses the caller's byte array, not a copy, so callers should not change it
            // until the send has finished.
            var t = new Thread(() =>
            {
                try
                {
                    SendBytes(data, operationType, pluginType, pipeName, connectTimeoutMs, metadataJson);
                }
                catch (Exception ex)
                {
                    // Failures, including connect timeouts, are only logged; the caller is never
                    // told whether delivery succeeded.
                    PluginLogService3ds.Write("ERROR", "BytesPipe", "Sending image request failed.", ex);
                }
            })
            {
                // Background threads do not keep the host process alive, so a send still in flight
                // can be cut off at shutdown.
                IsBackground = true,
                Name = "RalroVel_BytesPipe_Sender"
            };
            t.Start();
        }

        // Sends only a command byte (no payload). Useful for Heartbeat or Exit signals.
        public static void SendCommandFireAndForget(
            byte operationType,
            byte pluginType,
            string pipeName,
            int connectTimeoutMs)
        {
            // Unlike SendBytesFireAndForget, an empty pipe name throws on the caller's thread
            // rather than falling back to a default.
            if (string.IsNullOrEmpty(pipeName)) throw new ArgumentException("pipeName is null/empty.", nameof(pipeName));
            if (connectTimeoutMs <= 0) connectTimeoutMs = 3000;

            var t = new Thread(() =>
            {
                try
                {
                    using (var client = new NamedPipeClientStream(
                        ".", pipeName, PipeDirection.Out, PipeOptions.None))
                    {
                        if (!TryConnect(client, connectTimeoutMs))
                            throw new TimeoutException("Pipe connect timeout: " + pipeName);

                        using (var bw = new BinaryWriter(client, Encoding.UTF8, leaveOpen: false))
                        {
                            // Send Header ONLY (No length, no data)
                            bw.Write(operationType);
                            // The frame ends after two bytes, so the receiver has to tell a
                            // command apart from a data message by the operation byte or by the
                            // early end of stream.
                            bw.Write(pluginType);
                            bw.Flush();
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginLogService3ds.Write("ERROR", "BytesPipe", "Sending command failed.", ex);
                }
            })
            {
                IsBackground = true,
                Name = "RalroVel_CommandPipe_Sender"
            };
            t.Start();
        }

        /// <summary>
        /// Loops over 100 ms connect attempts, so the wait can overrun timeoutMs by up to one
        /// attempt. A missing pipe raises IOException right away, which can make this loop spin
        /// without pausing until the timeout.
        /// </summary>
        private static bool TryConnect(NamedPipeClientStream client, int timeoutMs)
        {
            var start = Environment.TickCount;
            while (!client.IsConnected)
            {
                try
                {
                    // short attempts so we can loop and honor timeout
                    client.Connect(100);
                }
                catch (TimeoutException) { /* retry */ }
                catch (IOException) { /* retry */ }

                // Subtracting TickCount values stays correct across the int wraparound, because
                // the difference is computed in unchecked int arithmetic.
                if (Environment.TickCount - start > timeoutMs)
                    return false;
            }
            return true;
        }
    }
}
