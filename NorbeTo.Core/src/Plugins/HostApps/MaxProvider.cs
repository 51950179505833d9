namespace NorbeTo.Core.Plugins.HostApps;

/// <summary>
/// Finds the installed 3ds Max versions ("Autodesk\3ds Max 2025\3dsmax.exe" under Program Files).
/// The packages root is the version's per-user folder in local app data, which holds one folder per
/// language (ENU, DEU, ...) that 3ds Max loads scripts from.
/// </summary>
public class MaxProvider : IHostAppProvider
{
    public HostApp HostApp => HostApp.Max;

    public IReadOnlyDictionary<string, VersionInfo> Versions { get; }

    public MaxProvider() : this(HostAppFolders.Default)
    {
    }

    internal MaxProvider(HostAppFolders folders)
    {
        Versions = HostAppFolders
            .FindInstallations(Path.Combine(folders.ProgramFiles, "Autodesk"), @"3ds Max (\d{4})", "3dsmax.exe")
            .ToDictionary(found => found.Version, found => new VersionInfo
            {
                HostApp = HostApp.Max,
                Version = found.Version,
                Folder = found.Folder,
                PackagesRoot = Path.Combine(folders.LocalAppData, "Autodesk", "3dsMax", found.Version + " - 64bit"),
            });
    }
}
