/*
 * Makes sure a cached copy of an image source exists at the path ImageCachePaths builds for it.
 * Local files are copied and http(s) URLs are downloaded. Work is serialized per destination path
 * by a keyed async lock. Each writer streams into its own uniquely named temp file and then moves
 * it into place, so the final path never holds a partly written file. Callers can either fire and
 * forget, or await the result and get the path back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AsyncKeyedLock;

namespace NodeEditor.Wpf.Services;
public static class ImageCacheResolver
{
    /// <summary>
    /// One client instance is shared by every download for the life of the process.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Locks are keyed by destination path. Because the cache name is derived from the source,
    /// concurrent requests for the same source wait on the same key.
    /// </summary>
    private static readonly AsyncKeyedLocker<string> FileLocks = new();

    /// <summary>
    /// Returns at once. Any failure in the background copy or download is discarded, so the caller
    /// never learns whether caching succeeded.
    /// </summary>
    public static void EnsureCachedInBackground(string? source)
    {
        var destinationPath = ImageCachePaths.TryBuildCachePath(source);
        if (string.IsNullOrWhiteSpace(destinationPath))
            return;

        // The early existence check avoids starting a task when the file is already cached.
        if (File.Exists(destinationPath))
            return;

        _ = Task.Run(async () =>
        {
            try
            { 
                // source cannot be blank here, because TryBuildCachePath returns null for blank
                // input.
                await EnsureFileExistsAsync(source!, destinationPath, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Swallow background caching exceptions
            }
        });
    }

    /// <summary>
    /// Returns null when there is no cache directory, when the source type is unsupported, or when
    /// no file was produced, as after a 404. Other HTTP errors, I/O failures and cancellation
    /// propagate to the caller.
    /// </summary>
    public static async Task<string?> GetCachedPathAsync(string? source, CancellationToken ct)
    {
        var destinationPath = ImageCachePaths.TryBuildCachePath(source);
        if (string.IsNullOrWhiteSpace(destinationPath))
            return null;

        if (File.Exists(destinationPath))
            return destinationPath;

        if (string.IsNullOrWhiteSpace(source))
            return null;

        await EnsureFileExistsAsync(source, destinationPath, ct).ConfigureAwait(false);
        // The existence check repeats here because a 404 download returns without writing
        // anything.
        return File.Exists(destinationPath) ? destinationPath : null;
    }

    private static async Task EnsureFileExistsAsync(string source, string destinationPath, CancellationToken ct)
    {
        // Fast path that skips taking the lock when the file is already present.
        if (File.Exists(destinationPath))
            return;

        // A cancelled wait continues into the body (AsyncKeyedLock throws, so that is caught), and
        // the copy or download then observes the token.
        IDisposable? fileLock = null;
        try
        {
            fileLock = await FileLocks.LockAsync(destinationPath, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        using (fileLock)
        {
            // Checked again under the lock, since a caller that held the lock earlier may have
            // just finished writing the file.
            if (File.Exists(destinationPath))
                return;

            // Any source that is not local must be an http(s) URL at this point, because only
            // those two kinds receive a cache path.
            if (ImageCachePaths.TryGetLocalPath(source, out var localPath))
            {
                await CopyToFileAsync(localPath, destinationPath, ct).ConfigureAwait(false);
                return;
            }

            await DownloadToFileAsync(source, destinationPath, ct).ConfigureAwait(false);
        }
    }

    private static async Task CopyToFileAsync(string localPath, string destinationPath, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(dir))
            throw new InvalidOperationException("Destination directory is invalid.");

        Directory.CreateDirectory(dir);

        // A GUID suffix gives every attempt its own temp file, for example "<hash>.png.<32
        // hex>.tmp", so two writers never share one.
        var tempPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // FileShare.ReadWrite lets the copy open a source file that another process still has
            // open for writing.
            await using (var src = new FileStream(localPath,
                             FileMode.Open,
                             FileAccess.Read,
                             FileShare.ReadWrite))
            await using (var dst = new FileStream(tempPath,
                             FileMode.Create,
                             FileAccess.Write,
                             FileShare.Read))
            {
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);
            }

            // If the destination already exists, the copy stops here; the finally block then
            // removes the unused temp file.
            if (File.Exists(destinationPath))
                return;

            File.Move(tempPath, destinationPath);
        }
        finally
        {
            // Removes the temp file whenever it was not moved into place, whether because of an
            // exception, cancellation or an early return.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    private static async Task<bool> DownloadToFileAsync(string url, string destinationPath, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(dir))
            throw new InvalidOperationException("Destination directory is invalid.");

        Directory.CreateDirectory(dir);

        var tempPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering the whole image in
            // memory.
            using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // A 404 writes nothing and returns false; the awaited caller then sees no file and
            // returns null.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return false; // Let caller handle 404
            }

            // Any other non-success status throws, and that exception reaches GetCachedPathAsync
            // callers.
            response.EnsureSuccessStatusCode();

            await using (var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(tempPath,
                             FileMode.Create,
                             FileAccess.Write,
                             FileShare.Read))
            {
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);
            }

            // Another writer got there first, so this copy is discarded.
            if (File.Exists(destinationPath))
            {
                File.Delete(tempPath);
                return true;
            }

            File.Move(tempPath, destinationPath);
            return true;
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}
