/*
 * Runs the video tools end to end with the real ffmpeg and ffprobe found on PATH.
 * VideoToolsFixture packs both into a zip, hashes it, serves it from a loopback HttpListener and
 * installs it through FfmpegToolsProvider. It then has ffmpeg generate a short test clip.
 * VideoToolsTests shares that single install and clip across its tests through IClassFixture.
 * ScreenRecorderTests puts a shell script that always fails in ffmpeg's place and reads the
 * command line the recorder built from the exception message.
 */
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
using NorbeTo.Core.Services;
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
    /// <summary>
    /// Serves the archive for the fixture's lifetime; DisposeAsync closes it.
    /// </summary>
    private HttpListener? _server;

    /// <summary>
    /// The lowercase hex SHA-256 of the zip, empty until InitializeAsync runs.
    /// </summary>
    public string ArchiveChecksum { get; private set; } = "";
    public Uri ArchiveUri { get; private set; } = null!;
    /// <summary>
    /// The timeout is infinite, so a slow copy of the archive is not cut off by HttpClient's
    /// default timeout.
    /// </summary>
    public IHttpClientFactory Clients { get; } = new ServiceCollection()
        .AddHttpClient("FfmpegDownload", client => client.Timeout = Timeout.InfiniteTimeSpan).Services
        .BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    public FfmpegToolsProvider Tools { get; private set; } = null!;
    /// <summary>
    /// A fresh temp folder that also holds the package tree, the zip and the files later tests
    /// write.
    /// </summary>
    public string Clip { get; } = Path.Combine(Directory.CreateTempSubdirectory("norbeto-video").FullName, "clip.mp4");

    /// <summary>
    /// Builds a provider for the same archive with any checksum, so a test can try a wrong one.
    /// </summary>
    public FfmpegToolsProvider Provider(string checksum) =>
        new(Clients, new FfmpegOptions { DownloadUri = ArchiveUri, Checksum = checksum }, NullLogger<FfmpegToolsProvider>.Instance);

    public async Task InitializeAsync()
    {
        var bin = Path.GetDirectoryName(Clip)!;
        // The tools sit under ffmpeg-build/bin inside the zip, so installing the download must
        // find them below a top folder.
        var package = Directory.CreateDirectory(Path.Combine(bin, "package", "ffmpeg-build", "bin"));
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
            File.Copy(Which(tool), Path.Combine(package.FullName, tool));
        var archive = Path.Combine(bin, "ffmpeg.zip");
        // Without includeBaseDirectory the entries are relative to "package", so the zip's root
        // holds ffmpeg-build.
        ZipFile.CreateFromDirectory(Path.Combine(bin, "package"), archive);
        var bytes = await File.ReadAllBytesAsync(archive);
        ArchiveChecksum = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // Port 0 lets the system choose a free port. The listener is stopped at once so
        // HttpListener can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        ArchiveUri = new Uri($"http://127.0.0.1:{port}/ffmpeg.zip");
        _server = new HttpListener();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        // Answers every request with the whole zip, whatever its path, until closing the listener
        // ends the loop.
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

        // One download serves every test in the class.
        Tools = Provider(ArchiveChecksum);
        await Tools.DownloadAsync();

        // Two seconds of 320×240 at 25 FPS with sound.
        var make = Process.Start(new ProcessStartInfo("ffmpeg",
            ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=2", "-f", "lavfi", "-i", "sine=duration=2",
             "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", Clip]))!;
        // A nonzero exit fails fixture setup, and with it every test that uses the fixture.
        await make.WaitForExitAsync();
        Assert.Equal(0, make.ExitCode);
    }

    public Task DisposeAsync()
    {
        _server?.Close();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the first PATH folder's file with the exact name and no extension; First throws
    /// InvalidOperationException if no folder has it.
    /// </summary>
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

        // The 64 digits match the length of a SHA-256 hex digest. Both providers are expected to
        // report the same install path, which is why the refused download must leave it alone.
        var tampered = fixture.Provider(new string('0', 64));
        await Assert.ThrowsAsync<InvalidDataException>(() => tampered.DownloadAsync());
        // The working tools stay in place.
        Assert.Equal(installed, await tampered.GetFfmpegPathAsync());
        Assert.True(File.Exists(installed));
    }

    [Fact]
    public async Task Probe_preview_and_conversion_of_a_video()
    {
        // Duration and frame rate are compared within tolerances of 0.1 s and 0.01 FPS.
        var metadata = await new FfprobeMetadataReader(fixture.Tools).GetMetadataAsync(fixture.Clip);
        Assert.Equal(2, metadata.DurationSeconds, 0.1);
        Assert.Equal(25, metadata.Fps, 0.01);

        var processor = new FfmpegVideoProcessor(fixture.Tools);
        var preview = await processor.CreatePreviewAsync(fixture.Clip);
        Assert.Equal((320, 240), (preview.Width, preview.Height));
        // A preview thumbnail must begin with the JPEG start-of-image bytes.
        Assert.Equal([0xFF, 0xD8], (await File.ReadAllBytesAsync(preview.ThumbnailPath))[..2]);

        // The long side is brought down to 160 and both sides kept even.
        var converted = await processor.ConvertAsync(fixture.Clip, VideoQuality.Low, 161);
        // 161 is rounded down to the even 160, a scale of 160/320 = 0.5, which gives 240 × 0.5 =
        // 120 for the short side.
        var media = await new FfmpegVideoEditorService(fixture.Tools).ReadAsync(converted, default);
        Assert.Equal((160, 120), (media.Width, media.Height));

        var text = Path.ChangeExtension(fixture.Clip, ".txt");
        await File.WriteAllTextAsync(text, "not a video");
        // A file that is not a video is rejected with InvalidDataException rather than yielding a
        // preview.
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
        // This H.264 clip is expected to play without a preview.
        Assert.False(editor.RequiresPreview(media));

        // 1 s, a 0.5 s gap, then 2 s at double speed: 2.5 s in all.
        var output = Path.Combine(Path.GetDirectoryName(fixture.Clip)!, "render.mp4");
        // Progress values are gathered in report order so the final one can be checked.
        var reports = new List<double>();
        await editor.RenderAsync(
            [new VideoEditorSegment(media, 0, 1, 0, 1), new VideoEditorSegment(media, 0, 2, 0.5, 2)],
            includeAudio: true,
            new VideoEditorRenderSettings(256, 144, 30, VideoQuality.Low, false),
            output,
            new SyncProgress(reports.Add),
            default);
        var rendered = await editor.ReadAsync(output, default);
        // From the comment above: 1 + 0.5 + 2 / 2 = 2.5 s, checked within 0.15 s.
        Assert.Equal(2.5, rendered.DurationSeconds, 0.15);
        Assert.Equal((256, 144, 30d), (rendered.Width, rendered.Height, rendered.FrameRate));
        // The last progress report must be 100.
        Assert.Equal(100, reports[^1]);

        // The odd width 255 is rejected with ArgumentException, and a null progress is accepted as
        // an argument.
        await Assert.ThrowsAsync<ArgumentException>(() => editor.RenderAsync(
            [new VideoEditorSegment(media, 0, 1, 0, 1)], false, new VideoEditorRenderSettings(255, 144, 30, VideoQuality.Low, false), output, null, default));
    }

    /// <summary>
    /// Calls back on the reporting thread itself, unlike Progress&lt;T&gt;, which posts its
    /// callbacks. That way every report is in the list by the time RenderAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}

/// <summary>
/// The screen recorder's own rules, with a script in ffmpeg's place that fails at once and reports
/// the arguments it was given (and, for desktop duplication, its refusal of the display): no
/// capture runs.
/// </summary>
public class ScreenRecorderTests
{
    /// <summary>
    /// Points the recorder at the script. GetFfprobePathAsync throws, so the test fails if
    /// recording ever asks for ffprobe.
    /// </summary>
    private sealed class ScriptTools(string ffmpeg) : IFfmpegToolsProvider
    {
        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task DownloadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task DownloadAsync(IProgress<DownloadProgress>? progress, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<string> GetFfmpegPathAsync(CancellationToken cancellationToken = default) => Task.FromResult(ffmpeg);
        public Task<string> GetFfprobePathAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Recorder_CapturesInVirtualDesktopCoordinatesAtEvenSizes_AndFallsBackFromARefusedDesktopDuplication()
    {
        var folder = Directory.CreateTempSubdirectory("norbeto-recorder").FullName;
        var ffmpeg = Path.Combine(folder, "ffmpeg");
        // The script writes its arguments to stderr and adds a refusal line when they contain
        // ddagrab. It always exits 1, so each start attempt fails with stderr available for the
        // exception message.
        File.WriteAllText(ffmpeg, """
            #!/bin/sh
            echo "$*" >&2
            case "$*" in *ddagrab*) echo "[Parsed_ddagrab_0 @ 0x1] Selected output not supported" >&2 ;; esac
            exit 1
            """);
        // Marks the script executable so it can run as a program.
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var recorder = new FfmpegScreenRecorderService(new ScriptTools(ffmpeg), new ScreenRecorderOptions { OutputDirectory = folder }, NullLogger<FfmpegScreenRecorderService>.Instance);
        // An odd-sized area of the second display, which stands right of a 1920-wide first one.
        var region = new ScreenCaptureRegion(new CaptureDisplay(0, 1, @"\\.\DISPLAY2", 1920, 0, 1920, 1080), 10, 20, 641, 361);
        // The expected gdigrab offsets are 1920 + 10 = 1930 and 0 + 20 = 20. The size 641x361 is
        // rounded down to the even 640x360.
        var settings = new ScreenRecordingSettings(VideoQuality.Good, 30, ScreenRecordingMethod.GdiBitBlt);

        var gdi = await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StartAsync(region, settings));
        // In Auto mode the refusal from the script is expected to lead to a gfxcapture attempt.
        // That attempt crops 640:360 at 10:20 within the display, not in desktop coordinates.
        var auto = await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StartAsync(region, settings with { Method = ScreenRecordingMethod.Auto }));

        Assert.Contains("-f gdigrab -framerate 30 -draw_mouse 1 -offset_x 1930 -offset_y 20 -video_size 640x360 -i desktop", gdi.Message);
        Assert.Contains("gfxcapture=hmonitor=0x0:capture_cursor=1:max_framerate=30,hwdownload,format=bgra,crop=640:360:10:20", auto.Message);
        // A window cannot be captured by desktop duplication; the recorder rejects the combination
        // with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => recorder.StartAsync(new CaptureWindow(1, 1, "Editor", "app"), settings with { Method = ScreenRecordingMethod.DesktopDuplication }));
    }
}
