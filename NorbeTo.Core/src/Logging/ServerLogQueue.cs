using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using Microsoft.Extensions.Options;

namespace NorbeTo.Core.Logging;

// Holds accepted entries in process memory before upload.
internal sealed class ServerLogQueue
{
    private readonly Channel<ServerLogEntry> _channel;

    // Creates a bounded single-reader channel.
    public ServerLogQueue(IOptions<ServerLoggingOptions> options)
    {
        // QueueCapacity bounds memory use; when full, the oldest pending entry is discarded so new
        // logs keep flowing and writers never wait.
        _channel = Channel.CreateBounded<ServerLogEntry>(
            new BoundedChannelOptions(options.Value.QueueCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.DropOldest
            });
    }

    // Writes without waiting; ILogger callers must never block.
    public bool TryWrite(ServerLogEntry entry)
    {
        // Returns false only after Complete; with DropOldest a full queue still accepts the entry.
        return _channel.Writer.TryWrite(entry);
    }

    // Reads entries until application shutdown completes the writer.
    public IAsyncEnumerable<ServerLogEntry> ReadAllAsync(CancellationToken cancellationToken)
    {
        // Only the sending service reads, which matches SingleReader; ending depends on completion
        // or cancellation.
        return _channel.Reader.ReadAllAsync(cancellationToken);
    }

    // Releases waiting readers during process shutdown.
    public void Complete()
    {
        // TryComplete is used so a second shutdown call does not throw.
        _channel.Writer.TryComplete();
    }
}
