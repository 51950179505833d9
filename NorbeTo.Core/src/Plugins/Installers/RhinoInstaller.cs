/*
 * Installs the plugin for the Rhino host through YakProcess, and when that fails with a package
 * tool of version 0.12 or lower, extracts the package and writes the plugin's registry keys
 * itself. On either path it then sets a load-protection registry value and adds the plugin's
 * toolbar to the user's containers.xml. Uninstall runs YakProcess and then removes those toolbar
 * entries. The containers file is found through vi.LocalStorage, loaded and checked by
 * LoadContainersXML, copied to a timestamped backup and then saved over. Installed state is judged
 * only by whether the plugin folder exists under the packages root.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using NorbeTo.Core.Plugins.Helpers;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;

namespace NorbeTo.Core.Plugins.Installers
{
	public class RhinoInstaller : PluginInstaller
	{
		/// <summary>
		/// Passed to YakProcess and used as the name of the versioned subfolder that both the
		/// manual install and Integrate expect the plugin files in.
		/// </summary>
		private static readonly string YakSidePluginVersion = "1.0.0";

		public override IReadOnlyList<string> Versions => ["6.0", "7.0", "8.0"];
		public override HostApp HostApp => HostApp.Rhino;

		/// <summary>
		/// LoadContainersXML fails when this tab group is absent, so integration needs it to exist
		/// already.
		/// </summary>
		private static readonly string TabsNodeXPath = "/RhinoUI/dock_bars/dock_bar[@guid='171011a9-a956-41ee-853e-3ccc0c0db1d8']/tabs[@name='Standard Toolbars']";
		private static readonly string FilesNodeXPath = "/RhinoUI/files";
		/// <summary>
		/// These queries match exactly the entries Integrate adds and RemoveIntegration removes;
		/// they can use the GUID properties declared later because those are properties returning
		/// constants.
		/// </summary>
		private static readonly string RUIFileNodeXPath = $"file_name[@guid='{RUIFileGUID}' and @plug_in_guid='{PluginGUID}']";
		private static readonly string ToolBarNodeXPath = $"tool_bar[@guid='{ToolBarGUID}' and @file='{RUIFileGUID}']";

		private ILogger _logger;

		public RhinoInstaller(ILogger logger)
		{
			this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public override string GetFingerprint(VersionInfo vi)
		{
			return GetFileFingerprint(YakProcess.GetPluginSourcePath(vi));
		}

		public override string? GetInstallationPath(VersionInfo vi)
		{
			// A null PackagesRoot gives the relative path "RalroVel".
			return Path.Combine(vi.PackagesRoot ?? string.Empty, "RalroVel");
		}

		public override PluginInstaller.Result Install(VersionInfo vi)
		{
			if (!ValidateVersion(vi)) return PluginInstaller.Result.VersionMismatch;

			try
			{
				var yak = new YakProcess(vi, YakSidePluginVersion, _logger);
				// When the package tool fails, its version decides the next step. A null version
				// gives ProgramNotFound; 0.12 or lower, such as 0.11, goes to the manual install;
				// 0.13 or any 1.x gives ExternalProcessError.
				if (!yak.Install())
				{
					var version = yak.GetVersion();
					if (version == null)
					{
						return PluginInstaller.Result.ProgramNotFound;
					}

					if (version.Major > 0 || version.Minor > 12)
					{
						return PluginInstaller.Result.ExternalProcessError;
					}

					var installResult = TryInstallManually(vi, yak.Plugin);
					if (installResult != ManualInstallResult.Success)
					{
						return PluginInstaller.Result.InternalError;
					}
				}
			}
			catch (ApplicationException)
			{
				// Only ApplicationException is mapped here; exceptions of other types, such as
				// file errors from the manual install, leave the method.
				return PluginInstaller.Result.ExternalProcessError;
			}

			if (!ForceEnabled(vi))
			{
				_logger.LogWarning("Could not force enable plugin, user might need to enable it manually.");
			}

			// A failed integration still counts as installed; only the result tells Installed from
			// InstalledAndIntegrated.
			if (Integrate(vi))
			{
				return Result.InstalledAndIntegrated;
			}

			return Result.Installed;
		}

		public override PluginInstaller.Result Uninstall(VersionInfo vi)
		{
			if (!ValidateVersion(vi)) return PluginInstaller.Result.VersionMismatch;

			try
			{
				var yak = new YakProcess(vi, YakSidePluginVersion, _logger);
				if (!yak.Uninstall())
				{
					return Result.ExternalProcessError;
				}
			}
			catch (ApplicationException ex)
			{
				_logger.LogTrace("Yak execution failed with exception: {Ex}", ex);
				return Result.ExternalProcessError;
			}

			// Reached only after the package tool succeeded, so an error result leaves
			// containers.xml untouched.
			RemoveIntegration(vi);
			return Result.Removed;
		}

		public override bool IsInstalled(VersionInfo vi)
		{
			if (string.IsNullOrWhiteSpace(vi.PackagesRoot))
			{
				return false;
			}

			return Directory.Exists(Path.Combine(vi.PackagesRoot, "RalroVel"));
		}

		#region Utils
		private static string PluginGUID => "18834e25-e86e-470e-9cc6-05ed298d308c";
		private static string RUIFileGUID => "62cf2ee2-bdca-4b3b-8e26-d9e74543adee";
		private static string ToolBarGUID => "9244bffa-91e8-4e55-ad63-109c59cc180b";

		private XmlNode? GetRUIFileNode(XmlNode filesNode)
		{
			return filesNode.SelectSingleNode(RUIFileNodeXPath);
		}

		private XmlNode? GetToolTabNode(XmlNode tabsNode)
		{
			return tabsNode.SelectSingleNode(ToolBarNodeXPath);
		}

		/// <summary>
		/// Holds the loaded document together with the nodes LoadContainersXML already found.
		/// filesNode may be null because the files section is optional, and Integrate creates it
		/// when needed.
		/// </summary>
		private class ContainersXml
		{
			public required XmlDocument xml { get; set; }
			public required XmlElement root { get; set; }
			public required XmlNode tabsNode { get; set; }
			public XmlNode? filesNode { get; set; }
		}
		private string GetSchemeDir(VersionInfo vi)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(vi.LocalStorage);
			return Path.Combine(vi.LocalStorage, "settings", "Scheme__Default");
		}

		private string GetContainersFile(VersionInfo vi)
		{
			return Path.Combine(GetSchemeDir(vi), "containers.xml");
		}

		/// <summary>
		/// Returns null, after logging, when LocalStorage is blank, the file is missing, the XML
		/// fails to parse, the root is not RhinoUI, or the tabs node is missing. Callers treat null
		/// as failure and write nothing.
		/// </summary>
		private ContainersXml? LoadContainersXML(VersionInfo vi)
		{
			if (string.IsNullOrWhiteSpace(vi.LocalStorage))
			{
				_logger.LogError("{Installer}: Rhino settings directory is not configured.", GetType().Name);
				return null;
			}

			string fileName = Path.Combine(GetSchemeDir(vi), "containers.xml");
			if (!File.Exists(fileName))
			{
				_logger.LogError("{Installer}: Containers file not found.", GetType().Name);
				return null;
			}

			var xmlDoc = new XmlDocument();
			try
			{
				xmlDoc.Load(fileName);
			}
			catch (XmlException ex)
			{
				_logger.LogError("{Installer}: Exception: {E}", GetType().Name, ex);
				return null;
			}

			var rootElem = xmlDoc.DocumentElement;
			if (rootElem == null || rootElem.Name != "RhinoUI")
			{
				_logger.LogError("{Installer}: RhinoUI root node not found.", GetType().Name);
				return null;
			}

			var tabsNode = xmlDoc.SelectSingleNode(TabsNodeXPath);
			if (tabsNode == null)
			{
				_logger.LogError("{Installer}: Tabs node not found.", GetType().Name);
				return null;
			}

			var filesNode = xmlDoc.SelectSingleNode(FilesNodeXPath);
			return new ContainersXml
			{
				xml = xmlDoc,
				root = rootElem,
				tabsNode = tabsNode,
				filesNode = filesNode
			};
		}

		private void BackupContainersXml(VersionInfo vi, string operationName)
		{
			// The "s" format gives yyyy-MM-ddTHH:mm:ss. Colons are stripped because Windows file
			// names can't hold them, giving containers.xml.<operation>.<stamp>.bak beside the
			// original.
			var now = DateTime.Now;
			var str = now.ToString("s") ?? "";
			str = str.Replace(":", "");

			var fileName = Path.Combine(GetSchemeDir(vi), $"containers.xml.{operationName}.{str}.bak");
			// With overwrite set to false, an existing backup with the same operation and second
			// makes File.Copy throw, and the caller's save does not run.
			File.Copy(GetContainersFile(vi), fileName, false);
		}

		private static string PluginsTargetDirectory(VersionInfo vi)
		{
			// Folder per version under roaming application data, ending in packages\8.0 for
			// version "8.0"; only the manual install uses it, while Integrate and IsInstalled read
			// vi.PackagesRoot.
			return Path.Join(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"McNeel", "Rhinoceros", "packages", vi.Version);
		}

		private static string PluginRegPath(VersionInfo vi)
		{
			return "HKEY_CURRENT_USER\\Software\\McNeel\\Rhinoceros\\" + vi.Version + "\\Plug-ins\\" + PluginGUID;
		}

		private enum ManualInstallResult
		{
			Success,
			PluginNotFound,
			CreatePluginKeyError,
			CreateCommandListError,
			CreatePluginSubkeyError
		}
		/// <summary>
		/// Registers the plugin without the package tool. It first creates the plugin key and its
		/// CommandList and PlugIn subkeys, returning a distinct result if any can't be made, so an
		/// early failure leaves no extracted files. It then extracts the package zip into
		/// RalroVel\1.0.0, writes manifest.txt holding that version, and fills in the key values.
		/// </summary>
		private ManualInstallResult TryInstallManually(VersionInfo vi, string plugin)
		{
			// https://wiki.mcneel.com/developer/programming/pluginmanagement

			if (!File.Exists(plugin))
			{
				return ManualInstallResult.PluginNotFound;
			}

			var pluginRegPath = PluginRegPath(vi);
			using RegistryKey? hklmPluginKey = RegistryHelpers.CreateSubKeys(pluginRegPath);
			if (hklmPluginKey == null)
			{
				return ManualInstallResult.CreatePluginKeyError;
			}

			using RegistryKey? hklmCommandListKey = hklmPluginKey.CreateSubKey("CommandList", true);
			if (hklmCommandListKey == null)
			{
				return ManualInstallResult.CreateCommandListError;
			}
			using RegistryKey? hklmPluginSubkey = hklmPluginKey.CreateSubKey("PlugIn", true);
			if (hklmPluginSubkey == null)
			{
				return ManualInstallResult.CreatePluginSubkeyError;
			}

			var pluginsDir = PluginsTargetDirectory(vi);
			var pluginTarget = Path.Join(pluginsDir, "RalroVel");
			var pluginTargetVer = Path.Join(pluginTarget, YakSidePluginVersion);

			Directory.CreateDirectory(pluginTargetVer);
			// Extraction overwrites existing files, so running it again replaces an earlier manual
			// install of the same version.
			ZipFile.ExtractToDirectory(plugin, pluginTargetVer, true);

			using (System.IO.TextWriter writer = new StreamWriter(Path.Join(pluginTarget, "manifest.txt")))
			{
				writer.NewLine = "\n";
				writer.WriteLine(YakSidePluginVersion);
			}

			hklmPluginKey.SetValue("AddToHelpMenu", 0, RegistryValueKind.DWord);
			hklmPluginKey.SetValue("LoadMode", 2, RegistryValueKind.DWord);
			hklmPluginKey.SetValue("Type", 16, RegistryValueKind.DWord);
			hklmPluginKey.SetValue("Name", "RalroVel", RegistryValueKind.String);
			hklmPluginKey.SetValue("EnglishName", "RalroVel", RegistryValueKind.String);
			hklmPluginKey.SetValue("Organization", "TorvaTec Sp z o. o.", RegistryValueKind.String);
			hklmPluginKey.SetValue("Address", "", RegistryValueKind.String);
			hklmPluginKey.SetValue("Country", "", RegistryValueKind.String);
			hklmPluginKey.SetValue("Phone", "", RegistryValueKind.String);
			hklmPluginKey.SetValue("EMail", "office@plugin-vendor.example", RegistryValueKind.String);
			hklmPluginKey.SetValue("WebSite", "https://plugin-vendor.example/", RegistryValueKind.String);
			hklmPluginKey.SetValue("UpdateURL", "https://plugin-vendor.example/", RegistryValueKind.String);
			hklmPluginKey.SetValue("Fax", "", RegistryValueKind.String);
			hklmPluginKey.SetValue("IsDotNetPlugin", 1, RegistryValueKind.DWord);
			// RuiFile and FileName point into the versioned extraction folder, so the package must
			// hold RalroVel.rui and RalroVel.rhp at its top level.
			hklmPluginKey.SetValue("RuiFile", Path.Join(pluginTargetVer, "RalroVel.rui"), RegistryValueKind.String);
			hklmPluginKey.SetValue("Description", "Send current view to the RalroVel application", RegistryValueKind.String);
			hklmPluginKey.SetValue("DirectoryInstall", 1, RegistryValueKind.DWord);
			hklmPluginKey.SetValue("RegPath", pluginRegPath, RegistryValueKind.String);
			hklmCommandListKey.SetValue("RalroVelSendView", "2;RalroVelSendView", RegistryValueKind.String);
			hklmPluginSubkey.SetValue("FileName", Path.Join(pluginTargetVer, "RalroVel.rhp"), RegistryValueKind.String);
			return ManualInstallResult.Success;
		}

		/// <summary>
		/// Creates the per-version Global Options key for the plugin GUID and sets LoadProtection
		/// to the string "1"; returns false only when the key can't be created.
		/// </summary>
		private bool ForceEnabled(VersionInfo vi)
		{
			// https://wiki.mcneel.com/developer/programming/pluginmanagement
			var regKey = @"HKEY_CURRENT_USER\Software\McNeel\Rhinoceros\" + vi.Version + @"\Global Options\Plug-ins\" + PluginGUID;
			using RegistryKey? key = RegistryHelpers.CreateSubKeys(regKey);

			if (key == null)
			{
				return false;
			}

			key.SetValue("LoadProtection", "1");
			return true;
		}

		/// <summary>
		/// Adds the plugin's RUI file entry to the files section and its toolbar to the standard
		/// tab in containers.xml, adding only the parts that are missing. Both the RUI file in the
		/// versioned folder under PackagesRoot and a loadable containers file are required,
		/// otherwise it returns false. If both entries already exist it returns true without
		/// writing; otherwise it backs up the file and saves the edited document over it.
		/// </summary>
		private bool Integrate(VersionInfo vi)
		{
			// https://wiki.mcneel.com/developer/buildcommandui#containersxml

			if (string.IsNullOrWhiteSpace(vi.PackagesRoot))
			{
				_logger.LogError("{Installer}: Rhino packages directory is not configured.", GetType().Name);
				return false;
			}

			var ruiPath = Path.Combine(vi.PackagesRoot, "RalroVel", YakSidePluginVersion, "RalroVel.rui");
			if (!File.Exists(ruiPath))
			{
				_logger.LogError("{Installer}: RUI file not found. Plugin not installed?", GetType().Name);
				return false;
			}

			var cnt = LoadContainersXML(vi);
			if (cnt == null)
			{
				_logger.LogError("{Installer}: Error loading containers file.", GetType().Name);
				return false;
			}

			_logger.LogTrace("{Installer}: Trying to add plugin to standard palette.", GetType().Name);
			if (cnt.filesNode == null)
			{
				cnt.filesNode = cnt.xml.CreateElement("files");
				cnt.root.AppendChild(cnt.filesNode);
			}

			bool fileNodeAlreadyThere = IsFileNodeAlreadyThere(cnt.filesNode);
			bool toolbarNodeAlreadyThere = IsToolbarNodeAlreadyThere(cnt.tabsNode);

			if (toolbarNodeAlreadyThere && fileNodeAlreadyThere)
			{
				_logger.LogWarning("{Installer}: Plugin already installed.", GetType().Name);
				return true;
			}
			else
			{
				if (!fileNodeAlreadyThere)
				{
					_logger.LogWarning("{Installer}: Adding file node.", GetType().Name);
					var element = cnt.xml.CreateElement("file_name");
					element.SetAttribute("guid", RUIFileGUID);
					element.SetAttribute("plug_in_guid", PluginGUID);
					element.SetAttribute("source", "PlugInFolder");
					element.InnerText = ruiPath;

					cnt.filesNode.AppendChild(element);
				}

				if (!toolbarNodeAlreadyThere)
				{
					var element = cnt.xml.CreateElement("tool_bar");
					element.SetAttribute("guid", ToolBarGUID);
					element.SetAttribute("file", RUIFileGUID);

					cnt.tabsNode.AppendChild(element);
				}
			}

			BackupContainersXml(vi, "BeforeInstall");
			cnt.xml.Save(GetContainersFile(vi));

			return true;
		}

		private bool IsFileNodeAlreadyThere(XmlNode filesNode)
		{
			return GetRUIFileNode(filesNode) != null;
		}

		private bool IsToolbarNodeAlreadyThere(XmlNode tabsNode)
		{
			return GetToolTabNode(tabsNode) != null;
		}

		private void RemoveIntegration(VersionInfo vi)
		{
			var cnt = LoadContainersXML(vi);
			if (cnt == null)
			{
				_logger.LogError("{Installer}: Error loading containers file.", GetType().Name);
				return;
			}

			var toolbarNode = GetToolTabNode(cnt.tabsNode);

			// Each node is removed only if present. The file is backed up and rewritten whenever a
			// files section exists, even if neither entry was found.
			if (cnt.filesNode == null && toolbarNode == null)
			{
				_logger.LogError("{Installer}: Plugin not integrated, required containers nodes missing.", GetType().Name);
				return;
			}

			if (toolbarNode != null)
			{
				cnt.tabsNode.RemoveChild(toolbarNode);
			}

			if (cnt.filesNode != null)
			{
				var fileNode = GetRUIFileNode(cnt.filesNode);
				if (fileNode != null)
				{
					cnt.filesNode.RemoveChild(fileNode);
				}
			}

			BackupContainersXml(vi, "BeforeUninstall");
			cnt.xml.Save(GetContainersFile(vi));
		}
		#endregion
	}
}
