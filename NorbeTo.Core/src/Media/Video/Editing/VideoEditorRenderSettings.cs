using NorbeTo.Domain;

namespace NorbeTo.Core.Media.Video.Editing;

/// <summary>
/// The output of a video editor render: frame size, frame rate, quality and whether frames are
/// interpolated by optical flow when the frame rate changes.
/// </summary>
public sealed record VideoEditorRenderSettings(int Width, int Height, double FrameRate, VideoQuality Quality, bool OpticalFlow)
{
    public const int MinDimension = 16;

    public const int MaxDimension = 7680;

    public static IReadOnlyList<double> SupportedFrameRates { get; } = [24, 25, 30, 50, 60];

    public static VideoEditorRenderSettings Default { get; } = new(1920, 1080, 30, VideoQuality.Good, false);

    /// <summary>
    /// The media's own frame size (made even and kept within the limits, aspect ratio kept) and
    /// the supported frame rate nearest to its own.
    /// </summary>
    public static VideoEditorRenderSettings FromMedia(VideoEditorMedia media)
    {
        if (media.Width <= 0 || media.Height <= 0)
            return Default;

        double scale = Math.Min(1, (double)MaxDimension / Math.Max(media.Width, media.Height));
        int width = Even(media.Width * scale);
        int height = Even(media.Height * scale);
        double frameRate = media.FrameRate > 0
            ? SupportedFrameRates.MinBy(rate => Math.Abs(rate - media.FrameRate))
            : Default.FrameRate;
        return new VideoEditorRenderSettings(width, height, frameRate, Default.Quality, false);
    }

    /// <summary>
    /// Null when the settings can be rendered, else the reason they cannot.
    /// </summary>
    public string? ValidationError
    {
        get
        {
            if (Width is < MinDimension or > MaxDimension || Height is < MinDimension or > MaxDimension)
                return $"Width and height must be between {MinDimension} and {MaxDimension} pixels.";
            if (Width % 2 != 0 || Height % 2 != 0)
                return "Width and height must be even numbers.";
            if (!SupportedFrameRates.Contains(FrameRate))
                return $"Choose a frame rate of {string.Join(", ", SupportedFrameRates)} FPS.";
            if (!Enum.IsDefined(Quality))
                return "Choose a supported quality.";
            return null;
        }
    }

    private static int Even(double value) => Math.Max(MinDimension, (int)Math.Round(value / 2) * 2);
}
