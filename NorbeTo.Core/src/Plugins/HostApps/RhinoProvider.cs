namespace NorbeTo.Core.Plugins.HostApps;

/// <summary>
/// Finds the installed Rhino versions ("Rhino 8\System\Rhino.exe" under Program Files); Rhino names
/// its versions "8.0". The local storage is the version's per-user settings folder (containers.xml)
/// and the packages root is the folder Yak installs the version's packages into.
/// </summary>
public class RhinoProvider : IHostAppProvider
{
    public HostApp HostApp => HostApp.Rhino;

    public IReadOnlyDictionary<string, VersionInfo> Versions { get; }

    public RhinoProvider() : this(HostAppFolders.Default)
    {
    }

    internal RhinoProvider(HostAppFolders folders)
    {
        string rhinoData = Path.Combine(folders.AppData, "McNeel", "Rhinoceros");
        Versions = HostAppFolders
            .FindInstallations(folders.ProgramFiles, @"Rhino (\d+)", Path.Combine("System", "Rhino.exe"))
            .ToDictionary(found => found.Version + ".0", found => new VersionInfo
            {
                HostApp = HostApp.Rhino,
                Version = found.Version + ".0",
                Folder = found.Folder,
                LocalStorage = Path.Combine(rhinoData, found.Version + ".0"),
                PackagesRoot = Path.Combine(rhinoData, "packages", found.Version + ".0"),
            });
    }
}
