/*
 * Video editing operations: checking that the editor is available, reading a file path into
 * VideoEditorMedia, making a thumbnail as a byte array, and rendering a list of segments to an
 * output path. Audio can be included or dropped, and the render can be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Media.Video.Editing;

public interface IVideoEditorService
{
    Task EnsureAvailableAsync(CancellationToken cancellationToken);

    Task<VideoEditorMedia> ReadAsync(string path, CancellationToken cancellationToken);

    Task<byte[]> CreateThumbnailAsync(VideoEditorMedia media, CancellationToken cancellationToken);

    /// <summary>
    /// Progress, when given, reports the percentage done (0 to 100); passing null skips reporting.
    /// </summary>
    Task RenderAsync(
        IReadOnlyList<VideoEditorSegment> segments,
        bool includeAudio,
        VideoEditorRenderSettings settings,
        string outputPath,
        IProgress<double>? progress,
        CancellationToken cancellationToken);
}
