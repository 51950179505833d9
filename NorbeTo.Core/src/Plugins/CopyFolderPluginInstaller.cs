/*
 * Installs a plugin by copying a version-specific source folder into the host's packages root,
 * then records every copied entry in a manifest so a later check or removal touches only those
 * entries. Install validates the version and both directories, copies, verifies, and only then
 * saves the manifest. IsInstalled and Uninstall both read that manifest, and Uninstall adds legacy
 * paths from the subclass. Every manifest entry is resolved through GetOwnedPath before it is
 * checked or deleted. Subclasses supply the source folder and the legacy path list.
 */
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Plugins.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorbeTo.Core.Plugins;

public abstract class CopyFolderPluginInstaller : PluginInstaller
{
	protected readonly ILogger _logger;
	private protected PluginInstallationPaths Paths { get; }

	protected CopyFolderPluginInstaller(ILogger logger)
		: this(logger, PluginInstallationPaths.Default)
	{
	}

	private protected CopyFolderPluginInstaller(ILogger logger, PluginInstallationPaths paths)
	{
		_logger = logger;
		Paths = paths;
	}

	public override string GetFingerprint(VersionInfo vi)
	{
		return GetDirectoryFingerprint(GetPluginSourcePath(vi.Version));
	}

	public override Result Install(VersionInfo vi)
	{
		_logger.LogTrace("Starting installation.");
		if (!ValidateVersion(vi))
		{
			return Result.VersionMismatch;
		}

		string pluginSourcePath = GetPluginSourcePath(vi.Version);
		if (!Directory.Exists(pluginSourcePath))
		{
			_logger.LogTrace("Cannot find plugin directory \"{PluginPath}\".", pluginSourcePath);
			return Result.PluginNotFound;
		}

		if (!Directory.Exists(vi.PackagesRoot))
		{
			_logger.LogTrace("Cannot find target plugins directory \"{TargetPath}\".", vi.PackagesRoot);
			return Result.TargetDirectoryNotFound;
		}

		// The manifest is written only after both the copy and the verification succeed, so a
		// failed copy leaves any earlier manifest unchanged.
		if (FileSystemHelpers.CopyFolderContents(pluginSourcePath, vi.PackagesRoot, false) && FileSystemHelpers.VerifyContents(pluginSourcePath, vi.PackagesRoot))
		{
			SaveInstalledFilesManifest(vi, pluginSourcePath);
			_logger.LogTrace("Installation complete.");
			return Result.InstalledAndIntegrated;
		}
		_logger.LogTrace("Installation failed on copying files.");
		return Result.CopyFailed;
	}

	public override bool IsInstalled(VersionInfo vi)
	{
		if (string.IsNullOrWhiteSpace(vi.PackagesRoot))
		{
			return false;
		}

		try
		{
			IReadOnlyList<string> installedFiles = LoadInstalledFilesManifest(vi);
			// An empty or unreadable manifest counts as not installed. An entry that GetOwnedPath
			// rejects throws InvalidDataException, which the catch turns into false.
			return installedFiles.Count > 0
				&& installedFiles.All(relativePath =>
				{
					string ownedPath = GetOwnedPath(vi.PackagesRoot, relativePath);
					return File.Exists(ownedPath) || Directory.Exists(ownedPath);
				});
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not verify the installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
			return false;
		}
	}

	public override Result Uninstall(VersionInfo vi)
	{
		_logger.LogTrace("Starting uninstall.");
		if (!ValidateVersion(vi))
		{
			return Result.VersionMismatch;
		}

		try
		{
			RemoveInstalledFiles(vi);
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
		{
			return Result.BlockedByRunningProcess;
		}
		DeleteInstalledFilesManifest(vi);
		_logger.LogTrace("Uninstall complete.");
		return Result.Removed;
	}

	protected abstract IReadOnlyList<string> GetLegacyOwnedRelativePaths(VersionInfo vi);

	protected abstract string GetPluginSourcePath(string version);

	private void SaveInstalledFilesManifest(VersionInfo vi, string pluginSourcePath)
	{
		try
		{
			// Entries are stored relative to the source root with forward slashes, for example
			// "sub\a.dll" becomes "sub/a.dll", and are sorted ordinally so the manifest content is
			// stable. A failure while saving is only logged, and Install still reports success.
			string[] relativePaths = Directory.EnumerateFileSystemEntries(pluginSourcePath, "*", SearchOption.AllDirectories)
				.Select(path => Path.GetRelativePath(pluginSourcePath, path).Replace('\\', '/'))
				.OrderBy(path => path, StringComparer.Ordinal)
				.ToArray();

			Paths.Manifests.Save(vi, relativePaths);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not save the installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
		}
	}

	private void RemoveInstalledFiles(VersionInfo vi)
	{
		if (string.IsNullOrWhiteSpace(vi.PackagesRoot))
		{
			return;
		}

		IReadOnlyList<string> installedFiles = LoadInstalledFilesManifest(vi);
		// Entries are deleted longest path first, so "a/b.dll" (length 7) goes before its folder
		// "a" (length 1). Duplicates are dropped without regard to case.
		List<string> ownedPaths = installedFiles
			.Concat(GetLegacyOwnedRelativePaths(vi))
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderByDescending(path => path.Length)
			.ToList();

		foreach (string relativePath in ownedPaths)
		{
			DeleteOwnedPath(vi.PackagesRoot, relativePath);
		}
	}

	private IReadOnlyList<string> LoadInstalledFilesManifest(VersionInfo vi)
	{
		if (!Paths.Manifests.Exists(vi))
		{
			return Array.Empty<string>();
		}

		try
		{
			return Paths.Manifests.Load(vi);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not read the installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
			return Array.Empty<string>();
		}
	}

	private static void DeleteOwnedPath(string targetRoot, string relativePath)
	{
		string ownedPath = GetOwnedPath(targetRoot, relativePath);
		// When a recursive delete of a parent directory has already removed this entry, neither
		// branch matches and nothing happens.
		if (File.Exists(ownedPath))
		{
			File.Delete(ownedPath);
			return;
		}

		if (Directory.Exists(ownedPath))
		{
			Directory.Delete(ownedPath, recursive: true);
		}
	}

	private static string GetOwnedPath(string targetRoot, string relativePath)
	{
		if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
		{
			throw new InvalidDataException("Invalid plugin manifest path: " + relativePath);
		}

		// Trailing separators are trimmed so the prefix ends in exactly one separator: "C:\P\"
		// becomes "C:\P", and the prefix is "C:\P\".
		string normalizedRoot = Path.GetFullPath(targetRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		string rootPrefix = normalizedRoot + Path.DirectorySeparatorChar;
		string normalizedRelativePath = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
		string ownedPath = Path.GetFullPath(Path.Combine(normalizedRoot, normalizedRelativePath));

		// Entries that resolve outside the root are rejected. "../x" under "C:\P" resolves to
		// "C:\x" and throws. "." resolves to "C:\P" itself, which lacks the trailing separator, so
		// it also throws.
		if (!ownedPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException("Plugin manifest path is outside the target directory: " + relativePath);
		}

		return ownedPath;
	}

	private void DeleteInstalledFilesManifest(VersionInfo vi)
	{
		try
		{
			Paths.Manifests.Delete(vi);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not delete the installed files manifest for {HostApp} {Version}.", vi.HostApp, vi.Version);
		}
	}
}
