/*
 * Installs, detects and removes a packaged Archicad add-on file for one Archicad version by
 * pairing a file copy with entries in that version's Add-On Manager registry area under the
 * current user. Install copies the bundled file into a per-version folder, makes sure the Add-On
 * Manager Include key exists, rewrites the numbered Include list so it holds one entry for the
 * add-on, then records a manifest of installed file names. IsInstalled needs both a matching
 * registry entry and a manifest whose listed files all exist. Uninstall removes the file first,
 * then the registry entry, the empty folder and the manifest.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace NorbeTo.Core.Plugins.Installers
{
    public class ArchicadInstaller : PluginInstaller
    {
        private const string AddOnManagerKey = "Add-On Manager";
        /// <summary>
        /// Include key relative to a version's RegistryRoot; GetIncludeKeyPath puts the root and a
        /// backslash in front of it.
        /// </summary>
        private const string IncludeKey = AddOnManagerKey + "\\Include";
        /// <summary>
        /// Value in the Include key that holds, as a string, how many numbered "#n." entries the
        /// list has; a missing or non-numeric value reads as zero.
        /// </summary>
        private const string IncludeNumberVal = "Include Number";
        /// <summary>
        /// Prefix put in front of the slash-normalised installation path when that path is written
        /// as an Include entry.
        /// </summary>
        private const string PluginPathPrefix = "lan.flat:///";
        /// <summary>
        /// File name shared by the bundled source, the installed copy, the manifest entry and the
        /// match that identifies this add-on's registry entries.
        /// </summary>
        private const string PluginFile = "RalroVel-Archicad.apx";
        private const string ActualPath = "Actual Path";
        private const string DefaultLocation = "Default Location";
        private const string UseDefaultLocation = "Use Default Location";
        private const string DisableNumberVal = "Disable Number";

        private readonly ILogger _logger = default!;
        /// <summary>
        /// Supplies the bundled and installed roots and the manifest store; the public constructor
        /// passes PluginInstallationPaths.Default, the internal one accepts any instance.
        /// </summary>
        private readonly PluginInstallationPaths _paths;

        public override HostApp HostApp => HostApp.Archicad;

        public override List<string> Versions => ["26", "27", "28", "29"];

        public ArchicadInstaller(ILogger logger)
            : this(logger, PluginInstallationPaths.Default)
        {
        }

        internal ArchicadInstaller(ILogger logger, PluginInstallationPaths paths)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _paths = paths;
        }

        /// <summary>
        /// Fingerprints the bundled source file for this version, not the installed copy.
        /// </summary>
        public override string GetFingerprint(VersionInfo vi)
        {
            return GetFileFingerprint(GetPluginSourcePath(vi));
        }

        public override string GetInstallationPath(VersionInfo vi)
        {
            return GetPluginInstallationPath(vi);
        }

        /// <summary>
        /// Steps run in a fixed order and stop at the first failure, so a failed registry step
        /// leaves the copied file in place without a registration or manifest. Overwriting on copy
        /// makes a reinstall replace an older file.
        /// </summary>
        public override Result Install(VersionInfo vi)
        {
            _logger.LogTrace("Starting installation.");

            if (!ValidateVersion(vi))
                return Result.VersionMismatch;

            string sourcePath = GetPluginSourcePath(vi);
            if (!File.Exists(sourcePath))
            {
                _logger.LogError("Cannot find plugin file \"{PluginPath}\".", sourcePath);
                return Result.PluginNotFound;
            }

            string installationPath = GetPluginInstallationPath(vi);
            try
            {
                // GetDirectoryName returns null for a root path; the InvalidOperationException
                // thrown then is not matched by the catch filter below, so it reaches the caller
                // instead of becoming CopyFailed.
                string installationDirectory = Path.GetDirectoryName(installationPath) ?? throw new InvalidOperationException("Could not determine the Archicad plugin installation directory for " + installationPath + ".");
                Directory.CreateDirectory(installationDirectory);
                File.Copy(sourcePath, installationPath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.LogError(ex, "Cannot copy Archicad plugin from {SourcePath} to {InstallationPath}.", sourcePath, installationPath);
                return Result.CopyFailed;
            }

            // Creates the Add-On Manager and Include keys when the version has none yet, so the
            // writable open below can find the Include key.
            if (!SetupAddonsManagerRegistry(vi))
            {
                _logger.LogError("Cannot prepare Add-On Manager registry key \"{KeyPath}\".", GetIncludeKeyPath(vi));
                return Result.RegistryError;
            }

            using var key = Registry.CurrentUser.OpenSubKey(GetIncludeKeyPath(vi), writable: true);
            if (key is null)
            {
                _logger.LogError("Cannot open registry key \"{KeyPath}\".", GetIncludeKeyPath(vi));
                return Result.RegistryError;
            }

            try
            {
                // Drops every existing entry for this add-on, whatever folder it points to, and
                // appends the new one, so repeated installs leave exactly one entry.
                ReplacePluginRegistration(key, ToRegistryPluginPath(installationPath));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                _logger.LogError(ex, "Cannot register Archicad plugin at {InstallationPath}.", installationPath);
                return Result.RegistryError;
            }

            // A manifest failure is only logged; Install still reports success, but IsInstalled
            // then returns false.
            SaveInstalledFilesManifest(vi, installationPath);

            _logger.LogTrace("Installation complete.");
            return Result.InstalledAndIntegrated;
        }

        /// <summary>
        /// The registry check comes first, then the manifest; any error while loading or validating
        /// the manifest is logged and counts as not installed.
        /// </summary>
        public override bool IsInstalled(VersionInfo vi)
        {
            using var key = Registry.CurrentUser.OpenSubKey(GetIncludeKeyPath(vi));
            if (key is null)
                return false;

            if (!GetIncludedPaths(key).Any(IsRalroVelPluginRegistration))
                return false;

            try
            {
                if (!_paths.Manifests.Exists(vi))
                    return false;

                IReadOnlyList<string> manifestPaths = _paths.Manifests.Load(vi);
                string baseDirectory = Path.GetDirectoryName(GetPluginInstallationPath(vi)) ?? throw new InvalidDataException("Could not determine the Archicad plugin installation directory.");
                // Normalised root without a trailing separator; rootPrefix adds exactly one, so a
                // sibling path such as ...\27x\file does not pass the StartsWith check for the
                // root ...\27.
                string root = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string rootPrefix = root + Path.DirectorySeparatorChar;
                // An empty manifest counts as not installed; otherwise every entry must be
                // relative, must still lie inside the folder after GetFullPath collapses ".."
                // segments, and must exist on disk, and a bad entry throws into the catch below.
                return manifestPaths.Count > 0 && manifestPaths.All(relativePath =>
                {
                    if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
                        throw new InvalidDataException("Invalid plugin manifest path: " + relativePath);
                    string fullPath = Path.GetFullPath(Path.Combine(root, relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
                    if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Plugin manifest path is outside the target directory: " + relativePath);
                    return File.Exists(fullPath);
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not verify the installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
                return false;
            }
        }

        /// <summary>
        /// The file is deleted first, and when that fails the registry entry is left untouched. A
        /// missing file or Include key is not an error, so a second uninstall still returns
        /// Removed.
        /// </summary>
        public override Result Uninstall(VersionInfo vi)
        {
            _logger.LogTrace("Starting uninstall.");

            if (!ValidateVersion(vi))
                return Result.VersionMismatch;

            string installationPath = GetPluginInstallationPath(vi);
            try
            {
                if (File.Exists(installationPath))
                    File.Delete(installationPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Cannot remove Archicad plugin file {InstallationPath}.", installationPath);
                // Any IO or access error while deleting is reported as BlockedByRunningProcess.
                return Result.BlockedByRunningProcess;
            }

            using var key = Registry.CurrentUser.OpenSubKey(GetIncludeKeyPath(vi), writable: true);
            try
            {
                if (key is not null)
                    RemovePluginRegistrations(key);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                _logger.LogError(ex, "Cannot remove Archicad plugin registration from {KeyPath}.", GetIncludeKeyPath(vi));
                return Result.RegistryError;
            }

            // Only the per-version folder is removed, and only when it is empty; failures here and
            // in the manifest deletion are only logged.
            DeleteEmptyInstallationDirectory(installationPath);
            DeleteInstalledFilesManifest(vi);

            _logger.LogTrace("Uninstall complete.");
            return Result.Removed;
        }

        private string GetIncludeKeyPath(VersionInfo vi)
        {
            return vi.RegistryRoot + "\\" + IncludeKey;
        }

        private string GetPluginSourcePath(VersionInfo vi)
        {
            // Bundled copy under BundledPluginsRoot, e.g. for version 27:
            // BundledPluginsRoot\Archicad\27\RalroVel-Archicad.apx.
            return Path.Combine(_paths.BundledPluginsRoot, vi.HostApp.ToString(), vi.Version, PluginFile);
        }

        private string GetPluginInstallationPath(VersionInfo vi)
        {
            // Same layout under InstalledPluginsRoot; IsInstalled and
            // DeleteEmptyInstallationDirectory work on the folder of this path.
            return Path.Combine(_paths.InstalledPluginsRoot, vi.HostApp.ToString(), vi.Version, PluginFile);
        }

        private void SaveInstalledFilesManifest(VersionInfo vi, string installedFilePath)
        {
            try
            {
                // Stores only the file name, which IsInstalled resolves against the installation
                // folder.
                _paths.Manifests.Save(vi, [Path.GetFileName(installedFilePath)]);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not save the installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
            }
        }

        private void DeleteInstalledFilesManifest(VersionInfo vi)
        {
            try
            {
                _paths.Manifests.Delete(vi);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete the installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
            }
        }

        private string GetIndexRegName(int nr)
        {
            // Registry value name for 1-based list position nr, e.g. 3 gives "#3.".
            return "#" + nr.ToString() + ".";
        }

        private static string ToRegistryPluginPath(string pluginPath)
        {
            return PluginPathPrefix + pluginPath.Replace("\\", "/");
        }

        private static bool IsRalroVelPluginRegistration(string pluginPath)
        {
            // Case-insensitive match on the last path segment after backslashes become slashes, so
            // registry form and Windows paths both match; a bare file name with no folder before
            // it does not.
            return pluginPath.Replace('\\', '/').EndsWith("/" + PluginFile, StringComparison.OrdinalIgnoreCase);
        }

        private List<string> GetIncludedPaths(RegistryKey key)
        {
            // Reads positions 1 to count; entries that are missing, not strings or blank are
            // skipped, so the result can be shorter than the count and writing it back compacts
            // the list.
            int includeCount = GetIncludeCount(key);
            var paths = new List<string>(includeCount);
            for (int i = 1; i <= includeCount; i++)
            {
                var val = key.GetValue(GetIndexRegName(i));
                if (val is string strVal && !string.IsNullOrWhiteSpace(strVal))
                    paths.Add(strVal);
            }

            return paths;
        }

        private static int GetIncludeCount(RegistryKey key)
        {
            // The count is written as a string here but parsed from whatever type the value has;
            // missing or unparsable gives 0, and a negative number is clamped to 0.
            if (!int.TryParse(key.GetValue(IncludeNumberVal)?.ToString(), out int count))
                return 0;

            return Math.Max(0, count);
        }

        private void ReplacePluginRegistration(RegistryKey key, string pluginPath)
        {
            // Other add-ons' entries keep their relative order; this add-on's entry always goes
            // last.
            var paths = GetIncludedPaths(key).Where(path => !IsRalroVelPluginRegistration(path)).Append(pluginPath).ToList();
            WriteIncludedPaths(key, paths);
        }

        private void RemovePluginRegistrations(RegistryKey key)
        {
            var paths = GetIncludedPaths(key).Where(path => !IsRalroVelPluginRegistration(path)).ToList();
            WriteIncludedPaths(key, paths);
        }

        private void WriteIncludedPaths(RegistryKey key, IReadOnlyList<string> paths)
        {
            // The old count is read before the new one is written because it bounds the stale
            // values to delete. E.g. old count 4 with 3 new paths: writes #1. to #3., deletes #4.,
            // sets the count to "3".
            int previousCount = GetIncludeCount(key);
            for (int index = 0; index < paths.Count; index++)
                key.SetValue(GetIndexRegName(index + 1), paths[index]);

            for (int index = paths.Count + 1; index <= previousCount; index++)
                key.DeleteValue(GetIndexRegName(index), throwOnMissingValue: false);

            key.SetValue(IncludeNumberVal, paths.Count.ToString());
        }

        private void DeleteEmptyInstallationDirectory(string installationPath)
        {
            string? directory = Path.GetDirectoryName(installationPath);
            if (string.IsNullOrEmpty(directory))
                return;

            try
            {
                // A folder that still holds any file or subfolder is kept.
                if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                    Directory.Delete(directory);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                _logger.LogWarning(ex, "Could not remove empty Archicad plugin directory {InstallationDirectory}.", directory);
            }
        }

        /// <summary>
        /// Returns true at once when the Include key already exists, leaving its contents alone.
        /// Otherwise the version's RegistryRoot key must exist; it gets an Add-On Manager key with
        /// its location values plus empty Disable and Include lists. Returns false when the root is
        /// missing or access is denied.
        /// </summary>
        private bool SetupAddonsManagerRegistry(VersionInfo vi)
        {
            try
            {
                if (Registry.CurrentUser.OpenSubKey(GetIncludeKeyPath(vi)) is not null)
                {
                    // Registry already exists.
                    return true;
                }

                RegistryKey? registryRootKey = Registry.CurrentUser.OpenSubKey(vi.RegistryRoot!, writable: true);
                if (registryRootKey is null)
                    return false;

                RegistryKey addonManagerKey = registryRootKey.CreateSubKey(AddOnManagerKey);
                if (addonManagerKey is null)
                {
                    _logger.LogError("Error: Failed to create Add-On Manager key.");
                    return false;
                }

                // Actual Path points at the Add-Ons folder inside the version's install folder.
                addonManagerKey.SetValue(ActualPath, Path.Join(vi.Folder, "Add-Ons"));
                addonManagerKey.SetValue(DefaultLocation, "%DEFAULT%");
                addonManagerKey.SetValue(UseDefaultLocation, 1);

                RegistryKey disableKey = addonManagerKey.CreateSubKey("Disable");
                RegistryKey includeKey = addonManagerKey.CreateSubKey("Include");
                if (disableKey is null || includeKey is null)
                {
                    _logger.LogError("Error: Failed to create Include or Disable key.");
                    return false;
                }

                disableKey.SetValue(DisableNumberVal, "0");
                includeKey.SetValue(IncludeNumberVal, "0");
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                _logger.LogError("Error: Registry access denied.");
                return false;
            }
        }
    }
}
