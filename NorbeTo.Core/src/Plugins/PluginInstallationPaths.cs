/*
 * Groups the roots used for plugin installation: bundled packages under the application's Plugins
 * folder, the install folder, and a manifest store built on the manifests root. Default wires
 * these to the application's standard paths.
 */
using System;
using System.IO;

namespace NorbeTo.Core.Plugins;

internal sealed class PluginInstallationPaths
{
    public PluginInstallationPaths(string bundledPluginsRoot, string installedPluginsRoot, string manifestsRoot)
    {
        BundledPluginsRoot = bundledPluginsRoot;
        InstalledPluginsRoot = installedPluginsRoot;
        Manifests = new InstalledPluginFilesManifest(manifestsRoot);
    }

    public string BundledPluginsRoot { get; }
    public string InstalledPluginsRoot { get; }
    public InstalledPluginFilesManifest Manifests { get; }

    public static PluginInstallationPaths Default { get; } = new(
        bundledPluginsRoot: Path.Combine(AppContext.BaseDirectory, "Plugins"),
        installedPluginsRoot: AppPaths.AppDataPluginInstallPath,
        manifestsRoot: AppPaths.AppDataPluginManifestsPath);
}
