using NorbeTo.Domain;

namespace NorbeTo.Core.Models.ScreenRecorder;

/// <summary>
/// How a screen recording is encoded and captured.
/// </summary>
public sealed record ScreenRecordingSettings(VideoQuality Quality, int FrameRate, ScreenRecordingMethod Method)
{
    public const VideoQuality DefaultQuality = VideoQuality.Good;

    public const int DefaultFrameRate = 30;

    public static IReadOnlyList<int> SupportedFrameRates { get; } = [15, 24, 30, 60];

    /// <summary>
    /// Throws when the quality, frame rate or method is not one the recorder supports.
    /// </summary>
    public void Validate()
    {
        if (!Enum.IsDefined(Quality))
            throw new ArgumentOutOfRangeException(nameof(Quality), Quality, "Choose a supported video quality.");
        if (!SupportedFrameRates.Contains(FrameRate))
            throw new ArgumentOutOfRangeException(nameof(FrameRate), FrameRate,
                $"Choose a frame rate of {string.Join(", ", SupportedFrameRates)} FPS.");
        if (!Enum.IsDefined(Method))
            throw new ArgumentOutOfRangeException(nameof(Method), Method, "Choose a supported recording method.");
    }
}
