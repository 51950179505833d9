/*
 * Sends one server log entry asynchronously and reports a send result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Logging;

internal interface IServerLogTransport
{
    Task<ServerLogSendResult> SendAsync(ServerLogEntry entry, CancellationToken cancellationToken);
}
