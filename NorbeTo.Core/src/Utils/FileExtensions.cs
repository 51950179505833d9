/*
 * Classifies file extensions: fixed lists of accepted reference image and video extensions back
 * case-insensitive lookups and file-dialog filter strings, while wider checks recognize further
 * image formats as well as 3D model and splat extensions. Extensions are compared with their
 * leading dot, the form Path.GetExtension returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorbeTo.Core.Utils;

public static class FileExtensions
{
    // Erlaubte Bildformate für Referenzbild (konservativ, universell unterstützt)
    private static readonly string[] supportedInputImageExtensions =
    [
        ".jpg",
        ".jpeg",
        ".png",
        ".webp"
    ];
    /// <summary>
    /// A case-insensitive copy of the array, so ".PNG" passes the check the same as ".png".
    /// </summary>
    private static readonly HashSet<string> supportedInputImageExtensionsSet =
        new(supportedInputImageExtensions, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A read-only wrapper over the same array, so callers cannot alter the accepted list.
    /// </summary>
    public static IReadOnlyList<string> SupportedInputImageExtensions { get; } = Array.AsReadOnly(supportedInputImageExtensions);
    /// <summary>
    /// Built once in array order, giving "*.jpg;*.jpeg;*.png;*.webp".
    /// </summary>
    public static string SupportedInputImageDialogPattern { get; } = string.Join(";", supportedInputImageExtensions.Select(extension => $"*{extension}"));


    // Erlaubte Videoformate für Referenzvideo
    private static readonly string[] supportedInputVideoExtensions =
    [
        ".mp4",
        ".mov"
    ];
    private static readonly HashSet<string> supportedInputVideoExtensionsSet =
        new(supportedInputVideoExtensions, StringComparer.OrdinalIgnoreCase);

    public static string SupportedInputVideoDialogPattern { get; } = string.Join(";", supportedInputVideoExtensions.Select(extension => $"*{extension}"));

    /// <summary>
    /// Compared exactly, including case, so ".GLB" is not recognized, unlike the image and video
    /// checks.
    /// </summary>
    public static bool Is3dModelExtension(string ext)
        => ext == ".glb" ||
           ext == ".gltf" ||
           ext == ".obj" ||
           ext == ".fbx";

    public static bool IsSplatExtension(string ext)
        => ext == ".spz";

    /// <summary>Prüft eine Dateiendung gegen die erlaubten Eingabebildformate.</summary>
    public static bool IsSupportedInputImageExtension(string extension)
        => supportedInputImageExtensionsSet.Contains(extension);

    /// <summary>Prüft einen Dateipfad gegen die erlaubten Eingabebildformate.</summary>
    public static bool IsSupportedInputImageFilePath(this string fullPath)
        => IsSupportedInputImageExtension(Path.GetExtension(fullPath));

    public static bool IsSupportedInputVideoExtension(string extension)
    => supportedInputVideoExtensionsSet.Contains(extension);


    /// <summary>Breitere Erkennung: unterstützte + weitere Bildendungen, die eine Engine ggf. verarbeitet.</summary>
    public static bool IsImageFilePath(string fullPath)
    {
        // alles von SupportedInputImageExtensions + weitere Bildendungen
        var ext = Path.GetExtension(fullPath);
        if (IsSupportedInputImageExtension(ext)) return true;

        // The remaining formats are lowercased before matching, so ".TIFF" counts as an image even
        // though it is not an accepted input.
        return ext.ToLowerInvariant() switch
        {
            ".bmp" or ".tif" or ".tiff" or ".heic" or ".heif" => true,
            _ => false
        };
    }
}
