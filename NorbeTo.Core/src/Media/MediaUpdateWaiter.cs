using NorbeTo.Domain.Media;

namespace NorbeTo.Core.Media;

/// <summary>
/// Hands the server's media update notifications (fed by the realtime handler) to whoever waits
/// for that media id. A notification that comes before anyone waits (the server may finish
/// before the upload call returns) is kept for the time limit and given to the next waiter.
/// </summary>
public sealed class MediaUpdateWaiter : IMediaUpdateWaiter
{
    internal static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(2);

    private readonly object _sync = new();
    private readonly Dictionary<Guid, List<TaskCompletionSource<MediaUpdatedNotification?>>> _waiters = new();
    private readonly Dictionary<Guid, (MediaUpdatedNotification Notification, DateTime ReceivedAt)> _early = new();
    private readonly TimeProvider _timeProvider = TimeProvider.System;

    public async Task<MediaUpdatedNotification?> WaitAsync(Guid mediaId, CancellationToken cancellationToken = default)
    {
        var waiter = new TaskCompletionSource<MediaUpdatedNotification?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            DropExpired();
            if (_early.Remove(mediaId, out var early))
                return early.Notification;

            if (!_waiters.TryGetValue(mediaId, out var list))
                _waiters[mediaId] = list = [];
            list.Add(waiter);
        }

        try
        {
            return await waiter.Task.WaitAsync(WaitLimit, _timeProvider, cancellationToken);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            lock (_sync)
            {
                if (_waiters.TryGetValue(mediaId, out var list) && list.Remove(waiter) && list.Count == 0)
                    _waiters.Remove(mediaId);
            }
        }
    }

    /// <summary>
    /// Completes every wait for the notification's media id, or keeps it for the next one.
    /// </summary>
    internal void Notify(MediaUpdatedNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        List<TaskCompletionSource<MediaUpdatedNotification?>>? waiting;
        lock (_sync)
        {
            DropExpired();
            if (!_waiters.Remove(notification.MediaId, out waiting))
            {
                _early[notification.MediaId] = (notification, _timeProvider.GetUtcNow().UtcDateTime);
                return;
            }
        }

        foreach (var waiter in waiting)
            waiter.TrySetResult(notification);
    }

    private void DropExpired()
    {
        var oldest = _timeProvider.GetUtcNow().UtcDateTime - WaitLimit;
        foreach (var id in _early.Where(pair => pair.Value.ReceivedAt < oldest).Select(pair => pair.Key).ToList())
            _early.Remove(id);
    }
}
