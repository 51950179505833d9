using System;
using System.Collections.Generic;
using System.Linq;

namespace NorbeTo.Core.Plugins;

public abstract class PluginInstaller
{
    public abstract HostApp HostApp { get; }
    public abstract IReadOnlyList<string> Versions { get; }

    public abstract string GetFingerprint(VersionInfo vi);

    /// <summary>
    /// Install plugin
    /// </summary>
    /// <param name="vi">version info</param>
    /// <returns>result</returns>
    public abstract Result Install(VersionInfo vi);

    /// <summary>
    /// Uninstall plugin
    /// </summary>
    /// <param name="vi">version info</param>
    /// <returns>result</returns>
    public abstract Result Uninstall(VersionInfo vi);

    /// <summary>
    /// Check is plugin installed for host
    /// </summary>
    /// <param name="vi">version info</param>
    /// <returns>true if plugin installed</returns>
    public abstract bool IsInstalled(VersionInfo vi);

    /// <summary>
    /// Full path to installed plugin
    /// </summary>
    /// <param name="vi">version info</param>
    /// <returns>installation path</returns>
    public virtual string GetInstallationPath(VersionInfo vi)
    {
        // Falls back through the version's known locations and returns an empty string if none is
        // set.
        return vi.PackagesRoot ?? vi.Folder ?? vi.LocalStorage ?? string.Empty;
    }

    /// <summary>
    /// Plugin related operation results
    /// </summary>
    [Flags]
    public enum Result
    {
        /// <summary>
        /// No results
        /// </summary>
        None = 0,

        /// <summary>
        /// Plugin installed
        /// </summary>
        Installed = 1,

        /// <summary>
        /// Plugin removed
        /// </summary>
        Removed = 2,

        /// <summary>
        /// Plugin was integrated automatically (without user involvement)
        /// </summary>
        Integrated = 4,

        /// <summary>
        /// Plugin operation blocked by running process
        /// </summary>
        BlockedByRunningProcess = 8,

        /// <summary>
        /// Plugin was not found
        /// </summary>
        PluginNotFound = 16,

        /// <summary>
        /// Target plugins directory was not found
        /// </summary>
        TargetDirectoryNotFound = 32,

        /// <summary>
        /// Copying files failed (as result of internal copy failed operation)
        /// </summary>
        CopyFailed = 64,

        /// <summary>
        /// Registry edit failed
        /// </summary>
        RegistryError = 128,

        /// <summary>
        /// Internal error (check logs)
        /// </summary>
        InternalError = 256,

        /// <summary>
        /// Host program was not found on the system
        /// </summary>
        ProgramNotFound = 512,

        /// <summary>
        /// Host application failed other process call
        /// </summary>
        ExternalProcessError = 1024,

        /// <summary>
        ///  Version for installation not supported by plugin/host
        /// </summary>
        VersionMismatch = 2048,

        /// <summary>
        /// Plugin is already installed
        /// </summary>
        AlreadyInstalled = 4096,

        /// <summary>
        /// Installed and integrated
        /// </summary>
        InstalledAndIntegrated = Installed | Integrated
    }

    /// <summary>
    /// Gets a value indicating whether operation succeed (by result)
    /// </summary>
    /// <param name="result">operation result</param>
    /// <returns>result</returns>
    public static bool OperationSuccess(Result result)
    {
        // Success means the Installed or Removed bit is set, so InstalledAndIntegrated succeeds
        // while Integrated alone does not.
        return ((result & Result.Installed) == Result.Installed) || ((result & Result.Removed) == Result.Removed);
    }

    protected bool ValidateVersion(VersionInfo vi)
    {
        // Exact match against the supported versions list.
        return Versions.Contains(vi.Version);
    }

    public static string OperationResultStr(Result result)
    {
        // Only single values and InstalledAndIntegrated have text; other combinations fall back to
        // the enum's flag names.
        return result switch
        {
            Result.None => "",
            Result.Installed => "Installed.",
            Result.Removed => "Removed.",
            Result.Integrated => "Integrated.",
            Result.BlockedByRunningProcess => "Blocked by a running process.",
            Result.PluginNotFound => "Plugin not found.",
            Result.TargetDirectoryNotFound => "Target plugins directory not found.",
            Result.CopyFailed => "Failed to copy files.",
            Result.RegistryError => "Registry error.",
            Result.InternalError => "Internal error.",
            Result.ProgramNotFound => "Program not found.",
            Result.ExternalProcessError => "External process error.",
            Result.VersionMismatch => "Unsupported version.",
            Result.AlreadyInstalled => "Plugin is already installed.",
            Result.InstalledAndIntegrated => "Installed and integrated.",
            _ => result.ToString()
        };
    }

    /// <summary>
    /// Fingerprints come only from the bundled catalog; these throw if the package is outside the
    /// Plugins folder or unlisted.
    /// </summary>
    protected static string GetDirectoryFingerprint(string packageDirectory)
    {
        return PluginFingerprintCatalog.GetForDirectory(packageDirectory);
    }

    protected static string GetFileFingerprint(string packageFile)
    {
        return PluginFingerprintCatalog.GetForFile(packageFile);
    }
}
