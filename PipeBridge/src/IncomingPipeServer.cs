/*
 * Receives text messages on an inbound named pipe and holds them for polling. Start launches one
 * background thread running ListenLoop, which serves one client at a time and reads each
 * connection until the client closes it. It decodes the bytes as UTF-8, stripping an optional
 * int32 length prefix, and queues non-blank results. Callers drain them with DequeueOrNull. Start
 * and Stop swap the thread and its cancellation source under SyncRoot, while the concurrent queue
 * is read without that lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PipeBridge
{
    public static class IncomingPipeServer
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Shared between the listener thread and callers; it holds decoded strings in arrival
        /// order.
        /// </summary>
        private static readonly ConcurrentQueue<string> ReceivedPayloads = new ConcurrentQueue<string>();
        private static CancellationTokenSource _cts;
        private static Thread _listenerThread;
        private static string _pipeName;

        public static bool IsRunning
        {
            get
            {
                lock (SyncRoot)
                {
                    return _listenerThread != null && _listenerThread.IsAlive;
                }
            }
        }

        /// <summary>
        /// A blank name returns false and leaves any running listener untouched. When a live
        /// listener already serves the same name (ordinal comparison), it returns true without
        /// restarting. Otherwise the old listener is cancelled and its queued payloads are
        /// discarded before the new thread starts.
        /// </summary>
        public static bool Start(string pipeName)
        {
            if (string.IsNullOrWhiteSpace(pipeName))
                return false;

            lock (SyncRoot)
            {
                if (IsRunning && string.Equals(_pipeName, pipeName, StringComparison.Ordinal))
                    return true;

                StopInternal();
                Clear();

                _pipeName = pipeName;
                _cts = new CancellationTokenSource();
                // The token is taken here, not on the new thread: Stop disposes and nulls _cts,
                // possibly before the thread runs.
                var token = _cts.Token;
                _listenerThread = new Thread(() => ListenLoop(pipeName, token))
                {
                    IsBackground = true,
                    Name = "RalroVel_IncomingPipe_Server"
                };
                _listenerThread.Start();
                return true;
            }
        }

        public static void Stop()
        {
            lock (SyncRoot)
            {
                StopInternal();
            }
        }

        public static string DequeueOrNull()
        {
            string payload;
            if (!ReceivedPayloads.TryDequeue(out payload))
                return null;
            return payload;
        }

        public static void Clear()
        {
            string ignored;
            while (ReceivedPayloads.TryDequeue(out ignored))
            {
            }
        }

        /// <summary>
        /// Callers must hold SyncRoot. It cancels and disposes the token source without waiting for
        /// the thread, which ends once it sees the cancellation; clearing _listenerThread makes
        /// IsRunning false at once.
        /// </summary>
        private static void StopInternal()
        {
            if (_cts != null)
            {
                try
                {
                    _cts.Cancel();
                }
                catch
                {
                }
                _cts.Dispose();
                _cts = null;
            }

            _listenerThread = null;
            _pipeName = null;
        }

        private static void ListenLoop(string pipeName, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous))
                    {
                        var waitTask = server.WaitForConnectionAsync(token);
                        // Cancellation during the wait surfaces as OperationCanceledException and
                        // ends the loop; other errors sleep 250 ms and retry with a new server
                        // instance.
                        waitTask.Wait(token);

                        if (token.IsCancellationRequested)
                            break;

                        using (var buffer = new System.IO.MemoryStream())
                        {
                            byte[] chunk = new byte[4096];
                            int read;
                            // Read returns 0 when the client closes its end, which marks the end
                            // of the message. Reading stops once more than 1 MiB has arrived, so
                            // with 4096-byte chunks at most 1,048,576 + 4,096 bytes are kept and
                            // decoded.
                            while ((read = server.Read(chunk, 0, chunk.Length)) > 0)
                            {
                                buffer.Write(chunk, 0, read);
                                if (buffer.Length > 1024 * 1024)
                                    break;
                            }

                            string decoded = DecodePayload(buffer.ToArray());
                            if (!string.IsNullOrWhiteSpace(decoded))
                                ReceivedPayloads.Enqueue(decoded);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// A 4-byte length prefix is stripped only when it exactly matches the remaining byte
        /// count; otherwise the whole buffer is read as UTF-8. Example: 05 00 00 00 followed by
        /// hello gives 5 = 9 - 4, so the result is hello, while the 3-byte abc is decoded whole.
        /// </summary>
        private static string DecodePayload(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
                return null;

            if (payload.Length >= 4)
            {
                int length = BitConverter.ToInt32(payload, 0);
                if (length > 0 && length == payload.Length - 4)
                    return Encoding.UTF8.GetString(payload, 4, length);
            }

            return Encoding.UTF8.GetString(payload);
        }
    }
}
