namespace NorbeTo.Core.Plugins.HostApps;

/// <summary>
/// Finds the installed SketchUp versions ("SketchUp\SketchUp 2025" under Program Files, with
/// SketchUp.exe in it or, in newer layouts, in its "SketchUp" subfolder). Extensions go into the
/// version's per-user Plugins folder.
/// </summary>
public class SketchUpProvider : IHostAppProvider
{
    public HostApp HostApp => HostApp.SketchUp;

    public IReadOnlyDictionary<string, VersionInfo> Versions { get; }

    public SketchUpProvider() : this(HostAppFolders.Default)
    {
    }

    internal SketchUpProvider(HostAppFolders folders)
    {
        Versions = HostAppFolders
            .FindInstallations(
                Path.Combine(folders.ProgramFiles, "SketchUp"),
                @"SketchUp (\d{4})",
                "SketchUp.exe",
                Path.Combine("SketchUp", "SketchUp.exe"))
            .ToDictionary(found => found.Version, found => new VersionInfo
            {
                HostApp = HostApp.SketchUp,
                Version = found.Version,
                Folder = found.Folder,
                PackagesRoot = Path.Combine(folders.AppData, "SketchUp", "SketchUp " + found.Version, "SketchUp", "Plugins"),
            });
    }
}
