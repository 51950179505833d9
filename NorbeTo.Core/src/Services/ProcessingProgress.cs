namespace NorbeTo.Core.Services;

/// <summary>
/// Record for processing progress (could also be 0-100% if needed)
/// </summary>
public sealed record ProcessingProgress(
    double? Percentage = null,
    string? Message = null,
    string? Details = null);
