/*
 * Supplies the expected fingerprint of a bundled plugin package from a JSON catalog stored beside
 * the application. GetForFile reduces a file path to its directory and passes it to
 * GetForDirectory. That method requires the directory to lie under the application's Plugins
 * folder and uses its relative, slash-separated path as the lookup key. The catalog is read and
 * validated once, on the first lookup. Lazy in its default thread-safe mode also caches a load
 * exception, so every later lookup rethrows the same error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorbeTo.Core.Plugins;

/// <summary>
/// JSON shape of the catalog: a schema number, plus a map from package path to fingerprint.
/// </summary>
internal sealed class PluginFingerprintCatalogModel
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("packages")]
    public Dictionary<string, string> Packages { get; set; } = new();
}

internal static class PluginFingerprintCatalog
{
    private const int SupportedSchemaVersion = 1;
    private const string CatalogFileName = "plugin-fingerprints.json";
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Fingerprints = new(LoadFingerprints);

    /// <summary>
    /// Returns the expected package fingerprint from the application-owned build catalog.
    /// </summary>
    /// <remarks>
    /// The client must not derive plugin package fingerprints from archive contents or timestamps at runtime.
    /// </remarks>
    public static string GetForDirectory(string packageDirectory)
    {
        if (string.IsNullOrWhiteSpace(packageDirectory))
        {
            throw new ArgumentException("Plugin package directory is required.", nameof(packageDirectory));
        }

        // Both paths are made absolute and stripped of trailing separators so the prefix test
        // compares like with like. Adding a separator before StartsWith rejects a sibling folder
        // such as Plugins2, and it also rejects the Plugins folder itself.
        string pluginsRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Plugins")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string fullDirectory = Path.GetFullPath(packageDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!fullDirectory.StartsWith(pluginsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Plugin package directory is outside the application Plugins directory: " + packageDirectory);
        }

        // Example: <base>/Plugins/Revit/2024 becomes Revit/2024, which is matched
        // case-insensitively against catalog keys normalized the same way.
        string packagePath = Path.GetRelativePath(pluginsRoot, fullDirectory).Replace('\\', '/');
        if (!Fingerprints.Value.TryGetValue(packagePath, out string? fingerprint))
        {
            throw new InvalidDataException($"Plugin fingerprint is missing for package \"{packagePath}\" in {CatalogFileName}.");
        }

        return fingerprint;
    }

    public static string GetForFile(string packageFile)
    {
        // GetDirectoryName returns null only for a root path, which has no package directory.
        string packageDirectory = Path.GetDirectoryName(Path.GetFullPath(packageFile)) ??
                                  throw new InvalidDataException("Could not determine the plugin package directory for " + packageFile + ".");
        return GetForDirectory(packageDirectory);
    }

    private static IReadOnlyDictionary<string, string> LoadFingerprints()
    {
        string catalogPath = GetCatalogPath();
        if (!File.Exists(catalogPath))
        {
            throw new FileNotFoundException("Plugin fingerprint catalog was not found.", catalogPath);
        }

        PluginFingerprintCatalogModel? catalog;
        try
        {
            catalog = JsonSerializer.Deserialize<PluginFingerprintCatalogModel>(File.ReadAllText(catalogPath));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Plugin fingerprint catalog is invalid.", ex);
        }

        // A missing packages map is treated as unsupported too; the message then shows the schema
        // version, which is blank when the whole catalog deserialized to null.
        if (catalog is null || catalog.SchemaVersion != SupportedSchemaVersion || catalog.Packages is null)
        {
            throw new InvalidDataException($"Unsupported plugin fingerprint catalog schema version: {catalog?.SchemaVersion}.");
        }

        Dictionary<string, string> fingerprints = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string packagePath, string fingerprint) in catalog.Packages)
        {
            // Keys are normalized like lookup paths, with outer slashes also trimmed. Fingerprints
            // are trimmed and upper-cased, so lookups return uppercase hex.
            string normalizedPackagePath = packagePath.Replace('\\', '/').Trim('/');
            string normalizedFingerprint = fingerprint.Trim().ToUpperInvariant();
            // Each fingerprint must be exactly 64 hexadecimal digits. One empty key or bad value
            // rejects the whole catalog rather than skipping that entry.
            if (string.IsNullOrWhiteSpace(normalizedPackagePath) ||
                normalizedFingerprint.Length != 64 ||
                !normalizedFingerprint.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("Invalid plugin fingerprint entry for package \"" + packagePath + "\".");
            }

            // Duplicates are checked after normalization and without regard to case, so Revit\2024
            // and /revit/2024/ collide.
            if (!fingerprints.TryAdd(normalizedPackagePath, normalizedFingerprint))
            {
                throw new InvalidDataException("Duplicate plugin fingerprint entry for package \"" + normalizedPackagePath + "\".");
            }
        }

        return fingerprints;
    }

    private static string GetCatalogPath()
    {
        return Path.Combine(AppContext.BaseDirectory, CatalogFileName);
    }
}
