/*
 * Installs the bundled plugin folder for the Max host by copying it into each locale subfolder
 * that already exists under the version's packages root. Every copied file is recorded in a
 * manifest kept by the paths object, as a path that starts with its locale. IsInstalled and
 * Uninstall read that manifest back and turn each entry into a full path with
 * GetInstalledFilePath. IsInstalled then checks those files and Uninstall deletes them, so the
 * manifest written by Install is the only record of what this installer owns. Install may also ask
 * the user to clear the system attribute on the local application data folder.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.SystemInfo;
using NorbeTo.Core.Plugins.Helpers;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Collections.Generic;

using JsonException = System.Text.Json.JsonException;

namespace NorbeTo.Core.Plugins.Installers
{
	public class MaxInstaller : PluginInstaller
	{
		/// <summary>
		/// Used in two ways: Install copies only into subfolders with these names, and
		/// GetInstalledFilePath rejects any manifest entry whose first segment is not one of them,
		/// comparing without regard to case.
		/// </summary>
		private static readonly string[] SupportedLocaleCodes = ["CHS", "DEU", "ENU", "FRA", "JPN", "KOR", "PTB"];

		public override HostApp HostApp => HostApp.Max;
		public override IReadOnlyList<string> Versions => ["2021", "2022", "2023", "2024", "2025", "2026", "2027"];

		private ILogger _logger;
		private ILocalAppDataAttributeService _localAppDataAttributeService;
		private readonly PluginInstallationPaths _paths;

		public MaxInstaller(
			ILogger logger,
			ILocalAppDataAttributeService localAppDataAttributeService) :
			this(logger, localAppDataAttributeService, PluginInstallationPaths.Default)
		{
		}

		internal MaxInstaller(
			ILogger logger,
			ILocalAppDataAttributeService localAppDataAttributeService,
			PluginInstallationPaths paths)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_localAppDataAttributeService = localAppDataAttributeService ?? throw new ArgumentNullException(nameof(localAppDataAttributeService));
			_paths = paths;
		}

		/// <summary>
		/// Ignores vi, because the fingerprint comes from the one bundled folder, so every version
		/// reports the same value.
		/// </summary>
		public override string GetFingerprint(VersionInfo vi) => GetDirectoryFingerprint(PluginPath);

		public override PluginInstaller.Result Install(VersionInfo vi)
		{
			_logger.LogTrace("Starting installation.");
			if (!ValidateVersion(vi)) return PluginInstaller.Result.VersionMismatch;
			if (!Directory.Exists(PluginPath))
			{
				_logger.LogTrace("Cannot find plugin file \"{PluginPath}\".", PluginPath);
				return PluginInstaller.Result.PluginNotFound;
			}

			// Listed once before the loop, and each locale that succeeds records these same paths
			// under its own prefix, so "sub/a.dll" becomes "ENU/sub/a.dll".
			var pluginRelativeFilePaths = GetPluginRelativeFilePaths();
			var installedFiles = new List<string>();
			var installedAnyLocale = false;

			try
			{
				foreach (var locale in SupportedLocaleCodes)
				{
					var localePath = GetLocalePath(vi, locale);
					// A missing locale folder is skipped, not created, so only locales the host
					// already has get the plugin.
					if (!Directory.Exists(localePath))
					{
						continue;
					}

					// A locale counts as installed only when both the copy and the content check
					// pass; otherwise RemoveContents is called for it and none of its files reach
					// the manifest.
					if (FileSystemHelpers.CopyFolderContents(PluginPath, localePath, true) && FileSystemHelpers.VerifyContents(PluginPath, localePath))
					{
						installedAnyLocale = true;
						installedFiles.AddRange(pluginRelativeFilePaths.Select(path => GetManifestPath(locale, path)));
					}
					else
					{
						FileSystemHelpers.RemoveContents(PluginPath, localePath, true);
					}
				}
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
			{
				// An access error in any locale ends the whole install here, before the manifest
				// is saved, even if earlier locales were already copied.
				_logger.LogWarning(
					ex,
					"Plugin installation for {HostApp} {Version} was blocked while accessing its files.",
					vi.HostApp,
					vi.Version);

				// Keep the current manifest and do not change attributes because
				// another Max process can still be using the workspace.
				return PluginInstaller.Result.BlockedByRunningProcess;
			}

			if (!installedAnyLocale)
			{
				_logger.LogTrace("Couldn't find a Max version \"{Version}\".", vi.Version);

				return PluginInstaller.Result.ProgramNotFound;
			}

			// Save failures are only logged, so Install can report success with no manifest on
			// disk; if none existed before, IsInstalled then returns false and Uninstall deletes
			// nothing.
			SaveInstalledFilesManifest(vi, installedFiles);

			// Max requires LocalAppData folder attributes to not contain [system] attribute
			if (_localAppDataAttributeService.IsSystemAttribute())
			{
				var message =
					"To allow the plugin to be loaded by 3ds Max, the folder attribute must be changed in AppData\\Local folder.\n\nDo you want to continue?";

				// The result is InstalledAndIntegrated whatever the user answers; declining only
				// leaves the attribute unchanged.
				if (MessageBox.Show(message, "3ds Max plugin setup", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
				{
					_localAppDataAttributeService.RemoveSystemAttribute();
				}
			}

			_logger.LogTrace("Installation complete.");

			return PluginInstaller.Result.InstalledAndIntegrated;
		}

		public override bool IsInstalled(VersionInfo vi)
		{
			if (string.IsNullOrWhiteSpace(vi.PackagesRoot))
			{
				return false;
			}

			try
			{
				string[] installedFilePaths = LoadInstalledFilesManifest(vi)
					.Select(path => GetInstalledFilePath(vi.PackagesRoot, path))
					.ToArray();
				// A missing or empty manifest gives no paths and so false; otherwise every listed
				// file must exist. A bad entry makes GetInstalledFilePath throw, which the catch
				// turns into false.
				return installedFilePaths.Length > 0 && installedFilePaths.All(File.Exists);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Could not verify the installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
				return false;
			}
		}

		public override PluginInstaller.Result Uninstall(VersionInfo vi)
		{
			_logger.LogTrace("Starting uninstall.");
			if (!ValidateVersion(vi)) return PluginInstaller.Result.VersionMismatch;
			if (string.IsNullOrWhiteSpace(vi.PackagesRoot))
			{
				return PluginInstaller.Result.TargetDirectoryNotFound;
			}

			try
			{
				// ToArray resolves and checks every entry before the first delete, so one invalid
				// entry ends with InternalError and nothing is removed. A missing manifest gives
				// an empty list, and the method still reports Removed.
				foreach (var installedFilePath in LoadInstalledFilesManifest(vi).Select(path => GetInstalledFilePath(vi.PackagesRoot, path)).ToArray())
				{
					if (File.Exists(installedFilePath))
					{
						File.Delete(installedFilePath);
					}
				}
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
			{
				return PluginInstaller.Result.BlockedByRunningProcess;
			}
			catch (Exception ex) when (ex is InvalidDataException or JsonException)
			{
				_logger.LogError(ex, "Invalid installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
				return PluginInstaller.Result.InternalError;
			}

			// Reached only after all deletions succeeded; an access error above returns first and
			// keeps the manifest, so a later uninstall still finds the same entries.
			DeleteInstalledFilesManifest(vi);

			_logger.LogTrace("Uninstall complete.");

			return PluginInstaller.Result.Removed;
		}

		private static string GetLocalePath(VersionInfo vi, string locale)
		{
			return Path.Combine(vi.PackagesRoot, locale);
		}

		private string PluginPath => Path.Combine(
			_paths.BundledPluginsRoot,
			"3dsMax_v2");

		private IReadOnlyList<string> GetPluginRelativeFilePaths()
		{
			// Paths are relative to PluginPath, use forward slashes and are sorted ordinally, so
			// manifest entries have one form whatever the platform separator is.
			return Directory.EnumerateFiles(PluginPath, "*", SearchOption.AllDirectories)
				.Select(path => Path.GetRelativePath(PluginPath, path).Replace('\\', '/'))
				.OrderBy(path => path, StringComparer.Ordinal)
				.ToArray();
		}

		private static string GetManifestPath(string locale, string pluginRelativePath)
		{
			return locale + "/" + pluginRelativePath;
		}

		private void SaveInstalledFilesManifest(VersionInfo vi, IEnumerable<string> installedFiles)
		{
			try
			{
				_paths.Manifests.Save(vi, installedFiles);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Could not save the installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
			}
		}

		private IReadOnlyList<string> LoadInstalledFilesManifest(VersionInfo vi)
		{
			return _paths.Manifests.Exists(vi) ? _paths.Manifests.Load(vi) : [];
		}

		/// <summary>
		/// Turns a manifest entry into an absolute path and rejects entries that are empty, rooted,
		/// not under a supported locale, or resolving outside that locale's folder. With root
		/// C:\Pkgs, "ENU/sub/a.dll" gives C:\Pkgs\ENU\sub\a.dll, while "ENU/../x.dll" resolves to
		/// C:\Pkgs\x.dll, fails the prefix test against C:\Pkgs\ENU\ and throws
		/// InvalidDataException.
		/// </summary>
		private static string GetInstalledFilePath(string targetRoot, string relativePath)
		{
			if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
			{
				throw new InvalidDataException("Invalid plugin manifest path: " + relativePath);
			}

			var normalizedRelativePath = relativePath.Replace('\\', '/');
			var locale = normalizedRelativePath.Split('/')[0];
			if (!SupportedLocaleCodes.Contains(locale, StringComparer.OrdinalIgnoreCase))
			{
				throw new InvalidDataException("Invalid plugin manifest locale: " + relativePath);
			}

			var normalizedTargetRoot = Path.GetFullPath(targetRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			// The trailing separator stops a sibling such as C:\Pkgs\ENUX from passing the
			// StartsWith test meant for C:\Pkgs\ENU.
			var localeRoot = Path.Combine(normalizedTargetRoot, locale) + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(Path.Combine(normalizedTargetRoot, normalizedRelativePath.Replace('/', Path.DirectorySeparatorChar)));
			if (!fullPath.StartsWith(localeRoot, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException("Plugin manifest path is outside the target directory: " + relativePath);
			}

			return fullPath;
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

	}
}
