namespace NorbeTo.Core.Plugins.HostApps;

/// <summary>
/// Finds the installed Blender versions ("Blender Foundation\Blender 4.2\blender.exe" under Program
/// Files). Blender is not in the registry; its per-user data of the version is the local storage.
/// </summary>
public class BlenderProvider : IHostAppProvider
{
    public HostApp HostApp => HostApp.Blender;

    public IReadOnlyDictionary<string, VersionInfo> Versions { get; }

    public BlenderProvider() : this(HostAppFolders.Default)
    {
    }

    internal BlenderProvider(HostAppFolders folders)
    {
        Versions = HostAppFolders
            .FindInstallations(Path.Combine(folders.ProgramFiles, "Blender Foundation"), @"Blender (\d+\.\d+)", "blender.exe")
            .ToDictionary(found => found.Version, found => new VersionInfo
            {
                HostApp = HostApp.Blender,
                Version = found.Version,
                Folder = found.Folder,
                LocalStorage = Path.Combine(folders.AppData, "Blender Foundation", "Blender", found.Version),
            });
    }
}
