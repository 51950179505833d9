/*
 * Pairs a display label with an optional media kind for history filtering.
 */
using NorbeTo.Domain;

namespace NorbeTo.ViewModels.History;

public class HistoryMediaFilterOption
{
    public required string DisplayName { get; init; }
    public MediaKind? MediaKind { get; init; }
}
