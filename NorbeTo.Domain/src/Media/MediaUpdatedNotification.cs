/*
 * Record bundling a media item's size, polymorphic metadata and analysis state; the thumbnail URL,
 * error code and error message default to null when omitted.
 */
using NorbeTo.Domain.Media.Analysis;

namespace NorbeTo.Domain.Media;

public sealed record MediaUpdatedNotification(
    Guid MediaId,
    int Width,
    int Height,
    MediaMetadata Metadata,
    AnalysisState AnalysisState,
    string? ThumbnailUrl = null, 
    string? ErrorCode = null, 
    string? ErrorMessage = null
);
