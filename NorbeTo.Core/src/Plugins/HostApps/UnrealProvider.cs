namespace NorbeTo.Core.Plugins.HostApps;

/// <summary>
/// Finds the Unreal Engine versions installed by the Epic Games launcher ("Epic Games\UE_5.6" under
/// Program Files, with the editor in Engine\Binaries\Win64). Plugins go into the engine's Plugins
/// folder, so every project of that version sees them.
/// </summary>
public class UnrealProvider : IHostAppProvider
{
    public HostApp HostApp => HostApp.Unreal;

    public IReadOnlyDictionary<string, VersionInfo> Versions { get; }

    public UnrealProvider() : this(HostAppFolders.Default)
    {
    }

    internal UnrealProvider(HostAppFolders folders)
    {
        Versions = HostAppFolders
            .FindInstallations(
                Path.Combine(folders.ProgramFiles, "Epic Games"),
                @"UE_(\d+\.\d+)",
                Path.Combine("Engine", "Binaries", "Win64", "UnrealEditor.exe"))
            .ToDictionary(found => found.Version, found => new VersionInfo
            {
                HostApp = HostApp.Unreal,
                Version = found.Version,
                Folder = found.Folder,
                PackagesRoot = Path.Combine(found.Folder, "Engine", "Plugins"),
            });
    }
}
