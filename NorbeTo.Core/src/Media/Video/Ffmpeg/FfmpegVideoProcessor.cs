using System.Globalization;
using NorbeTo.Core.Media.Video.Ffmpeg.Installation;
using NorbeTo.Domain;

namespace NorbeTo.Core.Media.Video.Ffmpeg;

/// <summary>
/// Makes a video's thumbnail and converts videos to H.264/AAC MP4 (the quality is the encoder's
/// CRF), writing into the app's processed-videos temp folders.
/// </summary>
public sealed class FfmpegVideoProcessor : IFfmpegVideoProcessor
{
    private const int ThumbnailWidth = 640;

    private readonly IFfmpegToolsProvider _tools;

    public FfmpegVideoProcessor(IFfmpegToolsProvider tools) => _tools = tools;

    public async Task<VideoPreview> CreatePreviewAsync(string inputPath, CancellationToken cancellationToken = default)
    {
        var probe = await FfmpegProcess.ProbeAsync(await _tools.GetFfprobePathAsync(cancellationToken).ConfigureAwait(false), inputPath, cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(AppPaths.TempPathProcessedVideoThumbnails);
        var thumbnailPath = Path.Combine(AppPaths.TempPathProcessedVideoThumbnails, Path.GetFileNameWithoutExtension(inputPath) + "_" + Guid.NewGuid().ToString("N") + ".jpg");
        await WriteFrameAsync(await _tools.GetFfmpegPathAsync(cancellationToken).ConfigureAwait(false), inputPath, probe.Duration, ThumbnailWidth, thumbnailPath, cancellationToken).ConfigureAwait(false);
        return new VideoPreview(probe.Width, probe.Height, thumbnailPath);
    }

    public async Task<string> ConvertAsync(
        string inputPath,
        VideoQuality quality = VideoQuality.Good,
        int maxLongSide = 1920,
        CancellationToken cancellationToken = default)
    {
        var probe = await FfmpegProcess.ProbeAsync(await _tools.GetFfprobePathAsync(cancellationToken).ConfigureAwait(false), inputPath, cancellationToken).ConfigureAwait(false);
        var (width, height) = FitEven(probe.Width, probe.Height, maxLongSide);
        Directory.CreateDirectory(AppPaths.TempPathProcessedVideosConverted);
        var outputPath = Path.Combine(AppPaths.TempPathProcessedVideosConverted, Path.GetFileNameWithoutExtension(inputPath) + "_" + Guid.NewGuid().ToString("N") + ".mp4");
        try
        {
            await FfmpegProcess.RunFfmpegAsync(
                await _tools.GetFfmpegPathAsync(cancellationToken).ConfigureAwait(false),
                ["-i", inputPath, "-map", "0:v:0", "-map", "0:a:0?",
                 "-vf", $"scale={width}:{height},setsar=1",
                 "-c:v", "libx264", "-preset", "veryfast", "-crf", ((int)quality).ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p",
                 "-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart", outputPath],
                probe.Duration,
                null,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            File.Delete(outputPath);
            throw;
        }
        return outputPath;
    }

    /// <summary>
    /// Writes one JPEG frame, a second in (or halfway through a shorter video), scaled to
    /// <paramref name="width"/> pixels wide at most.
    /// </summary>
    internal static Task WriteFrameAsync(string ffmpegPath, string inputPath, double duration, int width, string outputPath, CancellationToken cancellationToken) =>
        FfmpegProcess.RunFfmpegAsync(
            ffmpegPath,
            ["-ss", Math.Min(1, duration / 2).ToString("0.###", CultureInfo.InvariantCulture), "-i", inputPath,
             "-frames:v", "1", "-vf", $"scale='min({width},iw)':-2", "-q:v", "3", outputPath],
            0,
            null,
            cancellationToken);

    /// <summary>
    /// The size scaled down so its long side is at most <paramref name="maxLongSide"/>, both sides
    /// even (the encoder needs it): 3840×2160 at 1920 gives 1920×1080, 1001×601 gives 1000×600.
    /// </summary>
    internal static (int Width, int Height) FitEven(int width, int height, int maxLongSide)
    {
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("The video has no frame size.");
        var scale = Math.Min(1, (double)maxLongSide / Math.Max(width, height));
        return (Math.Max(2, (int)(width * scale) / 2 * 2), Math.Max(2, (int)(height * scale) / 2 * 2));
    }
}
