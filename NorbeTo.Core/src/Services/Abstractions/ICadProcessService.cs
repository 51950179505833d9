/*
 * Reports whether a host app's process is running and asks for it to close, returning Closed or
 * Cancelled.
 */
using NorbeTo.Core.Plugins;

using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Services.Abstractions;

public interface ICadProcessService
{
    bool IsRunning(HostApp hostApp);

    Task<CadProcessCloseResult> EnsureClosedAsync(
        CadProcessCloseOptions options,
        CancellationToken cancellationToken = default);
}
