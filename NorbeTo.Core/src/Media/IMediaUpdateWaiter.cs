using System;
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Domain.Media;

namespace NorbeTo.Core.Media;

/// <summary>
/// Completes when an update notification for the given media id arrives; null when none comes
/// within the waiter's time limit.
/// </summary>
public interface IMediaUpdateWaiter
{
    Task<MediaUpdatedNotification?> WaitAsync(
        Guid mediaId,
        CancellationToken cancellationToken = default);
}
