/*
 * Keeps one JSON manifest per host application and version, stored at
 * root/<HostApp>/<Version>.json, listing the files installed for that version. Every public method
 * resolves its file through GetPath, so Save, Load, Exists and Delete all act on the same file for
 * a given VersionInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NorbeTo.Core.Plugins;

/// <summary>
/// Persists the absolute files copied for an installed plugin version.
/// </summary>
internal sealed class InstalledPluginFilesManifest
{
    private readonly string root;

    public InstalledPluginFilesManifest(string root)
    {
        this.root = root;
    }

    public bool Exists(VersionInfo vi)
    {
        return File.Exists(GetPath(vi));
    }

    public void Save(VersionInfo vi, IEnumerable<string> installedPaths)
    {
        string path = GetPath(vi);
        string? directory = Path.GetDirectoryName(path);
        if (directory is null)
        {
            throw new InvalidOperationException("Could not determine the plugin manifest directory.");
        }

        // Blank entries are dropped and backslashes become slashes. Case-insensitive duplicates
        // keep their first spelling, and the result is sorted ordinally, so C:\A\x.dll followed by
        // c:/a/x.dll is stored once, as C:/A/x.dll.
        string[] paths = installedPaths
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(static path => path.Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static path => path, StringComparer.Ordinal)
            .ToArray();

        Directory.CreateDirectory(directory);

        // The manifest is written to a sibling .tmp file and then moved over the target, so a
        // failed write leaves the previous manifest whole.
        string temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(paths));
        File.Move(temporaryPath, path, overwrite: true);
    }

    public IReadOnlyList<string> Load(VersionInfo vi)
    {
        return JsonSerializer.Deserialize<string[]>(File.ReadAllText(GetPath(vi))) ?? Array.Empty<string>();
    }

    public void Delete(VersionInfo vi)
    {
        string path = GetPath(vi);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private string GetPath(VersionInfo vi)
    {
        return Path.Combine(root, vi.HostApp.ToString(), vi.Version + ".json");
    }
}
