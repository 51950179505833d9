/*
 * Tracks unwatched node ids, each with the UTC time it was last marked, in a concurrent
 * dictionary, and raises a count event after every change that alters the set.
 */
using System.Collections.Concurrent;
using System.Windows;

namespace NorbeTo.Services;

public class UnwatchedService : IUnwatchedService
{
    private readonly ConcurrentDictionary<Guid, DateTime> _unwatchedNodes = new();
    
    public event Action<int> UnwatchedCountChanged;
    
    public UnwatchedService()
    {
        
    }

    private void RaiseUnwatchedCountChanged()
    {
        var count = _unwatchedNodes.Count;

        var dispatcher = Application.Current?.Dispatcher;
        // Off the UI thread the event is queued to the dispatcher with the count captured
        // beforehand; without an application dispatcher it fires inline.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() =>
            {
                UnwatchedCountChanged?.Invoke(count);
            });
            return;
        }

        UnwatchedCountChanged?.Invoke(count);
    }
    
    public void MarkUnwatched(Guid nodeId)
    {
        _unwatchedNodes[nodeId] = DateTime.UtcNow;
        RaiseUnwatchedCountChanged();
    }

    public void RemoveUnwatched(Guid nodeId)
    {
        // Removing an id that is not tracked raises nothing.
        if (_unwatchedNodes.TryRemove(nodeId, out _))
        {
            RaiseUnwatchedCountChanged();
        }
    }

    public void ClearUnwatched()
    {
        _unwatchedNodes.Clear();
        RaiseUnwatchedCountChanged();
    }

    public int UnwatchedCount()
    {
        return _unwatchedNodes.Count;
    }

    public Guid LastUnwatched()
    {
        if (_unwatchedNodes.IsEmpty)
        {
            return Guid.Empty;
        }

        // Newest timestamp wins, so re-marking a node makes it the latest.
        return _unwatchedNodes.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
    }
}
