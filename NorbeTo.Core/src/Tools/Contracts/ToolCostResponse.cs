/*
 * Response carrying the cost of a tool run as a required decimal.
 */
namespace NorbeTo.Core.Tools.Contracts;

public sealed class ToolCostResponse
{
    public required decimal Cost { get; init; }
}
