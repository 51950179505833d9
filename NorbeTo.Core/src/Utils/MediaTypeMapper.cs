/*
 * Resolves a media description (MIME type, format, canonical extension, kind) from a MIME type,
 * file name, URL, bare extension or format value, using three static lookup tables. Inputs are
 * normalized first: MIME parameters are dropped and extensions gain a leading dot. String lookups
 * ignore case. The nullable lookups return null for missing or unknown input, while GetFromUrl and
 * GetFromMediaFormat throw. The three tables are separate literals, so a new format needs matching
 * entries in each.
 */
using System.IO;
using NorbeTo.Domain;
using NorbeTo.Domain.Media;

namespace NorbeTo.Core.Utils;

/// <summary>
/// A positional record, so instances with equal values compare equal. Extension includes the
/// leading dot, and MimeType is the canonical form even when found through an alias.
/// </summary>
public sealed record MediaTypeInfo(
    string MimeType,
    MediaFormat Format,
    string Extension,
    MediaKind Kind);

public static class MediaTypeMapper
{
    public static MediaTypeInfo? GetFromMimeType(string? mimeType)
    {
        if (string.IsNullOrWhiteSpace(mimeType))
        {
            return null;
        }

        // Example: "IMAGE/PNG; q=1" normalizes to "IMAGE/PNG", which matches "image/png" because
        // the table ignores case.
        var normalized = NormalizeMime(mimeType);
        return MapByMimeType.TryGetValue(normalized, out var info) 
            ? info 
            : null;
    }

    public static MediaTypeInfo? GetFromFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        // Path.GetExtension returns an empty string for a name without a dot, and
        // NormalizeExtension turns that into null. For "scan.v2.GLB" it returns ".GLB", which
        // matches ".glb".
        var extension = NormalizeExtension(Path.GetExtension(fileName));
        if (extension is null)
        {
            return null;
        }

        return MapByExtension.TryGetValue(extension, out var info)
            ? info
            : null;
    }

    public static MediaTypeInfo GetFromUrl(string? url)
    {
        if(string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidDataException("Cannot retrieve media info from the link");
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new InvalidDataException("Cannot retrieve uri from the link");
        }
        
        // AbsolutePath is used so a query string or fragment never becomes part of the extension;
        // for example, /files/model.glb?sig=abc gives ".glb".
        var extension = NormalizeExtension(Path.GetExtension(uri.AbsolutePath));
        if (extension is null)
        {
            throw new InvalidDataException("Cannot retrieve extension from the link");
        }

        // Each failed step throws InvalidDataException with its own message, so an empty link, an
        // unparsable URI, a missing extension and an unknown extension can be told apart.
        var info = MapByExtension.TryGetValue(extension, out var mapInfo)
            ? mapInfo
            : throw new InvalidDataException("Cannot map media info");

        return info;
    }

    public static MediaTypeInfo? GetFromExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        // The extension is accepted with or without its dot: "png" becomes ".png" before the
        // lookup.
        var normalized = NormalizeExtension(extension);

        if (normalized is null)
        {
            return null;
        }

        return MapByExtension.TryGetValue(normalized, out var info)
            ? info
            : null;
    }

    public static MediaTypeInfo GetFromMediaFormat(MediaFormat format)
    {
        // This throws instead of returning null, so any MediaFormat a caller passes needs an entry
        // in MapByFormat.
        return MapByFormat.TryGetValue(format, out var info) 
            ? info 
            : throw new KeyNotFoundException($"No MediaTypeInfo mapping for MediaFormat '{format}'.");
    }
    
    private static string NormalizeMime(string mimeType)
    {
        // "image/jpeg; charset=binary" -> "image/jpeg"
        var semicolonIndex = mimeType.IndexOf(';');
        // Trim removes spaces left before the semicolon or around a value that has no parameters.
        return (semicolonIndex >= 0
            ? mimeType[..semicolonIndex]
            : mimeType).Trim();
    }

    private static string? NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        // The dot is added only when missing, so ".png" and "png" normalize the same. Case is left
        // unchanged here; the tables' comparer handles it.
        return extension.StartsWith('.')
            ? extension
            : "." + extension;
    }
    /// <summary>
    /// Keyed by MIME type, ignoring case. The "image/jpg" alias points to the canonical
    /// "image/jpeg" info, so both keys give identical results.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MediaTypeInfo> MapByMimeType =
        new Dictionary<string, MediaTypeInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["image/jpeg"] = new(
                MimeType: "image/jpeg",
                Format: MediaFormat.Jpg,
                Extension: ".jpg",
                Kind: MediaKind.Image),

            ["image/png"] = new(
                MimeType: "image/png",
                Format: MediaFormat.Png,
                Extension: ".png",
                Kind: MediaKind.Image),

            ["video/mp4"] = new(
                MimeType: "video/mp4",
                Format: MediaFormat.Mp4,
                Extension: ".mp4",
                Kind: MediaKind.Video),

            ["model/gltf-binary"] = new(
                MimeType: "model/gltf-binary",
                Format: MediaFormat.Glb,
                Extension: ".glb",
                Kind: MediaKind.Model3d),

            ["model/obj"] = new(
                MimeType: "model/obj",
                Format: MediaFormat.Obj,
                Extension: ".obj",
                Kind: MediaKind.Model3d),

            ["model/vnd.spz"] = new(
                MimeType: "model/vnd.spz",
                Format: MediaFormat.Spz,
                Extension: ".spz",
                Kind: MediaKind.Splats),

            // Common alias
            ["image/jpg"] = new(
                MimeType: "image/jpeg",
                Format: MediaFormat.Jpg,
                Extension: ".jpg",
                Kind: MediaKind.Image),
        };

    /// <summary>
    /// Keyed by extension with its dot, ignoring case; ".jpeg" resolves to info whose Extension is
    /// ".jpg".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MediaTypeInfo> MapByExtension =
        new Dictionary<string, MediaTypeInfo>(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"] = new(
                MimeType: "image/jpeg",
                Format: MediaFormat.Jpg,
                Extension: ".jpg",
                Kind: MediaKind.Image),

            [".jpeg"] = new(
                MimeType: "image/jpeg",
                Format: MediaFormat.Jpg,
                Extension: ".jpg",
                Kind: MediaKind.Image),

            [".png"] = new(
                MimeType: "image/png",
                Format: MediaFormat.Png,
                Extension: ".png",
                Kind: MediaKind.Image),

            [".mp4"] = new(
                MimeType: "video/mp4",
                Format: MediaFormat.Mp4,
                Extension: ".mp4",
                Kind: MediaKind.Video),

            [".glb"] = new(
                MimeType: "model/gltf-binary",
                Format: MediaFormat.Glb,
                Extension: ".glb",
                Kind: MediaKind.Model3d),

            [".obj"] = new(
                MimeType: "model/obj",
                Format: MediaFormat.Obj,
                Extension: ".obj",
                Kind: MediaKind.Model3d),

            [".spz"] = new(
                MimeType: "model/vnd.spz",
                Format: MediaFormat.Spz,
                Extension: ".spz",
                Kind: MediaKind.Splats),
        };

    /// <summary>
    /// Keyed by enum value with default equality; it needs an entry for every format that
    /// GetFromMediaFormat may receive.
    /// </summary>
    private static readonly IReadOnlyDictionary<MediaFormat, MediaTypeInfo> MapByFormat =
        new Dictionary<MediaFormat, MediaTypeInfo>
        {
            [MediaFormat.Jpg] = new(
                MimeType: "image/jpeg",
                Format: MediaFormat.Jpg,
                Extension: ".jpg",
                Kind: MediaKind.Image),

            [MediaFormat.Png] = new(
                MimeType: "image/png",
                Format: MediaFormat.Png,
                Extension: ".png",
                Kind: MediaKind.Image),

            [MediaFormat.Mp4] = new(
                MimeType: "video/mp4",
                Format: MediaFormat.Mp4,
                Extension: ".mp4",
                Kind: MediaKind.Video),

            [MediaFormat.Glb] = new(
                MimeType: "model/gltf-binary",
                Format: MediaFormat.Glb,
                Extension: ".glb",
                Kind: MediaKind.Model3d),

            [MediaFormat.Obj] = new(
                MimeType: "model/obj",
                Format: MediaFormat.Obj,
                Extension: ".obj",
                Kind: MediaKind.Model3d),

            [MediaFormat.Spz] = new(
                MimeType: "model/vnd.spz",
                Format: MediaFormat.Spz,
                Extension: ".spz",
                Kind: MediaKind.Splats),
        };
    }
