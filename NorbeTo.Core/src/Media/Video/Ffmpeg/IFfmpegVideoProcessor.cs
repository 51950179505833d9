/*
 * Declares preview creation and conversion of video files through ffmpeg. It also declares
 * MediaToolRunner, a delegate that runs an executable with arguments and yields its exit code,
 * standard output and standard error, so the tool call can be supplied as a function.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Domain;

namespace NorbeTo.Core.Media.Video.Ffmpeg;

/// <summary>
/// Defaults to Good quality and a long side of at most 1920 pixels.
/// </summary>
public interface IFfmpegVideoProcessor
{
    Task<VideoPreview> CreatePreviewAsync(string inputPath, CancellationToken cancellationToken = default);

    Task<string> ConvertAsync(
        string inputPath,
        VideoQuality quality = VideoQuality.Good,
        int maxLongSide = 1920,
        CancellationToken cancellationToken = default);
}

internal delegate Task<(int ExitCode, string StandardOutput, string StandardError)> MediaToolRunner(
    string executable,
    IEnumerable<string> arguments,
    CancellationToken cancellationToken);
