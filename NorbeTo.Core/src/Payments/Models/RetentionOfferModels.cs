namespace NorbeTo.Core.Payments.Models;

/// <summary>
/// The offer shown to a customer about to cancel: free days with some engines.
/// </summary>
public class RetentionOfferDto
{
    public bool IsAvailable { get; init; }
    public int FreeDays { get; init; }
    public IReadOnlyList<OfferedEngineDto> Engines { get; init; } = [];
}

public class AcceptRetentionOfferResult
{
    public DateTime FreeUntil { get; init; }
    public IReadOnlyList<OfferedEngineDto> Engines { get; init; } = [];
}

public class OfferedEngineDto
{
    public string Name { get; init; } = string.Empty;
    public bool IsFree { get; init; }
}
