/*
 * Tracks unwatched node ids with mark, remove, count, last entry, clear and a count-changed event.
 */
namespace NorbeTo.Services;

public interface IUnwatchedService
{
    event Action<int> UnwatchedCountChanged;

    int UnwatchedCount();

    void MarkUnwatched(Guid nodeId);

    void RemoveUnwatched(Guid nodeId);

    Guid LastUnwatched();

    void ClearUnwatched();
}
