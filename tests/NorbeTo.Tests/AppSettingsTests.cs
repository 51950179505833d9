using Xunit;
using Microsoft.Extensions.Configuration;
using NorbeTo.Core.Logging;
using NorbeTo.Core.Media.Video;
using NorbeTo.Core.Media.Video.Ffmpeg;

namespace NorbeTo.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// The app's host needs its shipped appsettings.json: the server address, the Video and Ffmpeg
    /// sections (read as required sections and validated at start) and ServerLogging (validated).
    /// </summary>
    [Fact]
    public void ShippedSettingsHoldWhatTheHostStartReads()
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "app", "appsettings.json"), optional: false)
            .Build();

        Assert.True(Uri.TryCreate(configuration["ExternalClients:Server:Address"], UriKind.Absolute, out var server));
        Assert.True(server.IsLoopback);

        var video = configuration.GetRequiredSection("Video").Get<VideoOptions>()!;
        video.ValidateDuration(video.MaxLengthSeconds);
        Assert.Throws<InvalidOperationException>(() => video.ValidateDuration(video.MaxLengthSeconds + 1));
        Assert.True(video.MaxInputSizeMB > 0 && video.MaxConvertedSizeMB > 0);

        var ffmpeg = configuration.GetRequiredSection("Ffmpeg").Get<FfmpegOptions>()!;
        Assert.Equal(Uri.UriSchemeHttps, ffmpeg.DownloadUri!.Scheme);
        Assert.Matches("^[0-9a-fA-F]{64}$", ffmpeg.Checksum);

        var logging = configuration.GetSection(ServerLoggingOptions.SectionName).Get<ServerLoggingOptions>()!;
        Assert.True(new ServerLoggingOptionsValidator().Validate(string.Empty, logging).Succeeded);
    }
}
