/*
 * Wraps the Velopack update steps: install status, current version, checking, downloading, then
 * applying and restarting. The UpdateInfo from CheckForUpdatesAsync, null when there is none,
 * feeds the last two steps.
 */
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace NorbeTo.Core.Services;

internal interface IApplicationUpdateClient
{
    bool IsInstalled { get; }

    SemanticVersion? CurrentVersion { get; }

    Task<UpdateInfo?> CheckForUpdatesAsync();

    Task DownloadUpdatesAsync(UpdateInfo updates, CancellationToken cancellationToken);

    void ApplyUpdatesAndRestart(UpdateInfo updates);
}
