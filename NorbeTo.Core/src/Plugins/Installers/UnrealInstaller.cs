/*
 * Configures the shared folder-copy installer for the Unreal host. It reads the plugin from a
 * folder per version under the bundled root and reports the RalroVel folder under the packages
 * root as its installation path.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Plugins.Helpers;
using System.IO;

namespace NorbeTo.Core.Plugins.Installers
{
	public class UnrealInstaller : CopyFolderPluginInstaller
	{
		public override IReadOnlyList<string> Versions => new[] { "5.5", "5.6", "5.7" };
		public override HostApp HostApp => HostApp.Unreal;

		public UnrealInstaller(ILogger logger) : base(logger)
		{
		}

		internal UnrealInstaller(
			ILogger logger,
			PluginInstallationPaths paths) : base(logger, paths)
		{
		}

		protected override string GetPluginSourcePath(string version)
		{
			// Version "5.6" reads from Unreal\5.6 under the bundled root.
			return Path.Combine(Paths.BundledPluginsRoot, "Unreal", version);
		}

		public override string? GetInstallationPath(VersionInfo vi)
		{
			// A null PackagesRoot gives the relative path "RalroVel".
			return Path.Combine(vi.PackagesRoot ?? string.Empty, "RalroVel");
		}

		/// <summary>
		/// The whole "RalroVel" folder under the packages root is treated as owned by this
		/// installer.
		/// </summary>
		protected override IReadOnlyList<string> GetLegacyOwnedRelativePaths(VersionInfo vi)
		{
			return ["RalroVel"];
		}
	}
}
