/*
 * Values are given explicitly, so each state keeps its integer even if members are reordered;
 * Pending, 0, is the default.
 */
namespace NorbeTo.Domain.Media.Analysis;

public enum AnalysisState
{
    Pending = 0,
    Succeeded = 1,
    Failed = 2,
    Cancelled = 3
}
