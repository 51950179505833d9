using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorbeTo.Core.Media.Video.Editing;
using NorbeTo.Core.Media.Video.Ffmpeg;
using NorbeTo.Core.Media.Video.Ffmpeg.Installation;
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Services.ScreenRecorder;
using NorbeTo.Domain;
using Xunit;

namespace NorbeTo.Tests;

/// <summary>
/// Installs the system's ffmpeg and ffprobe the way the app installs its download (a zip served
/// on 127.0.0.1, checked against its SHA-256), then runs the video jobs on a small clip that
/// ffmpeg makes.
/// </summary>
public sealed class VideoToolsFixture : IAsyncLifetime
{
    private HttpListener? _server;

    public string ArchiveChecksum { get; private set; } = "";
    public Uri ArchiveUri { get; private set; } = null!;
    public IHttpClientFactory Clients { get; } = new ServiceCollection()
        .AddHttpClient("FfmpegDownload", client => client.Timeout = Timeout.InfiniteTimeSpan).Services
        .BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    public FfmpegToolsProvider Tools { get; private set; } = null!;
    public string Clip { get; } = Path.Combine(Directory.CreateTempSubdirectory("norbeto-video").FullName, "clip.mp4");

    public FfmpegToolsProvider Provider(string checksum) =>
        new(Clients, new FfmpegOptions { DownloadUri = ArchiveUri, Checksum = checksum }, NullLogger<FfmpegToolsProvider>.Instance);

    public async Task InitializeAsync()
    {
        var bin = Path.GetDirectoryName(Clip)!;
        var package = Directory.CreateDirectory(Path.Combine(bin, "package", "ffmpeg-build", "bin"));
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
            File.Copy(Which(tool), Path.Combine(package.FullName, tool));
        var archive = Path.Combine(bin, "ffmpeg.zip");
        ZipFile.CreateFromDirectory(Path.Combine(bin, "package"), archive);
        var bytes = await File.ReadAllBytesAsync(archive);
        ArchiveChecksum = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        ArchiveUri = new Uri($"http://127.0.0.1:{port}/ffmpeg.zip");
        _server = new HttpListener();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                var context = await _server.GetContextAsync();
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });

        Tools = Provider(ArchiveChecksum);
        await Tools.DownloadAsync();

        // Two seconds of 320×240 at 25 FPS with sound.
        var make = Process.Start(new ProcessStartInfo("ffmpeg",
            ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=2", "-f", "lavfi", "-i", "sine=duration=2",
             "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", Clip]))!;
        await make.WaitForExitAsync();
        Assert.Equal(0, make.ExitCode);
    }

    public Task DisposeAsync()
    {
        _server?.Close();
        return Task.CompletedTask;
    }

    private static string Which(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
        .Select(folder => Path.Combine(folder, tool)).First(File.Exists);
}

public class VideoToolsTests(VideoToolsFixture fixture) : IClassFixture<VideoToolsFixture>
{
    [Fact]
    public async Task Download_installs_only_an_archive_with_the_configured_checksum()
    {
        Assert.True(await fixture.Tools.IsAvailableAsync());
        var installed = await fixture.Tools.GetFfmpegPathAsync();

        var tampered = fixture.Provider(new string('0', 64));
        await Assert.ThrowsAsync<InvalidDataException>(() => tampered.DownloadAsync());
        // The working tools stay in place.
        Assert.Equal(installed, await tampered.GetFfmpegPathAsync());
        Assert.True(File.Exists(installed));
    }

    [Fact]
    public async Task Probe_preview_and_conversion_of_a_video()
    {
        var metadata = await new FfprobeMetadataReader(fixture.Tools).GetMetadataAsync(fixture.Clip);
        Assert.Equal(2, metadata.DurationSeconds, 0.1);
        Assert.Equal(25, metadata.Fps, 0.01);

        var processor = new FfmpegVideoProcessor(fixture.Tools);
        var preview = await processor.CreatePreviewAsync(fixture.Clip);
        Assert.Equal((320, 240), (preview.Width, preview.Height));
        Assert.Equal([0xFF, 0xD8], (await File.ReadAllBytesAsync(preview.ThumbnailPath))[..2]);

        // The long side is brought down to 160 and both sides kept even.
        var converted = await processor.ConvertAsync(fixture.Clip, VideoQuality.Low, 161);
        var media = await new FfmpegVideoEditorService(fixture.Tools).ReadAsync(converted, default);
        Assert.Equal((160, 120), (media.Width, media.Height));

        var text = Path.ChangeExtension(fixture.Clip, ".txt");
        await File.WriteAllTextAsync(text, "not a video");
        await Assert.ThrowsAsync<InvalidDataException>(() => processor.CreatePreviewAsync(text));
    }

    [Fact]
    public async Task Editor_reads_a_clip_and_renders_segments_with_gap_and_speed()
    {
        var editor = new FfmpegVideoEditorService(fixture.Tools);
        await editor.EnsureAvailableAsync(default);
        var media = await editor.ReadAsync(fixture.Clip, default);
        Assert.Equal((320, 240, 25d), (media.Width, media.Height, media.FrameRate));
        Assert.Equal([0xFF, 0xD8], (await editor.CreateThumbnailAsync(media, default))[..2]);
        Assert.False(editor.RequiresPreview(media));

        // 1 s, a 0.5 s gap, then 2 s at double speed: 2.5 s in all.
        var output = Path.Combine(Path.GetDirectoryName(fixture.Clip)!, "render.mp4");
        var reports = new List<double>();
        await editor.RenderAsync(
            [new VideoEditorSegment(media, 0, 1, 0, 1), new VideoEditorSegment(media, 0, 2, 0.5, 2)],
            includeAudio: true,
            new VideoEditorRenderSettings(256, 144, 30, VideoQuality.Low, false),
            output,
            new SyncProgress(reports.Add),
            default);
        var rendered = await editor.ReadAsync(output, default);
        Assert.Equal(2.5, rendered.DurationSeconds, 0.15);
        Assert.Equal((256, 144, 30d), (rendered.Width, rendered.Height, rendered.FrameRate));
        Assert.Equal(100, reports[^1]);

        await Assert.ThrowsAsync<ArgumentException>(() => editor.RenderAsync(
            [new VideoEditorSegment(media, 0, 1, 0, 1)], false, new VideoEditorRenderSettings(255, 144, 30, VideoQuality.Low, false), output, null, default));
    }

    [Fact]
    public async Task A_recording_ffmpeg_cannot_start_fails_with_its_error_and_leaves_the_recorder_free()
    {
        // GDI capture exists only on Windows, so ffmpeg refuses its options here.
        var output = Directory.CreateTempSubdirectory("norbeto-recording").FullName;
        var recorder = new FfmpegScreenRecorderService(fixture.Tools, new ScreenRecorderOptions { OutputDirectory = output }, NullLogger<FfmpegScreenRecorderService>.Instance);
        var region = new ScreenCaptureRegion(new CaptureDisplay(0, 0, @"\\.\DISPLAY1", 0, 0, 1920, 1080), 0, 0, 640, 360);
        var settings = new ScreenRecordingSettings(VideoQuality.Good, 30, ScreenRecordingMethod.GdiBitBlt);

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StartAsync(region, settings));
        // The exit code and ffmpeg's own error lines.
        Assert.Contains("FFmpeg exit code 1", failure.Message);
        Assert.Contains("offset_x", failure.Message);
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StartAsync(region, settings));
        Assert.DoesNotContain("already running", again.Message);
        await recorder.StopAsync();
        Assert.Empty(Directory.GetFiles(output, "*.mp4"));

        var window = new CaptureWindow(1, 1, "Editor", "app");
        await Assert.ThrowsAsync<ArgumentException>(() => recorder.StartAsync(window, settings with { Method = ScreenRecordingMethod.DesktopDuplication }));
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
