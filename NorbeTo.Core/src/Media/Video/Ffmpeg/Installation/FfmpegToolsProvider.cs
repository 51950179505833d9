using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Services;

namespace NorbeTo.Core.Media.Video.Ffmpeg.Installation;

/// <summary>
/// Keeps ffmpeg and ffprobe in the app's Extensions folder. The download (a zip holding both
/// executables, in any folder) comes from FfmpegOptions.DownloadUri through the "FfmpegDownload"
/// client, and is installed only when its SHA-256 equals FfmpegOptions.Checksum.
/// </summary>
public sealed class FfmpegToolsProvider : IFfmpegToolsProvider
{
    private static readonly string ExecutableSuffix = OperatingSystem.IsWindows() ? ".exe" : "";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly FfmpegOptions _options;
    private readonly ILogger<FfmpegToolsProvider> _logger;
    private readonly SemaphoreSlim _installLock = new(1, 1);
    private readonly string _installDirectory = Path.Combine(AppPaths.AppDataExtensionsPath, "ffmpeg");

    public FfmpegToolsProvider(IHttpClientFactory httpClientFactory, FfmpegOptions options, ILogger<FfmpegToolsProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    private string FfmpegPath => Path.Combine(_installDirectory, "ffmpeg" + ExecutableSuffix);

    private string FfprobePath => Path.Combine(_installDirectory, "ffprobe" + ExecutableSuffix);

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(File.Exists(FfmpegPath) && File.Exists(FfprobePath));

    public Task DownloadAsync(CancellationToken cancellationToken = default) =>
        DownloadAsync(null, cancellationToken);

    public async Task DownloadAsync(IProgress<DownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        var uri = _options.DownloadUri
            ?? throw new InvalidOperationException("No download address is configured for the video converter (Ffmpeg:DownloadUri).");

        await _installLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        var archivePath = Path.Combine(AppPaths.AppDataExtensionsPath, "ffmpeg-" + Guid.NewGuid().ToString("N") + ".zip");
        var stagingDirectory = _installDirectory + "-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataExtensionsPath);
            var checksum = await DownloadArchiveAsync(uri, archivePath, progress, cancellationToken).ConfigureAwait(false);
            // Nothing from a download that fails the check is unpacked, so a tampered or truncated
            // file never replaces working tools.
            if (!string.Equals(checksum, _options.Checksum.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded video converter failed its checksum check. Please try again.");

            progress?.Report(new DownloadProgress(new FileInfo(archivePath).Length, null, "Installing video converter…", IsProcessing: true));
            Extract(archivePath, stagingDirectory);
            cancellationToken.ThrowIfCancellationRequested();

            if (Directory.Exists(_installDirectory))
                Directory.Delete(_installDirectory, recursive: true);
            Directory.Move(stagingDirectory, _installDirectory);
            _logger.LogInformation("Video converter installed in {Directory} from {Uri}.", _installDirectory, uri);
        }
        finally
        {
            TryDelete(() => File.Delete(archivePath));
            TryDelete(() => { if (Directory.Exists(stagingDirectory)) Directory.Delete(stagingDirectory, recursive: true); });
            _installLock.Release();
        }
    }

    public async Task<string> GetFfmpegPathAsync(CancellationToken cancellationToken = default) =>
        await IsAvailableAsync(cancellationToken).ConfigureAwait(false) ? FfmpegPath : throw NotInstalled();

    public async Task<string> GetFfprobePathAsync(CancellationToken cancellationToken = default) =>
        await IsAvailableAsync(cancellationToken).ConfigureAwait(false) ? FfprobePath : throw NotInstalled();

    private static InvalidOperationException NotInstalled() =>
        new("The Video Converter plugin is not installed. Download it and try again.");

    /// <summary>
    /// Writes the download to <paramref name="archivePath"/> and returns its SHA-256 as hex.
    /// </summary>
    private async Task<string> DownloadArchiveAsync(Uri uri, string archivePath, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("FfmpegDownload");
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var target = File.Create(archivePath);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;
            progress?.Report(new DownloadProgress(received, total, "Downloading video converter…"));
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Unpacks the folder that holds ffmpeg (with any libraries beside it) flat into
    /// <paramref name="directory"/>.
    /// </summary>
    private static void Extract(string archivePath, string directory)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        var ffmpeg = archive.Entries.FirstOrDefault(entry => entry.Name.Equals("ffmpeg" + ExecutableSuffix, StringComparison.OrdinalIgnoreCase));
        var folder = ffmpeg?.FullName[..^ffmpeg.Name.Length];
        var entries = archive.Entries
            .Where(entry => entry.Name.Length > 0 && entry.FullName[..^entry.Name.Length] == folder)
            .ToList();
        if (ffmpeg is null || !entries.Any(entry => entry.Name.Equals("ffprobe" + ExecutableSuffix, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The downloaded video converter does not contain ffmpeg and ffprobe.");

        Directory.CreateDirectory(directory);
        foreach (var entry in entries)
            entry.ExtractToFile(Path.Combine(directory, entry.Name.ToLowerInvariant()), overwrite: true);
    }

    private void TryDelete(Action delete)
    {
        try { delete(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "A temporary file of the video converter download could not be deleted.");
        }
    }
}
