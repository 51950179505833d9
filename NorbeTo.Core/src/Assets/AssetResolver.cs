/*
 * Turns an asset reference into a URI string. Blank input gives null, and absolute http, https,
 * file or pack URIs come back through Uri.ToString. Any other input that is not a bare file name
 * comes back with backslashes turned into slashes. A bare file name is placed in the enum's
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace NorbeTo.Core.Assets;

public static class AssetResolver
{
    private const string DefaultApplicationAssemblyName = "NorbeTo";

    public static string? Resolve(
        string? source,
        AssetFolder folder,
        string applicationAssemblyName = DefaultApplicationAssemblyName)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        var trimmed = source.Trim();

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absoluteUri) &&
            absoluteUri.Scheme is "http" or "https" or "file" or "pack")
        {
            return absoluteUri.ToString();
        }

        var normalized = trimmed.Replace('\\', '/');
        if (!IsBareFileName(normalized))
        {
            return normalized;
        }

        var folderPath = folder.GetFolderPath();
        var fileSystemPath = Path.Combine(AppContext.BaseDirectory, Path.Combine(folderPath.Split('/')), normalized);

        if (File.Exists(fileSystemPath))
        {
            return new Uri(fileSystemPath, UriKind.Absolute).ToString();
        }

        return $"pack://application:,,,/{applicationAssemblyName};component/{folderPath}/{normalized}";
    }

    private static bool IsBareFileName(string value)
    {
        // "logo" has no extension and "img/a.png" has a slash, so neither counts as bare.
        return !value.Contains('/') && !string.IsNullOrWhiteSpace(Path.GetExtension(value));
    }

    private static string GetFolderPath(this AssetFolder folder)
    {
        var description = typeof(AssetFolder).GetField(folder.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description;
        // Without a Description, the enum name itself becomes the folder path.
        return !string.IsNullOrWhiteSpace(description) ? description : folder.ToString();
    }
}
