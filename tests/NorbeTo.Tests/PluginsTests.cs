using Microsoft.Extensions.Logging.Abstractions;
using NorbeTo.Core.Plugins;
using NorbeTo.Core.Plugins.HostApps;
using NorbeTo.Core.Plugins.Installers;
using NorbeTo.Core.SystemInfo;
using Xunit;

namespace NorbeTo.Tests;

/// <summary>
/// Plug-in install and uninstall into host apps, on a temporary folder layout standing for Program
/// Files, the user's app data, the bundled Plugins folder and the manifests.
/// </summary>
public sealed class PluginsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("norbeto-plugins-").FullName;
    private readonly HostAppFolders _folders;
    private readonly PluginInstallationPaths _paths;

    public PluginsTests()
    {
        _folders = new HostAppFolders(Dir("ProgramFiles"), Dir("AppData"), Dir("LocalAppData"));
        _paths = new PluginInstallationPaths(Dir("Plugins"), Dir("Install"), Path.Combine(_root, "Manifests"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task RevitPlugin_InstallCopiesTheBundleAndUninstallRemovesOnlyItsFiles()
    {
        Touch("ProgramFiles/Autodesk/Revit 2025/Revit.exe");
        string addins = Dir("AppData/Autodesk/Revit/Addins/2025");
        Touch("Plugins/Revit/2025/RalroVel.addin", "addin");
        Touch("Plugins/Revit/2025/RalroVel/RalroVel.dll", "dll");
        Touch("AppData/Autodesk/Revit/Addins/2025/Other.addin", "someone else's");
        // A stale file of an earlier, unfinished install is replaced, so the install completes.
        Touch("AppData/Autodesk/Revit/Addins/2025/RalroVel/RalroVel.dll", "stale");
        var state = new MemoryPluginsState();
        PluginsService service = CreateService([new RevitInstaller(NullLogger.Instance, _paths)], state, [new RevitProvider(_folders)]);
        PluginInfo plugin = service.RevitPlugins.Single(info => info.HostVersion == "2025");
        Assert.True(plugin.CanBeInstalled);
        Assert.False(plugin.IsInstalled);

        Assert.Equal(PluginInstaller.Result.InstalledAndIntegrated, await service.InstallPlugin(HostApp.Revit, "2025"));

        Assert.Equal("dll", File.ReadAllText(Path.Combine(addins, "RalroVel", "RalroVel.dll")));
        Assert.True(File.Exists(Path.Combine(_root, "Manifests", "Revit", "2025.json")));
        Assert.True(await service.IsInstalled(HostApp.Revit, "2025"));
        Assert.True(plugin.IsInstalled && plugin.SelectedForInstallation);
        Assert.True(state.Saved[HostApp.Revit]["2025"].Install);
        Assert.Equal(PluginInstaller.Result.AlreadyInstalled, await service.InstallPlugin(HostApp.Revit, "2025"));
        // Only host versions the provider found can be installed.
        Assert.Equal(PluginInstaller.Result.VersionMismatch, await service.InstallPlugin(HostApp.Revit, "2024"));

        Assert.Equal(PluginInstaller.Result.Removed, await service.UninstallPlugin(HostApp.Revit, "2025"));

        Assert.Equal(["Other.addin"], Directory.GetFileSystemEntries(addins).Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(_root, "Manifests", "Revit", "2025.json")));
        Assert.False(plugin.IsInstalled || plugin.SelectedForInstallation);
        Assert.False(state.Saved[HostApp.Revit]["2025"].Install);
    }

    [Fact]
    public async Task RunningHost_BlocksChangesOnlyForHostsThatMustBeClosed()
    {
        Touch("ProgramFiles/Rhino 8/System/Rhino.exe");
        Touch("ProgramFiles/Autodesk/Revit 2025/Revit.exe");
        Dir("AppData/Autodesk/Revit/Addins/2025");
        Touch("Plugins/Revit/2025/RalroVel.addin");
        PluginsService service = CreateService(
            [new RhinoInstaller(NullLogger.Instance), new RevitInstaller(NullLogger.Instance, _paths)],
            new MemoryPluginsState(),
            [new RhinoProvider(_folders), new RevitProvider(_folders)],
            isHostAppRunning: _ => true);

        Assert.Equal(PluginInstaller.Result.BlockedByRunningProcess, await service.InstallPlugin(HostApp.Rhino, "8.0"));
        Assert.Equal(PluginInstaller.Result.InstalledAndIntegrated, await service.InstallPlugin(HostApp.Revit, "2025"));
    }

    /// <summary>
    /// MaxInstaller.Install needs WPF (its message box), so the manifest is written here as Install
    /// writes it: one "locale/relative path" entry per copied file.
    /// </summary>
    [Fact]
    public void MaxPlugin_UninstallDeletesTheManifestFilesOnlyAndRefusesEntriesOutsideALocale()
    {
        Touch("ProgramFiles/Autodesk/3ds Max 2025/3dsmax.exe");
        Touch("LocalAppData/Autodesk/3dsMax/2025 - 64bit/ENU/scripts/startup/max.ms");
        Touch("LocalAppData/Autodesk/3dsMax/2025 - 64bit/ENU/scripts/startup/ralrovel.ms");
        Touch("LocalAppData/Autodesk/3dsMax/2025 - 64bit/3dsMax.ini");
        VersionInfo vi = new MaxProvider(_folders).Versions["2025"];
        var installer = new MaxInstaller(NullLogger.Instance, new NoSystemAttribute(), _paths);
        _paths.Manifests.Save(vi, ["ENU/scripts/startup/ralrovel.ms", "ENU/../3dsMax.ini"]);

        Assert.False(installer.IsInstalled(vi));
        Assert.Equal(PluginInstaller.Result.InternalError, installer.Uninstall(vi));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(vi.PackagesRoot!, "ENU", "scripts", "startup")).Length);
        Assert.True(File.Exists(Path.Combine(vi.PackagesRoot!, "3dsMax.ini")));

        _paths.Manifests.Save(vi, ["ENU/scripts/startup/ralrovel.ms"]);
        Assert.True(installer.IsInstalled(vi));
        Assert.Equal(PluginInstaller.Result.Removed, installer.Uninstall(vi));

        Assert.Equal(["max.ms"], Directory.GetFiles(Path.Combine(vi.PackagesRoot!, "ENU", "scripts", "startup")).Select(Path.GetFileName));
        Assert.False(installer.IsInstalled(vi));
    }

    [Fact]
    public void Providers_FindInstalledVersionsAndFillTheirFolders()
    {
        Touch("ProgramFiles/Rhino 8/System/Rhino.exe");
        Dir("ProgramFiles/Rhino 7");
        Touch("ProgramFiles/Blender Foundation/Blender 4.2/blender.exe");

        VersionInfo rhino = Assert.Single(new RhinoProvider(_folders).Versions).Value;
        Assert.Equal("8.0", rhino.Version);
        Assert.Equal(Path.Combine(_folders.AppData, "McNeel", "Rhinoceros", "packages", "8.0"), rhino.PackagesRoot);
        Assert.Equal(Path.Combine(_folders.AppData, "McNeel", "Rhinoceros", "8.0"), rhino.LocalStorage);
        VersionInfo blender = new BlenderProvider(_folders).Versions["4.2"];
        Assert.Equal(Path.Combine(_folders.ProgramFiles, "Blender Foundation", "Blender 4.2"), blender.Folder);
    }

    private PluginsService CreateService(
        IReadOnlyList<PluginInstaller> installers,
        MemoryPluginsState state,
        IHostAppProvider[] providers,
        Func<HostApp, bool>? isHostAppRunning = null) =>
        new(
            NullLogger<PluginsService>.Instance,
            installers,
            providers.ToDictionary(provider => provider.HostApp),
            state,
            _paths.Manifests,
            isHostAppRunning ?? (_ => false));

    private string Dir(string relative) => Directory.CreateDirectory(Path.Combine(_root, relative)).FullName;

    private void Touch(string relative, string content = "")
    {
        string path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private sealed class MemoryPluginsState : IPluginsStateConfig
    {
        public Dictionary<HostApp, Dictionary<string, PluginStateEntry>> Saved { get; private set; } = [];

        public Dictionary<HostApp, Dictionary<string, PluginStateEntry>> Load() => [];

        public void Save(Dictionary<HostApp, Dictionary<string, PluginStateEntry>> pluginsState) => Saved = pluginsState;
    }

    private sealed class NoSystemAttribute : ILocalAppDataAttributeService
    {
        public bool IsSystemAttribute() => false;

        public void RemoveSystemAttribute() => throw new InvalidOperationException();
    }
}
