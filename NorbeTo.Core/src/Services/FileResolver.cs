/*
 * Turns a source (a remote URL, a rooted local path or a file URI) into a file in the media cache
 * whose name is derived from the source string, and copies cached files into per-kind user
 * folders. ResolveAsync builds the cache path, then EnsureFileExistsAsync checks for a non-empty
 * cached file, takes a per-path async lock and checks again before fetching. DownloadToFileAsync
 * tries CopyLocalFileAsync first and falls back to HTTP. Both write to a uniquely named temp file
 * and move it into place, so a partly written file never sits at the cache path. CopyToOutput and
 * EnsureGeneratedOutputFile place results in the folder ChooseLocation picks for each MediaKind.
 */
using AsyncKeyedLock;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Models;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;

namespace NorbeTo.Core.Services;

/// <summary>
/// Resolves final MediaUrl for generated files.
/// Every non-empty source is normalized into a stable local cache path.
/// Remote results are downloaded once; local sources are copied/adopted into the same cache.
/// </summary>
public sealed class FileResolver : IFileResolver
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<FileResolver> _logger;

    /// <summary>
    /// Keyed by cache path, so concurrent resolves of one source run one at a time while different
    /// sources proceed in parallel.
    /// </summary>
    private readonly AsyncKeyedLocker<string> _fileLocks =
        new();

    public FileResolver(HttpClient httpClient, ILogger<FileResolver> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Only checks the cache and never downloads. BuildLocalPath throws if the source is neither a
    /// rooted path nor an absolute URI.
    /// </summary>
    public bool ExistsInCache(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return false;

        var localPath = BuildLocalPath(source);

        return IsValidCachedFile(localPath);
    }

    /// <summary>
    /// Pass <c>tryCreateBlurredThumbnail: false</c> when the client only needs the original (e.g. user image in the message bubble).
    /// </summary>
    public async Task<ResolvedFile?> ResolveAsync(
        string fileUrl,
        MediaKind mediaKind,
        bool tryCreateBlurredThumbnail = false,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(fileUrl))
            return null;

        // Computed outside the try, so a source BuildLocalPath cannot parse throws to the caller
        // instead of returning null.
        var localPath = BuildLocalPath(fileUrl);

        try
        {
            var resolved = await EnsureFileExistsAsync(fileUrl, localPath, cancellationToken);
            // False only when the server answered 404; other download failures throw and are
            // logged in the catch below.
            if (!resolved)
            {
                _logger.LogInformation(
                    "Remote file is no longer available: {Url}",
                    fileUrl);

                return null;
            }

            string? blurredImagePath = null;

            // Blurring runs only for images and only when requested. An exception from it reaches
            // the general catch and drops the whole result.
            if (tryCreateBlurredThumbnail && mediaKind == MediaKind.Image)
            {
                blurredImagePath = await ImageProcessing.BlurImage(
                    localPath,
                    300,
                    30,
                    70,
                    cancellationToken);
            }

            return new ResolvedFile(
                localPath,
                blurredImagePath,
                mediaKind);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through this token is logged at debug level; an
            // OperationCanceledException from elsewhere, such as an HttpClient timeout, falls
            // through to the error branch.
            _logger.LogDebug(
                "Resolving file was canceled: {Url}",
                fileUrl);

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to resolve generated file from URL: {Url}",
                fileUrl);

            return null;
        }
    }

    private async Task<bool> EnsureFileExistsAsync(
        string outputFileUrl,
        string localPath,
        CancellationToken ct)
    {
        // Fast path without the lock. The check is repeated after locking because another caller
        // may have finished the file while this one waited.
        if (IsValidCachedFile(localPath))
        {
            return true;
        }

        using var releaser =
            await _fileLocks.LockAsync(
                localPath,
                ct);

        if (IsValidCachedFile(localPath))
        {
            return true;
        }

        // A file that exists but has zero length is treated as broken and deleted before it is
        // fetched again.
        if (System.IO.File.Exists(localPath))
        {
            System.IO.File.Delete(localPath);
        }

        return await DownloadToFileAsync(
            outputFileUrl,
            localPath,
            ct);
    }

    private async Task<bool> DownloadToFileAsync(
        string url,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        var directory = System.IO.Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("Destination directory is invalid.");
        }

        System.IO.Directory.CreateDirectory(directory);

        // Local sources are copied rather than fetched; the HTTP path runs only when the source is
        // not an existing local file.
        if (await CopyLocalFileAsync(url, destinationPath, cancellationToken))
        {
            return true;
        }

        // The GUID in the temp name keeps parallel writers apart; the finally block deletes the
        // temp file if anything fails before the move.
        var tempPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            using var response = await _httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Remote no longer has the file, do not delete local cache.
                return false;
            }

            // Any other non-success status throws HttpRequestException, which ResolveAsync logs
            // and turns into null.
            response.EnsureSuccessStatusCode();

            await using (var sourceStream =
                await response.Content.ReadAsStreamAsync(
                    cancellationToken))
            {
                await using var targetStream =
                    new FileStream(
                        tempPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.Read);

                await sourceStream.CopyToAsync(
                    targetStream,
                    cancellationToken);
            }

            // If a valid file appeared at the destination in the meantime, it is kept, and this
            // download is deleted by the finally block.
            if (IsValidCachedFile(destinationPath))
            {
                return true;
            }

            if (System.IO.File.Exists(destinationPath))
            {
                System.IO.File.Delete(destinationPath);
            }

            System.IO.File.Move(
                tempPath,
                destinationPath);

            return true;
        }
        finally
        {
            try
            {
                if (System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Delete(tempPath);
                }
            }
            catch
            {
                // Ignore cleanup errors.
            }
        }
    }

    private static async Task<bool> CopyLocalFileAsync(
        string source,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        string? sourcePath = null;

        // Accepts a rooted path as is, or an absolute file URI converted to its local path;
        // anything else, such as an http URL, makes this return false.
        if (Path.IsPathRooted(source))
        {
            sourcePath = source;
        }
        else
        {
            if (Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
                uri.IsFile)
            {
                sourcePath = uri.LocalPath;
            }
        }

        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return false;
        }

        if (!System.IO.File.Exists(sourcePath))
        {
            return false;
        }

        var directory = System.IO.Path.GetDirectoryName(destinationPath);

        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("Destination directory is invalid.");
        }

        System.IO.Directory.CreateDirectory(directory);

        var tempPath =
            destinationPath +
            "." +
            Guid.NewGuid().ToString("N") +
            ".tmp";

        try
        {
            await using (var sourceStream =
                new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
            {
                await using var targetStream =
                    new FileStream(
                        tempPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.Read);

                await sourceStream.CopyToAsync(
                    targetStream,
                    cancellationToken);
            }

            // Unlike the download path, an existing destination is replaced here without checking
            // whether it is valid.
            if (System.IO.File.Exists(destinationPath))
            {
                System.IO.File.Delete(destinationPath);
            }

            System.IO.File.Move(
                tempPath,
                destinationPath);

            return true;
        }
        finally
        {
            try
            {
                if (System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Delete(tempPath);
                }
            }
            catch
            {
                // Ignore cleanup errors.
            }
        }
    }

    private static string BuildLocalPath(
        string outputFileUrl)
    {
        var tempPathMediaCache = AppPaths.TempPathMediaCache;
        string extension;

        if (Path.IsPathRooted(outputFileUrl))
        {
            extension = Path.GetExtension(outputFileUrl);
        }
        else if (
            Uri.TryCreate(
                outputFileUrl,
                UriKind.Absolute,
                out var uri) &&
            uri.IsFile)
        {
            extension = Path.GetExtension(uri.LocalPath);
        }
        else
        {
            // Throws UriFormatException for a string that is neither rooted nor an absolute URI.
            var remoteUri =
                new Uri(
                    outputFileUrl,
                    UriKind.Absolute);

            extension = Path.GetExtension(
                Uri.UnescapeDataString(
                    remoteUri.AbsolutePath));
        }

        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".bin";
        }

        extension = SanitizeExtension(extension);

        var fileName =
            outputFileUrl.ToSha256Hex() + extension;

        return Path.Combine(
            tempPathMediaCache,
            fileName);
    }

    /// <summary>
    /// Each call copies to a new name in the kind's folder: sanitized base name, an underscore,
    /// four hex characters, then the source extension. For example, my/pic with a .png source
    /// becomes my_pic_ plus four characters plus .png.
    /// </summary>
    public string CopyToOutput(string localPath, MediaKind mediaKind, string outputFileName)
    {
        if (string.IsNullOrWhiteSpace(localPath))
        {
            throw new ArgumentException("localPath is required.", nameof(localPath));
        }

        if (string.IsNullOrWhiteSpace(outputFileName))
        {
            throw new ArgumentException("outputFileName is required.", nameof(outputFileName));
        }

        if (!File.Exists(localPath))
        {
            throw new FileNotFoundException("Source file does not exist.", localPath);
        }

        var targetDirectory = ChooseLocation(mediaKind);

        // sanitize provided name
        var safeName = SanitizeFileName(outputFileName).Trim();
        var baseName = string.IsNullOrWhiteSpace(safeName) ? "file" : safeName;

        var extension = Path.GetExtension(localPath);

        extension = SanitizeExtension(extension);

        // add short guid to reduce collision risk
        var guid = Guid.NewGuid().ToString("N").Substring(0, 4);
        var fileName = baseName + "_" + guid + extension;

        Directory.CreateDirectory(targetDirectory);

        var targetPath = Path.Combine(
            targetDirectory,
            fileName);

        File.Copy(
            localPath,
            targetPath,
            overwrite: true);

        return targetPath;
    }

    public string EnsureGeneratedOutputFile(
        string localPath,
        MediaKind mediaKind,
        string prompt,
        string? engineName,
        Guid inferenceAttemptId)
    {
        var targetDirectory = ChooseLocation(mediaKind);
        // The first 8 hex characters of the attempt id; this is what ties an output file to its
        // inference attempt.
        var guid8 = inferenceAttemptId.ToString("N")[..8];
        // Reuse an existing output named {prompt}_{engine}_{guid8} or legacy {engine}_{guid8}.
        if (Directory.Exists(targetDirectory))
        {
            // Any non-empty file ending in an underscore plus guid8, with any extension, counts as
            // a match. The newest by last write time wins, and localPath is not needed on this
            // path.
            var existingPath = Directory
                .EnumerateFiles(targetDirectory, "*_" + guid8 + ".*")
                .Where(IsValidCachedFile)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(existingPath))
            {
                return existingPath;
            }
        }

        // Checked only after the reuse lookup, so an empty localPath is accepted when an output
        // already exists.
        if (string.IsNullOrWhiteSpace(localPath))
        {
            throw new ArgumentException("localPath is required.", nameof(localPath));
        }

        if (!File.Exists(localPath))
        {
            throw new FileNotFoundException("Source file does not exist.", localPath);
        }

        var baseName = BuildGeneratedOutputFileName(prompt, engineName, guid8);
        var extension = SanitizeExtension(Path.GetExtension(localPath));
        Directory.CreateDirectory(targetDirectory);

        var targetPath = Path.Combine(
            targetDirectory,
            baseName + extension);

        // Overwrite replaces a same-named file that the lookup did not reuse, such as an empty
        // one.
        File.Copy(
            localPath,
            targetPath,
            overwrite: true);

        return targetPath;
    }

    private string ChooseLocation(
        MediaKind mediaKind)
    {
        return mediaKind switch
        {
            MediaKind.Image => AppPaths.AppDataUserImagesFilesPath,

            MediaKind.Video => AppPaths.AppDataUserVideosFilesPath,

            MediaKind.Model3d => AppPaths.AppDataUserModels3dFilesPath,

            MediaKind.Splats => AppPaths.AppDataUserWorld3dFilesPath,

            _ => throw new ArgumentOutOfRangeException(
                nameof(mediaKind),
                mediaKind,
                null)
        };
    }

    /// <summary>
    /// A usable cache file exists and has at least one byte; any error while reading its length
    /// counts as invalid.
    /// </summary>
    private static bool IsValidCachedFile(string path)
    {
        if (!File.Exists(path))
            return false;

        try
        {
            var info = new FileInfo(path);

            return info.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Example: png becomes .png and a blank value becomes .bin. Invalid file-name characters
    /// become underscores, and the result is cut to 32 characters.
    /// </summary>
    private static string SanitizeExtension(string @extension)
    {
        if (string.IsNullOrWhiteSpace(@extension))
        {
            return ".bin";
        }

        if (!@extension.StartsWith(".", StringComparison.Ordinal))
        {
            @extension = "." + @extension;
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            @extension = @extension.Replace(invalid, '_');
        }

        if (@extension.Length > 32)
        {
            @extension = @extension[..32];
        }

        return @extension;
    }

    private static string SanitizeFileName(string fileName)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalid, '_');
        }

        return fileName;
    }

    /// <summary>
    /// Base name without extension: <c>{prompt}_{engine}_{guid8}</c>; omits empty segments.
    /// </summary>
    private static string BuildGeneratedOutputFileName(string prompt, string? engineName, string guid8)
    {
        // With guid8 1a2b3c4d: prompt and engine both present give prompt_engine_1a2b3c4d, a blank
        // engine drops its segment, and both blank leave just 1a2b3c4d.
        var promptPart = SanitizeGeneratedNamePart(prompt);
        var enginePart = SanitizeGeneratedNamePart(engineName);
        if (!string.IsNullOrWhiteSpace(promptPart))
        {
            return string.IsNullOrWhiteSpace(enginePart)
                ? $"{promptPart}_{guid8}"
                : $"{promptPart}_{enginePart}_{guid8}";
        }

        return string.IsNullOrWhiteSpace(enginePart) ? guid8 : $"{enginePart}_{guid8}";
    }

    private static string SanitizeGeneratedNamePart(string? value)
    {
        var text = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        // The trim and 21-character cut happen before TextSanitizer runs.
        text = text.Length <= 21 ? text : text[..21];
        return TextSanitizer.SanitizeFileNamePart(text);
    }
}
