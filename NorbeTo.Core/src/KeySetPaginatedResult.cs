/*
 * Carries one page of keyset-paginated items with total and remaining counts. HasMore is optional
 * and defaults to false.
 */
using System.Collections.Generic;

namespace NorbeTo.Core;

public class KeySetPaginatedResult<T>
{
    public required IReadOnlyCollection<T> Items { get; init; }
    public required int TotalCount { get; init; }
    public required int RemainingCount { get; init; }
    public bool HasMore { get; init; }
}
