/*
 * Configures the shared folder-copy installer for the Revit host. It checks the version before
 * handing install and uninstall to the base class, takes the plugin source from a folder per
 * version under the bundled root, and names the old add-in file and folder that it counts as its
 * own.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Plugins.Helpers;
using System.IO;

namespace NorbeTo.Core.Plugins.Installers
{
	public class RevitInstaller : CopyFolderPluginInstaller
	{
		public override IReadOnlyList<string> Versions => new[] { "2022", "2023", "2024", "2025", "2026", "2027" };
		public override HostApp HostApp => HostApp.Revit;

		public RevitInstaller(ILogger logger) : base(logger)
		{
		}

		internal RevitInstaller(
			ILogger logger,
			PluginInstallationPaths paths) : base(logger, paths)
		{
		}

		public override PluginInstaller.Result Install(VersionInfo vi)
		{
			if (!ValidateVersion(vi)) return PluginInstaller.Result.VersionMismatch;

			return base.Install(vi);
		}

		public override PluginInstaller.Result Uninstall(VersionInfo vi)
		{
			if (!ValidateVersion(vi)) return PluginInstaller.Result.VersionMismatch;

			return base.Uninstall(vi);
		}

		protected override string GetPluginSourcePath(string version)
		{
			// Each version has its own source, so version "2025" reads from Revit\2025 under the
			// bundled root.
			return Path.Combine(Paths.BundledPluginsRoot, "Revit", version);
		}

		protected override IReadOnlyList<string> GetLegacyOwnedRelativePaths(VersionInfo vi)
		{
			return ["TorvaTecAIRendererPlugin.addin", "TorvaTecAIRendererPlugin"];
		}
	}
}
