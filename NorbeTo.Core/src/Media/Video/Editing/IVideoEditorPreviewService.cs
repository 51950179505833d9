/*
 * Decides if editor media needs a preview and prepares it, returning a string with optional
 * progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Media.Video.Editing;

public interface IVideoEditorPreviewService
{
    bool RequiresPreview(VideoEditorMedia media);

    Task<string> PreparePreviewAsync(
        VideoEditorMedia media,
        IProgress<double>? progress,
        CancellationToken cancellationToken);
}
