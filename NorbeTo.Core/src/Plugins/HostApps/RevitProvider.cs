namespace NorbeTo.Core.Plugins.HostApps;

/// <summary>
/// Finds the installed Revit versions ("Autodesk\Revit 2025\Revit.exe" under Program Files). Add-ins
/// go into the per-user add-ins folder of the version.
/// </summary>
public class RevitProvider : IHostAppProvider
{
    public HostApp HostApp => HostApp.Revit;

    public IReadOnlyDictionary<string, VersionInfo> Versions { get; }

    public RevitProvider() : this(HostAppFolders.Default)
    {
    }

    internal RevitProvider(HostAppFolders folders)
    {
        Versions = HostAppFolders
            .FindInstallations(Path.Combine(folders.ProgramFiles, "Autodesk"), @"Revit (\d{4})", "Revit.exe")
            .ToDictionary(found => found.Version, found => new VersionInfo
            {
                HostApp = HostApp.Revit,
                Version = found.Version,
                Folder = found.Folder,
                PackagesRoot = Path.Combine(folders.AppData, "Autodesk", "Revit", "Addins", found.Version),
            });
    }
}
