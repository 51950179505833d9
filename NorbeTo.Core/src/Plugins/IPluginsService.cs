/*
 * Manages plugins per host app and version. It offers support and installability checks, install
 * and uninstall, a refresh of installed state and saving of plugin state. It raises
 * property-change notifications and exposes plugins both as one observable collection per host app
 * and as a Plugins dictionary keyed by HostApp.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace NorbeTo.Core.Plugins;

public interface IPluginsService : INotifyPropertyChanged
{
    IReadOnlyDictionary<HostApp, HashSet<string>> SupportedVersions { get; }
    ObservableCollection<PluginInfo> MaxPlugins { get; }
    ObservableCollection<PluginInfo> RevitPlugins { get; }
    ObservableCollection<PluginInfo> SketchUpPlugins { get; }
    ObservableCollection<PluginInfo> RhinoPlugins { get; }
    ObservableCollection<PluginInfo> ArchicadPlugins { get; }
    ObservableCollection<PluginInfo> UnrealPlugins { get; }
    ObservableCollection<PluginInfo> BlenderPlugins { get; }
    Dictionary<HostApp, ObservableCollection<PluginInfo>> Plugins { get; }
    bool HasPendingPluginsChanges { get; }

    Task<bool> IsHostAppSupported(HostApp hostApp);
    
    Task<bool> IsSupported(HostApp hostApp, string version);

    Task<bool> CanBeInstalled(HostApp hostApp, string version);

    Task<bool> IsInstallable(HostApp hostApp, string version);

    /// <summary>
    /// Install and uninstall both report through PluginInstaller.Result, while UninstallAll gives
    /// only a bool.
    /// </summary>
    Task<PluginInstaller.Result> InstallPlugin(HostApp hostApp, string version);
    
    Task<PluginInstaller.Result> UninstallPlugin(HostApp hostApp, string version, bool preserveDesiredState = false);
    
    Task<bool> IsInstalled(HostApp hostApp, string version);

    string GetInstallationPath(HostApp hostApp, string version);

    Task RefreshInstalledPluginsState();

    Task<bool> UninstallAll(bool storePluginsState);

    Task SavePluginsState();
}
