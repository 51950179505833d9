/*
 * Tracks which announcement ids are seen: list, query, mark.
 */
using System.Collections.Generic;

namespace NorbeTo.Core.Services.Abstractions;

public interface IAnnouncementStateStore
{
    IReadOnlyList<int> GetSeenIds();
    bool HasSeenId(int id);
    void MarkIdSeen(int id);
}
