using NorbeTo.Core.Media.Video.Ffmpeg.Installation;
using NorbeTo.Domain;

namespace NorbeTo.Core.Media.Video.Ffmpeg;

/// <summary>
/// Reads a video's length and frame rate with the installed ffprobe.
/// </summary>
public sealed class FfprobeMetadataReader : IFfprobeMetadataReader
{
    private readonly IFfmpegToolsProvider _tools;

    public FfprobeMetadataReader(IFfmpegToolsProvider tools) => _tools = tools;

    public async Task<VideoMetadata> GetMetadataAsync(string inputPath, CancellationToken cancellationToken = default)
    {
        var ffprobe = await _tools.GetFfprobePathAsync(cancellationToken).ConfigureAwait(false);
        var probe = await FfmpegProcess.ProbeAsync(ffprobe, inputPath, cancellationToken).ConfigureAwait(false);
        return new VideoMetadata(probe.Duration, probe.FrameRate);
    }
}
