namespace NorbeTo.Core.Services;

/// <summary>
/// Immutable class for download progress information
/// </summary>
public sealed record DownloadProgress(
    long BytesReceived = 0, 
    long? TotalBytes = null, 
    string? Status = null, 
    bool IsProcessing = false)
{
    /// <summary>
    /// Computed property for percentage (returns null if total is unknown)
    /// </summary>
    public double? Percentage => !IsProcessing && TotalBytes.HasValue && TotalBytes > 0
        ? Math.Clamp(BytesReceived * 100.0 / TotalBytes.Value, 0, 100)
        : null;
}
