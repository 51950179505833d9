/*
 * Tracks, for each host application and version, whether a plugin can be installed, whether it is
 * physically installed and whether it is wanted, and carries out installs and removals through
 * per-version installers. The constructor maps every (host app, version) pair to its installer and
 * gathers the supported versions. It then loads the stored wanted state and blocks while detection
 * builds one PluginInfo per supported version and saves the state. Install and uninstall first
 * require both a registered installer and a provider entry for the version, and may refuse while
 * the host app runs. After a successful change they update the tracked PluginInfo, raise change
 * notifications and save the state again. The saved state is a cloned map of Install flags and
 * fingerprints; versions that failed detection keep their earlier stored entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.SystemInfo;
using NorbeTo.Core.Plugins.HostApps;
using NorbeTo.Core.Plugins.Installers;
using NorbeTo.Core.Services;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace NorbeTo.Core.Plugins;

/// <summary>
/// ObservableObject supplies OnPropertyChanged, which raises the notifications for the per-host
/// collection properties and HasPendingPluginsChanges.
/// </summary>
public class PluginsService : ObservableObject, IPluginsService
{
    /// <summary>
    /// Holds the union of the installers' versions for each host app; every HostApp enum value has
    /// an entry, which may be empty.
    /// </summary>
    public IReadOnlyDictionary<HostApp, HashSet<string>> SupportedVersions => _supportedVersions;

    /// <summary>
    /// The values are the same collection instances as the per-host properties, so adding to
    /// Plugins[HostApp.Max] fills MaxPlugins.
    /// </summary>
    public Dictionary<HostApp, ObservableCollection<PluginInfo>> Plugins => _plugins;

    /// <summary>
    /// True when any installable plugin's wanted state differs from its physical state, e.g.
    /// SelectedForInstallation true while IsInstalled is false; plugins with CanBeInstalled false
    /// never count.
    /// </summary>
    public bool HasPendingPluginsChanges => Plugins.Values
        .SelectMany(plugins => plugins)
        .Any(plugin => plugin.CanBeInstalled && plugin.SelectedForInstallation != plugin.IsInstalled);

    /// <summary>
    /// NotifyPluginInfoChanged raises PropertyChanged with these property names, looked up through
    /// HostAppToPropertyName.
    /// </summary>
    public ObservableCollection<PluginInfo> MaxPlugins { get; } = [];

    public ObservableCollection<PluginInfo> RevitPlugins { get; } = [];

    public ObservableCollection<PluginInfo> SketchUpPlugins { get; } = [];

    public ObservableCollection<PluginInfo> RhinoPlugins { get; } = [];

    public ObservableCollection<PluginInfo> ArchicadPlugins { get; } = [];

    public ObservableCollection<PluginInfo> UnrealPlugins { get; } = [];

    public ObservableCollection<PluginInfo> BlenderPlugins { get; } = [];

    /// <summary>
    /// Comes from the providers' keys, not from the installers.
    /// </summary>
    private IReadOnlyCollection<HostApp> _supportedHostApps => _appProviders.Keys;

    /// <summary>
    /// The constructor seeds this for each enum value before any installer versions are added.
    /// </summary>
    private Dictionary<HostApp, HashSet<string>> _supportedVersions
        = new Dictionary<HostApp, HashSet<string>>();
    private Dictionary<HostApp, ObservableCollection<PluginInfo>> _plugins;
    /// <summary>
    /// One installer appears under several keys, one per version; if two installers list the same
    /// version, the later one replaces the earlier.
    /// </summary>
    private Dictionary<InstallerKey, PluginInstaller> _installersMap
        = new Dictionary<InstallerKey, PluginInstaller>();
    /// <summary>
    /// Keys whose PluginInfo could not be built during detection; SavePluginsState keeps their
    /// stored entries rather than overwriting them with fallback values.
    /// </summary>
    private readonly HashSet<InstallerKey> _failedPluginInitializations = [];
    /// <summary>
    /// Used as a set of "type:message" keys, so each distinct fingerprint failure is logged only
    /// once; the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _reportedFingerprintErrors = [];
    /// <summary>
    /// Maps a host app to the collection property whose change notification must be raised.
    /// </summary>
    private static readonly Dictionary<HostApp, string> HostAppToPropertyName = new()
    {
        [HostApp.Archicad] = nameof(ArchicadPlugins),
        [HostApp.Rhino] = nameof(RhinoPlugins),
        [HostApp.Max] = nameof(MaxPlugins),
        [HostApp.Revit] = nameof(RevitPlugins),
        [HostApp.SketchUp] = nameof(SketchUpPlugins),
        [HostApp.Unreal] = nameof(UnrealPlugins),
        [HostApp.Blender] = nameof(BlenderPlugins),
    };
    private readonly Dictionary<HostApp, IHostAppProvider> _appProviders;

    private readonly ILogger<PluginsService> _logger;

    /// <summary>
    /// Wires in the default installers, providers, state config, manifests and running-process
    /// check; a null logger throws ArgumentNullException.
    /// </summary>
    public PluginsService(
        ILogger<PluginsService> logger,
        ILocalAppDataAttributeService localAppDataAttributeService)
        : this(
            logger ?? throw new ArgumentNullException(nameof(logger)),
            installers: [
                new RhinoInstaller(logger),
                new ArchicadInstaller(logger),
                new MaxInstaller(logger, localAppDataAttributeService),
                new RevitInstaller(logger),
                new SketchUpInstaller(logger),
                new UnrealInstaller(logger),
                new BlenderInstaller(logger),
            ],
            appProviders: new Dictionary<HostApp, IHostAppProvider>
            {
                [HostApp.Archicad] = new ArchicadProvider(),
                [HostApp.Rhino] = new RhinoProvider(),
                [HostApp.Max] = new MaxProvider(),
                [HostApp.Revit] = new RevitProvider(),
                [HostApp.SketchUp] = new SketchUpProvider(),
                [HostApp.Unreal] = new UnrealProvider(),
                [HostApp.Blender] = new BlenderProvider(),
            },
            pluginsStateConfig: new PluginsStateConfig(),
            PluginInstallationPaths.Default.Manifests,
            CadProcessService.IsHostAppRunning)
    { }

    /// <summary>
    /// The order matters: version sets are seeded before AddSupportedVersions indexes them,
    /// _plugins is set before detection adds to it, and _pluginsState is loaded before
    /// GetPluginStateEntry reads it. Detection and the first save run synchronously, so their
    /// exceptions leave the constructor.
    /// </summary>
    internal PluginsService(
        ILogger<PluginsService> logger,
        IReadOnlyList<PluginInstaller> installers,
        Dictionary<HostApp, IHostAppProvider> appProviders,
        IPluginsStateConfig pluginsStateConfig,
        InstalledPluginFilesManifest manifests,
        Func<HostApp, bool> isHostAppRunning)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _appProviders = appProviders;
        _pluginsStateConfig = pluginsStateConfig;
        _manifests = manifests;
        _isHostAppRunning = isHostAppRunning;

        // Seeding an empty set for each enum value lets AddSupportedVersions, DetectPluginsStatus
        // and UninstallAll index any host app without a KeyNotFoundException.
        foreach (HostApp hostApp in Enum.GetValues(typeof(HostApp)))
        {
            _supportedVersions[hostApp] = [];
        }

        foreach (PluginInstaller installer in installers)
        {
            foreach (string version in installer.Versions)
            {
                SetInstaller(installer.HostApp, version, installer);
            }

            AddSupportedVersions(installer.HostApp, installer.Versions);
        }

        _plugins = new Dictionary<HostApp, ObservableCollection<PluginInfo>>
        {
            [HostApp.Max] = MaxPlugins,
            [HostApp.Revit] = RevitPlugins,
            [HostApp.SketchUp] = SketchUpPlugins,
            [HostApp.Rhino] = RhinoPlugins,
            [HostApp.Archicad] = ArchicadPlugins,
            [HostApp.Unreal] = UnrealPlugins,
            [HostApp.Blender] = BlenderPlugins,
        };

        // Must come before detection, which reads stored entries through GetPluginStateEntry.
        _pluginsState = _pluginsStateConfig.Load();

        // Blocks on the async detection so the object is fully populated when construction
        // returns.
        DetectPluginsStatus().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The HashSet drops duplicate version strings.
    /// </summary>
    private void AddSupportedVersions(HostApp hostApp, IReadOnlyCollection<string> versions)
    {
        foreach (string version in versions)
        {
            _supportedVersions[hostApp].Add(version);
        }
    }

    /// <summary>
    /// Appends one PluginInfo per supported version in enum and set order, then raises one
    /// notification per host collection and saves. A version whose info cannot be built still gets
    /// a non-installable placeholder so the UI shows it.
    /// </summary>
    private async Task DetectPluginsStatus()
    {
        foreach (HostApp hostApp in Enum.GetValues(typeof(HostApp)))
        {
            foreach (string version in _supportedVersions[hostApp])
            {
                PluginStateEntry? pluginStateEntry = GetPluginStateEntry(hostApp, version);
                PluginInfo pluginInfo;
                try
                {
                    pluginInfo = await GetPluginInfo(hostApp, version, pluginStateEntry);
                }
                catch (Exception exception)
                {
                    // Recording the key makes SavePluginsState keep the previously stored entry
                    // for this version.
                    _failedPluginInitializations.Add(new InstallerKey(hostApp, version));
                    _logger.LogError(
                        exception,
                        "Could not initialize plugin information for {HostApp} {Version}.",
                        hostApp,
                        version);

                    // Falls back to false if the physical check also throws, so detection goes on
                    // for the remaining versions.
                    bool physicallyInstalled = false;
                    try
                    {
                        physicallyInstalled = await IsInstalled(hostApp, version);
                    }
                    catch
                    {
                        // Manifest/file access may also fail. Keep UI available and prevent risky rewrites.
                    }

                    // CanBeInstalled false keeps this placeholder out of HasPendingPluginsChanges;
                    // the wanted state comes from the stored entry, or from the physical state
                    // when none is stored.
                    pluginInfo = new PluginInfo
                    {
                        HostApp = hostApp,
                        HostVersion = version,
                        CanBeInstalled = false,
                        IsInstalled = physicallyInstalled,
                        SelectedForInstallation = pluginStateEntry?.Install ?? physicallyInstalled,
                        InstalledFingerprint = pluginStateEntry?.Fingerprint ?? string.Empty,
                        InitializationError = exception.Message,
                    };
                }
                Plugins[hostApp].Add(pluginInfo);
                // Subscribing lets later edits to this plugin refresh HasPendingPluginsChanges.
                pluginInfo.PropertyChanged += OnPluginPropertyChanged;
            }
        }

        foreach (string propertyName in HostAppToPropertyName.Values)
            OnPropertyChanged(propertyName);

        // Persists the detected state, keeping existing entries for failed versions.
        await SavePluginsState();
    }

    private void OnPluginPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties feed HasPendingPluginsChanges.
        if (e.PropertyName is
            nameof(PluginInfo.CanBeInstalled) or
            nameof(PluginInfo.IsInstalled) or
            nameof(PluginInfo.SelectedForInstallation))
        {
            OnPropertyChanged(nameof(HasPendingPluginsChanges));
        }
    }

    /// <summary>
    /// Completes synchronously and checks the provider keys only.
    /// </summary>
    public async Task<bool> IsHostAppSupported(HostApp hostApp)
    {
        return _supportedHostApps.Contains(hostApp);
    }

    /// <summary>
    /// A version counts as supported only when an installer is registered for that exact version
    /// string, compared by record equality.
    /// </summary>
    public async Task<bool> IsSupported(HostApp hostApp, string version)
    {
        return _installersMap.ContainsKey(new InstallerKey(hostApp, version));
    }

    /// <summary>
    /// True only when a provider exists for the host app and its Versions dictionary has this
    /// version key.
    /// </summary>
    public async Task<bool> CanBeInstalled(HostApp hostApp, string version)
    {
        if (!_appProviders.ContainsKey(hostApp))
            return false;

        var app = _appProviders[hostApp];

        if (!app.Versions.ContainsKey(version))
            return false;

        return true;
    }

    /// <summary>
    /// Both checks must hold: for example, an installer registered for "2024" while the provider
    /// has no "2024" entry gives false.
    /// </summary>
    public async Task<bool> IsInstallable(HostApp hostApp, string version)
    {
        Task<bool> isSupportedTask = IsSupported(hostApp, version);
        Task<bool> canBeInstalledTask = CanBeInstalled(hostApp, version);

        await Task.WhenAll(isSupportedTask, canBeInstalledTask);

        return isSupportedTask.Result && canBeInstalledTask.Result;
    }

    /// <summary>
    /// Checks run in this order: installability (VersionMismatch), running host
    /// (BlockedByRunningProcess), already installed (AlreadyInstalled), then the installer.
    /// Installer exceptions become InternalError.
    /// </summary>
    public async Task<PluginInstaller.Result> InstallPlugin(HostApp hostApp, string version)
    {
        if (!await IsInstallable(hostApp, version))
        {
            return PluginInstaller.Result.VersionMismatch;
        }

        // Indexing is safe here because IsInstallable confirmed both the installer key and the
        // provider version.
        var installer = _installersMap[new InstallerKey(hostApp, version)];
        var versionInfo = _appProviders[hostApp].Versions[version];

        if (CadProcessService.MustBeClosedForPluginChanges(hostApp) &&
            _isHostAppRunning(hostApp))
        {
            return PluginInstaller.Result.BlockedByRunningProcess;
        }

        if (await IsInstalled(hostApp, version))
        {
            // The plugin is marked installed and wanted, but the stored fingerprint is left as it
            // was.
            await UpdatePluginInstalledState(updateVersion: false);
            return PluginInstaller.Result.AlreadyInstalled;
        }

        _logger.LogInformation("Installing plugin for {HostApp} {Version}.", hostApp, version);

        try
        {
            PluginInstaller.Result installResult = installer.Install(versionInfo);
            if (PluginInstaller.OperationSuccess(installResult))
            {
                await UpdatePluginInstalledState(updateVersion: true);
                // Reads back the fingerprint that UpdatePluginInstalledState just stored, for
                // logging.
                string fingerprintAfter = GetPluginInfo(hostApp, version).InstalledFingerprint;

                _logger.LogInformation("Plugin for {HostApp} {Version} installed at {InstallationPath}. Fingerprint: {Fingerprint}. Result: {Result}.",
                    hostApp,
                    version,
                    installer.GetInstallationPath(versionInfo),
                    string.IsNullOrEmpty(fingerprintAfter) ? "<unavailable>" : fingerprintAfter,
                    installResult);
            }
            else
            {
                _logger.LogWarning(
                    "Plugin installation for {HostApp} {Version} failed with result {Result}. Application execution will continue.",
                    hostApp,
                    version,
                    installResult);
            }

            return installResult;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Plugin installation for {HostApp} {Version} failed with an exception. Application execution will continue.",
                hostApp,
                version);
            return PluginInstaller.Result.InternalError;
        }

        // Captures hostApp, version, installer and versionInfo from InstallPlugin.
        async Task UpdatePluginInstalledState(bool updateVersion)
        {
            var plugin = GetPluginInfo(hostApp, version);

            // An installed plugin is also marked as wanted, so it adds nothing to
            // HasPendingPluginsChanges.
            plugin.IsInstalled = plugin.SelectedForInstallation = true;

            if (updateVersion)
            {
                plugin.InstalledFingerprint = GetFingerprintOrEmpty(installer, versionInfo);
            }

            NotifyPluginInfoChanged(hostApp);
            await SavePluginsState();
        }
    }

    /// <summary>
    /// preserveDesiredState keeps SelectedForInstallation and the stored fingerprint, so the saved
    /// state still records the plugin as wanted after removal; UninstallAll passes it.
    /// </summary>
    public async Task<PluginInstaller.Result> UninstallPlugin(
        HostApp hostApp,
        string version,
        bool preserveDesiredState = false)
    {
        if (!await IsInstallable(hostApp, version))
        {
            return PluginInstaller.Result.VersionMismatch;
        }

        var installer = _installersMap[new InstallerKey(hostApp, version)];
        var versionInfo = _appProviders[hostApp].Versions[version];

        // When neither a manifest nor an installation is found, the plugin is treated as already
        // removed. The tracked state is updated without calling the installer, and no
        // running-process check applies.
        if (!_manifests.Exists(versionInfo) &&
            !await IsInstalled(hostApp, version))
        {
            await UpdatePluginUninstalledState();
            return PluginInstaller.Result.Removed;
        }

        if (CadProcessService.MustBeClosedForPluginChanges(hostApp) &&
            _isHostAppRunning(hostApp))
        {
            return PluginInstaller.Result.BlockedByRunningProcess;
        }

        _logger.LogInformation("Uninstalling plugin for {HostApp} {Version}.", hostApp, version);
        // Captured before the uninstall so the success log can report where the files were.
        string installationPath = installer.GetInstallationPath(versionInfo);

        try
        {
            PluginInstaller.Result uninstallResult = installer.Uninstall(versionInfo);
            if (PluginInstaller.OperationSuccess(uninstallResult))
            {
                await UpdatePluginUninstalledState();
                _logger.LogInformation(
                    "Plugin for {HostApp} {Version} uninstalled from {InstallationPath}. Result: {Result}.",
                    hostApp,
                    version,
                    installationPath,
                    uninstallResult);
            }
            else
            {
                _logger.LogWarning(
                    "Plugin uninstallation for {HostApp} {Version} failed with result {Result}. Application execution will continue.",
                    hostApp,
                    version,
                    uninstallResult);
            }

            return uninstallResult;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Plugin uninstallation for {HostApp} {Version} failed with an exception. Application execution will continue.",
                hostApp,
                version);
            return PluginInstaller.Result.InternalError;
        }

        async Task UpdatePluginUninstalledState()
        {
            var plugin = GetPluginInfo(hostApp, version);

            // IsInstalled is always cleared; the selection and fingerprint are cleared only when
            // the wanted state is not preserved.
            plugin.IsInstalled = false;
            if (!preserveDesiredState)
            {
                plugin.SelectedForInstallation = false;
                plugin.InstalledFingerprint = string.Empty;
            }

            NotifyPluginInfoChanged(hostApp);
            await SavePluginsState();
        }
    }

    /// <summary>
    /// Returns false for non-installable versions; otherwise it defers to the installer with the
    /// provider's VersionInfo, and installer exceptions propagate to the caller.
    /// </summary>
    public async Task<bool> IsInstalled(HostApp hostApp, string version)
    {
        if (!await IsInstallable(hostApp, version))
        {
            return false;
        }

        var installer = await GetInstaller(hostApp, version);
        var versionInfo = _appProviders[hostApp].Versions[version];

        if (installer == null)
        {
            return false;
        }

        return installer.IsInstalled(versionInfo);
    }

    /// <summary>
    /// Synchronous lookup that returns null when the installer, the provider or the provider's
    /// version entry is missing.
    /// </summary>
    public string? GetInstallationPath(HostApp hostApp, string version)
    {
        if (!_installersMap.TryGetValue(new InstallerKey(hostApp, version), out var installer) ||
            !_appProviders.TryGetValue(hostApp, out var provider) ||
            !provider.Versions.TryGetValue(version, out var versionInfo))
        {
            return null;
        }

        return installer.GetInstallationPath(versionInfo);
    }

    /// <summary>
    /// Re-reads the physical state and makes SelectedForInstallation match it, which discards
    /// pending selections. A failure for one plugin is logged and leaves it unchanged. The state is
    /// not saved here.
    /// </summary>
    public async Task RefreshInstalledPluginsState()
    {
        foreach ((HostApp hostApp, ObservableCollection<PluginInfo> plugins) in Plugins)
        {
            foreach (var pluginInfo in plugins)
            {
                try
                {
                    bool isInstalled = await IsInstalled(hostApp, pluginInfo.HostVersion);
                    pluginInfo.IsInstalled = isInstalled;
                    pluginInfo.SelectedForInstallation = isInstalled;
                }
                catch (Exception exception)
                {
                    _logger.LogError(
                        exception,
                        "Could not refresh installation state for {HostApp} {Version}",
                        hostApp,
                        pluginInfo.HostVersion);
                }
            }

            NotifyPluginInfoChanged(hostApp);
        }
    }

    /// <summary>
    /// Detection calls this only for supported versions, so the installer result is non-null
    /// whenever it is used.
    /// </summary>
    private async Task<PluginInfo> GetPluginInfo(HostApp hostApp, string version, PluginStateEntry? pluginStateEntry)
    {
        Task<bool> canBeInstalled = CanBeInstalled(hostApp, version);
        Task<bool> isInstalled = IsInstalled(hostApp, version);
        Task<PluginInstaller?> installer = GetInstaller(hostApp, version);
        await Task.WhenAll(canBeInstalled, isInstalled, installer);

        // The fingerprint is computed with a VersionInfo carrying only HostApp and Version, and
        // only when the provider knows the version; otherwise it is empty.
        string fingerprint = canBeInstalled.Result
            ? GetFingerprintOrEmpty(installer.Result!, new VersionInfo
            {
                HostApp = hostApp,
                Version = version,
            })
            : string.Empty;
        bool physicallyInstalled = isInstalled.Result;
        // With no stored entry, the wanted state mirrors the physical state.
        bool desiredInstalled = pluginStateEntry?.Install ?? physicallyInstalled;
        string storedFingerprint = pluginStateEntry?.Fingerprint ?? string.Empty;

        // Compares fingerprints only when the stored entry asks for installation and a current
        // fingerprint is available.
        if (canBeInstalled.Result && pluginStateEntry?.Install == true && !string.IsNullOrEmpty(fingerprint))
        {
            bool fingerprintMatches = !string.IsNullOrEmpty(storedFingerprint) &&
                                      string.Equals(storedFingerprint, fingerprint, StringComparison.Ordinal);
            // For example, stored "A" with current "B" needs an update even though it is
            // installed, and an empty stored fingerprint always counts as a mismatch.
            bool updateNeeded = !physicallyInstalled || !fingerprintMatches;
            string loggedStoredFingerprint = string.IsNullOrEmpty(storedFingerprint) ? "<empty>" : storedFingerprint;
            // Max is labelled "3ds" in this log; other hosts use PluginNames.
            string pluginName = hostApp == HostApp.Max ? "3ds" : PluginNames.HostAppToName(hostApp);
            string statusLog =
                $"{pluginName} {version} - {(updateNeeded ? "Update needed" : "No update")}\n" +
                $"[Fingerprint before: {loggedStoredFingerprint}] " +
                $"[Fingerprint after: {fingerprint}]";

            if (updateNeeded)
            {
                _logger.LogWarning(statusLog);
            }
            else
            {
                _logger.LogInformation(statusLog);
            }
        }

        // CurrentFingerprint is the freshly computed value, while InstalledFingerprint keeps the
        // stored one.
        return new PluginInfo
        {
            HostApp = hostApp,
            HostVersion = version,
            CurrentFingerprint = fingerprint,
            CanBeInstalled = canBeInstalled.Result,
            IsInstalled = physicallyInstalled,
            SelectedForInstallation = desiredInstalled,
            InstalledFingerprint = storedFingerprint,
        };
    }

    /// <summary>
    /// Returns an empty string when the installer throws. If two versions fail with the same
    /// exception type and message, only the first one is logged.
    /// </summary>
    private string GetFingerprintOrEmpty(PluginInstaller installer, VersionInfo versionInfo)
    {
        try
        {
            return installer.GetFingerprint(versionInfo);
        }
        catch (Exception exception)
        {
            string errorKey = $"{exception.GetType().FullName}:{exception.Message}";
            if (_reportedFingerprintErrors.TryAdd(errorKey, 0))
            {
                _logger.LogWarning(exception, "Fingerprint unavailable for {HostApp} {Version}. Plugin operations will continue without a fingerprint.",
                    versionInfo.HostApp,
                    versionInfo.Version);
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Optionally saves the state first, then starts removal for every supported version and waits
    /// for all of them. It returns true only if every result passes OperationSuccess. Each
    /// UninstallPlugin call saves the state again.
    /// </summary>
    public async Task<bool> UninstallAll(bool storePluginsState)
    {
        if (storePluginsState)
        {
            await SavePluginsState();
        }

        var uninstallTasks = new List<(HostApp HostApp, string Version, Task<PluginInstaller.Result> Task)>();

        foreach (HostApp hostApp in Enum.GetValues(typeof(HostApp)))
        {
            foreach (string version in _supportedVersions[hostApp])
            {
                uninstallTasks.Add((
                    hostApp,
                    version,
                    UninstallPlugin(hostApp, version, preserveDesiredState: storePluginsState)));
            }
        }

        // Waits for all removals before inspecting results, so the awaits in the loop below only
        // read completed results.
        await Task.WhenAll(uninstallTasks.Select(operation => operation.Task));

        bool allRemoved = true;
        foreach ((HostApp hostApp, string version, Task<PluginInstaller.Result> operation) in uninstallTasks)
        {
            PluginInstaller.Result result = await operation;
            if (!PluginInstaller.OperationSuccess(result))
            {
                allRemoved = false;
                _logger.LogWarning(
                    "Plugin for {HostApp} {Version} could not be removed. Result: {Result}. Application update will continue.",
                    hostApp,
                    version,
                    result);
            }
        }

        return allRemoved;
    }

    /// <summary>
    /// Returns null when no installer is registered for the version.
    /// </summary>
    private async Task<PluginInstaller?> GetInstaller(HostApp hostApp, string version)
    {
        if (await IsSupported(hostApp, version))
        {
            return _installersMap[new InstallerKey(hostApp, version)];
        }
        return null;
    }

    private void SetInstaller(HostApp hostApp, string version, PluginInstaller installer)
    {
        _installersMap[new InstallerKey(hostApp, version)] = installer;
    }

    /// <summary>
    /// Returns the tracked PluginInfo for the version; First throws InvalidOperationException when
    /// none exists.
    /// </summary>
    private PluginInfo GetPluginInfo(HostApp hostApp, string version)
    {
        return Plugins[hostApp].First(pluginInfo => pluginInfo.HostVersion == version);
    }

    private void NotifyPluginInfoChanged(HostApp hostApp)
    {
        OnPropertyChanged(HostAppToPropertyName[hostApp]);
    }

    /// <summary>
    /// Starts from a clone of the last state, so entries for versions not in Plugins survive. It
    /// writes each plugin's Install flag and fingerprint, then saves synchronously and returns an
    /// already completed task.
    /// </summary>
    public Task SavePluginsState()
    {
        Dictionary<HostApp, Dictionary<string, PluginStateEntry>> newState = ClonePluginsState(_pluginsState);

        foreach ((HostApp hostApp, ObservableCollection<PluginInfo> plugins) in Plugins)
        {
            foreach (PluginInfo pluginInfo in plugins)
            {
                var installerKey = new InstallerKey(pluginInfo.HostApp, pluginInfo.HostVersion);
                // A failed version with no stored entry is still written from its placeholder
                // info.
                if (_failedPluginInitializations.Contains(installerKey) &&
                    newState.TryGetValue(pluginInfo.HostApp, out var existingVersions) &&
                    existingVersions.ContainsKey(pluginInfo.HostVersion))
                {
                    continue;
                }

                if (!newState.TryGetValue(pluginInfo.HostApp, out var versions))
                {
                    versions = new Dictionary<string, PluginStateEntry>();
                    newState[pluginInfo.HostApp] = versions;
                }

                // An unselected plugin is saved with an empty fingerprint, e.g. Install false with
                // Fingerprint "".
                versions[pluginInfo.HostVersion] = new PluginStateEntry
                {
                    Install = pluginInfo.SelectedForInstallation,
                    Fingerprint = pluginInfo.SelectedForInstallation
                        ? pluginInfo.InstalledFingerprint
                        : string.Empty,
                };
            }
        }

        // The in-memory state is replaced before Save is called.
        _pluginsState = newState;
        _pluginsStateConfig.Save(newState);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when the host app or the version has no stored entry.
    /// </summary>
    private PluginStateEntry? GetPluginStateEntry(HostApp hostApp, string version)
    {
        if (!_pluginsState.TryGetValue(hostApp, out var versions))
        {
            return null;
        }

        return versions.GetValueOrDefault(version);
    }

    /// <summary>
    /// Copies each entry into a new PluginStateEntry, so changes to the clone do not touch
    /// _pluginsState.
    /// </summary>
    private static Dictionary<HostApp, Dictionary<string, PluginStateEntry>> ClonePluginsState(
        Dictionary<HostApp, Dictionary<string, PluginStateEntry>> source)
    {
        var clone = new Dictionary<HostApp, Dictionary<string, PluginStateEntry>>();

        foreach ((HostApp hostApp, Dictionary<string, PluginStateEntry> versions) in source)
        {
            var versionsClone = new Dictionary<string, PluginStateEntry>();
            clone[hostApp] = versionsClone;

            foreach ((string version, PluginStateEntry state) in versions)
            {
                versionsClone[version] = new PluginStateEntry
                {
                    Install = state.Install,
                    Fingerprint = state.Fingerprint,
                };
            }
        }

        return clone;
    }

    private readonly InstalledPluginFilesManifest _manifests;
    private readonly Func<HostApp, bool> _isHostAppRunning;
    private readonly IPluginsStateConfig _pluginsStateConfig;
    /// <summary>
    /// Holds the last loaded or saved state; it starts empty and the constructor replaces it with
    /// the result of Load.
    /// </summary>
    private Dictionary<HostApp, Dictionary<string, PluginStateEntry>> _pluginsState = [];

    /// <summary>
    /// Record value equality lets the key work for lookups in dictionaries and sets.
    /// </summary>
    private record InstallerKey(HostApp HostApp, string Version);
}
