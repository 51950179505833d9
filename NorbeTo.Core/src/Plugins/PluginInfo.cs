/*
 * Holds the bindable state of one host-version plugin row; the three fields marked
 * ObservableProperty generate notifying properties, and the flags below are recomputed from
 * current values on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.Core.Plugins;

public partial class PluginInfo : ObservableObject
{
    [ObservableProperty] private bool _canBeInstalled;
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private bool _selectedForInstallation;
    public HostApp HostApp { get; set; }
    public bool HasInitializationError => !string.IsNullOrEmpty(InitializationError);
    public string Name => PluginNames.HostAppToName(HostApp) + " " + HostVersion;
    /// <summary>
    /// Requires a current fingerprint. An update is then needed when the plugin is not installed,
    /// has no recorded fingerprint, or has a different one; for example, installed with AB while
    /// current is CD gives true.
    /// </summary>
    public bool UpdateNeeded => CanBeInstalled && SelectedForInstallation &&
                                !string.IsNullOrEmpty(CurrentFingerprint) &&
                                (!IsInstalled ||
                                 string.IsNullOrEmpty(InstalledFingerprint) ||
                                 InstalledFingerprint != CurrentFingerprint);
    public bool ToBeInstalled => !IsInstalled && SelectedForInstallation;
    public bool ToBeRemoved => IsInstalled && !SelectedForInstallation;

    public string HostVersion { get; set; } = string.Empty;
    public string CurrentFingerprint { get; set; } = string.Empty;
    public string InstalledFingerprint { get; set; } = string.Empty;
    public string InitializationError { get; set; } = string.Empty;
}
