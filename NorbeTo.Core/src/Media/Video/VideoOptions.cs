namespace NorbeTo.Core.Media.Video;

/// <summary>
/// Limits on the videos sent to the server (configuration section "Video").
/// </summary>
public sealed class VideoOptions
{
    public int MaxInputSizeMB { get; set; }

    public int MaxConvertedSizeMB { get; set; }

    public int MaxLengthSeconds { get; set; }

    /// <summary>
    /// Throws when a converted video is larger than MaxConvertedSizeMB.
    /// </summary>
    public void ValidateConvertedSize(long bytes)
    {
        if (bytes > MaxConvertedSizeMB * 1024L * 1024L)
            throw new InvalidOperationException(
                $"The video is too large ({bytes / (1024d * 1024d):0.#} MB). The limit is {MaxConvertedSizeMB} MB.");
    }

    /// <summary>
    /// Throws when a video is longer than MaxLengthSeconds or its length is unknown.
    /// </summary>
    public void ValidateDuration(double seconds)
    {
        if (double.IsNaN(seconds) || seconds <= 0)
            throw new InvalidOperationException("The length of the video could not be read.");
        if (seconds > MaxLengthSeconds)
            throw new InvalidOperationException(
                $"The video is too long ({seconds:0.#} s). The limit is {MaxLengthSeconds} s.");
    }
}
