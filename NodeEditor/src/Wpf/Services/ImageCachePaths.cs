/*
 * Maps an image source to a file path inside a cache directory. The source can be an http(s) URL,
 * a file URI or a rooted local path. The file name is the SHA-256 hex of the source plus the
 * source's extension. Configure must run first with a non-blank directory; until then every cache
 * path lookup returns null. Pack URIs and relative paths are never given a cache path.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NodeEditor.Wpf.Services;

public static class ImageCachePaths
{
    /// <summary>
    /// Stays null until Configure receives a non-blank directory. A later Configure call with a
    /// blank value sets it back to null.
    /// </summary>
    private static string? _cacheDirectory;

    public static void Configure(string cacheDirectory)
    {
        // The directory is stored as an absolute path and created right away, so later lookups can
        // assume it exists.
        _cacheDirectory = string.IsNullOrWhiteSpace(cacheDirectory)
            ? null
            : Path.GetFullPath(cacheDirectory);

        if (_cacheDirectory is not null)
            Directory.CreateDirectory(_cacheDirectory);
    }

    public static bool IsPackUri(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme.Equals("pack", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsHttpUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                || uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase));
    }

    public static bool TryGetLocalPath(string? value, out string localPath)
    {
        localPath = string.Empty;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        // URLs and pack URIs are ruled out first, so only file URIs and rooted paths count as
        // local.
        if (IsHttpUrl(value) || IsPackUri(value))
            return false;

        if (Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri)
            && absoluteUri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(absoluteUri.LocalPath))
                return false;

            localPath = absoluteUri.LocalPath;
            return true;
        }

        // Relative paths are rejected because they would resolve against whatever the current
        // directory is at call time.
        if (!Path.IsPathRooted(value))
            return false;

        // GetFullPath can throw on malformed paths; that case is reported as false instead of
        // being thrown.
        try
        {
            localPath = Path.GetFullPath(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string? TryBuildCachePath(string? source)
    {
        if (string.IsNullOrWhiteSpace(_cacheDirectory))
            return null;

        if (string.IsNullOrWhiteSpace(source))
            return null;

        // A null key means the source is neither a URL nor a local path, for example a pack URI or
        // a relative path.
        var cacheKey = TryGetCacheKey(source);
        if (string.IsNullOrWhiteSpace(cacheKey))
            return null;

        var extension = TryGetExtension(source);
        var fileName = cacheKey + extension;

        return Path.Combine(_cacheDirectory, fileName);
    }

    private static string? TryGetCacheKey(string source)
    {
        // URLs are hashed exactly as written. Two URLs that differ only in their query string or
        // casing get different cache files.
        if (IsHttpUrl(source))
            return Hashing.ToSha256Hex(source);

        // Local paths are normalized before hashing, so "C:\a\..\b.png" and "C:\b.png" share one
        // cache file.
        if (TryGetLocalPath(source, out var localPath))
            return Hashing.ToSha256Hex(Path.GetFullPath(localPath));

        return null;
    }

    private static string TryGetExtension(string source)
    {
        string? ext = null;

        if (IsHttpUrl(source) && Uri.TryCreate(source, UriKind.Absolute, out var web))
        {
            ext = Path.GetExtension(Uri.UnescapeDataString(web.AbsolutePath));
        }
        else if (TryGetLocalPath(source, out var localPath))
        {
            ext = Path.GetExtension(localPath);
        }

        // Default if missing / weird
        if (string.IsNullOrWhiteSpace(ext))
            return ".img";

        // Keep it safe-ish
        if (ext.Length > 10 || ext.Contains(Path.DirectorySeparatorChar) || ext.Contains(Path.AltDirectorySeparatorChar))
            return ".img";

        // An extension that is missing, longer than 10 characters or contains a separator becomes
        // ".img". Otherwise the original extension is kept.
        return ext;
    }

    public static string? TryResolveExistingCachePath(string? source)
    {
        var path = TryBuildCachePath(source);

        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Only checks the path; it never creates the file. ImageCacheResolver does the copying and
        // downloading.
        if (!File.Exists(path))
            return null;

        return path;
    }

    private static string SanitizeFileName(string fileName)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(c, '_');

        return fileName;
    }
}
