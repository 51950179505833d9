using System.Collections.Generic;

namespace NorbeTo.Core;

/// <summary>
/// One page of a server list. Page is 1-based, TotalCount counts every item of the list.
/// </summary>
public class PagedResult<T>
{
    public IReadOnlyCollection<T> Items { get; init; } = [];
    public int TotalCount { get; init; }
    public int Page { get; init; }
}
