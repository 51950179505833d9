using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace NorbeTo.Core.Plugins.HostApps;

/// <summary>
/// Finds the installed Archicad versions ("GRAPHISOFT\Archicad 27\Archicad.exe" under Program Files)
/// that have their per-user key in the registry ("Software\GRAPHISOFT\ARCHICAD\Archicad 27.0.0 INT R1"
/// under HKEY_CURRENT_USER, written when the version first runs). The installer registers the add-on
/// in that key's Add-On Manager, so a version without it is not listed; without a registry (not
/// Windows) none is.
/// </summary>
public class ArchicadProvider : IHostAppProvider
{
    private const string ArchicadKey = @"Software\GRAPHISOFT\ARCHICAD";

    public HostApp HostApp => HostApp.Archicad;

    public IReadOnlyDictionary<string, VersionInfo> Versions { get; }

    public ArchicadProvider() : this(HostAppFolders.Default)
    {
    }

    internal ArchicadProvider(HostAppFolders folders)
    {
        var versions = new Dictionary<string, VersionInfo>();
        string[] userKeys = GetUserKeyNames();
        foreach ((string version, string folder) in HostAppFolders.FindInstallations(
                     Path.Combine(folders.ProgramFiles, "GRAPHISOFT"), @"Archicad (\d+)", "Archicad.exe"))
        {
            // The latest release of the version wins, e.g. "... INT R2" over "... INT R1".
            string? userKey = userKeys
                .Where(name => Regex.IsMatch(name, $@"^Archicad {version}\.", RegexOptions.IgnoreCase))
                .Order(StringComparer.OrdinalIgnoreCase)
                .LastOrDefault();
            if (userKey is null)
            {
                continue;
            }

            versions[version] = new VersionInfo
            {
                HostApp = HostApp.Archicad,
                Version = version,
                Folder = folder,
                RegistryRoot = ArchicadKey + "\\" + userKey,
            };
        }

        Versions = versions;
    }

    private static string[] GetUserKeyNames()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(ArchicadKey);
        return key?.GetSubKeyNames() ?? [];
    }
}
