namespace NorbeTo.Core.Media.Video.Ffmpeg;

/// <summary>
/// Where the ffmpeg tools are downloaded from and the SHA-256 of the download (configuration
/// section "Ffmpeg").
/// </summary>
public sealed class FfmpegOptions
{
    public Uri? DownloadUri { get; set; }

    public string Checksum { get; set; } = string.Empty;
}
