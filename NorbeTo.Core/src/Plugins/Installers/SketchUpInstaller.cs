/*
 * Configures the shared folder-copy installer for the SketchUp host. Every version copies from the
 * same SketchUp folder under the bundled root, ignoring the version argument, and the two old
 * extension names listed are the paths it counts as already its own.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Plugins.Helpers;
using System.IO;

namespace NorbeTo.Core.Plugins.Installers
{
	public class SketchUpInstaller : CopyFolderPluginInstaller
	{
		public override IReadOnlyList<string> Versions => new[] { "2022", "2023", "2024", "2025", "2026" };
		public override HostApp HostApp => HostApp.SketchUp;

		public SketchUpInstaller(ILogger logger) : base(logger)
		{
		}

		internal SketchUpInstaller(
			ILogger logger,
			PluginInstallationPaths paths) : base(logger, paths)
		{
		}

		protected override string GetPluginSourcePath(string version)
		{
			return Path.Combine(Paths.BundledPluginsRoot, "SketchUp");
		}

		protected override IReadOnlyList<string> GetLegacyOwnedRelativePaths(VersionInfo vi)
		{
			return ["torvatec_airenderer_extension.rb", "torvatec_airenderer"];
		}
	}
}
