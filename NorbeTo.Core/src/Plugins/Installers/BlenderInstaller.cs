/*
 * Installs, checks and removes a zipped Blender extension for one Blender version by running that
 * version's blender.exe in background mode with extension commands and reading its console output.
 * Install and Uninstall first check that the executable exists in the version's folder, then go
 * through ExecuteBlender. It builds the arguments for the requested operation, waits for the
 * process and judges success by exit code. After an install, a separate listing run must print a
 * line that marks the extension as installed. IsInstalled starts no process and instead searches
 * the user and installation folders for a directory with the extension's name.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace NorbeTo.Core.Plugins.Installers
{
    /// PluginInstaller concrete implementation for Blender that talks directly with the
    /// Blender executable to watch for specifically formatted console output.
    public class BlenderInstaller : PluginInstaller
    {
        /// <summary>
        /// Selects the command line ExecuteBlender builds and whether its output must contain the
        /// installed marker.
        /// </summary>
        private enum BlenderOperation
        {
            Install,
            Uninstall,
            CheckInstalled
        }

        private ILogger _logger = default!;

        /// <summary>
        /// Marker line that Blender's extension list prints for an installed RalroVel extension.
        /// </summary>
        private static readonly Regex CheckInstalledSuccessLine =
            new Regex(@"\s?RalroVel \[installed\].*", RegexOptions.Compiled);

        public override HostApp HostApp => HostApp.Blender;

        public override IReadOnlyList<string> Versions =>
            [
            "4.2",
            "4.3",
            "4.4",
            "4.5",
            "5.0",
            "5.1"
            ];

        public BlenderInstaller(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public override string GetFingerprint(VersionInfo vi)
        {
            return GetFileFingerprint(GetPluginFile(vi));
        }

        public override string GetInstallationPath(VersionInfo vi)
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)!;
            return Path.Join(roaming, "Blender Foundation", "Blender", vi.Version, "extensions", "user_default", "RalroVel");
        }

        public override Result Install(VersionInfo vi)
        {
            if (!ValidateVersion(vi))
                return Result.VersionMismatch;

            string blenderExePath = Path.Join(vi.Folder!, "blender.exe");
            if (!File.Exists(blenderExePath))
                return Result.ProgramNotFound;

            GetPluginFile(vi);

            // The listing run starts only when the install run succeeded; either run failing, or
            // the listing lacking the marker, gives ExternalProcessError.
            if (!ExecuteBlender(vi, BlenderOperation.Install) || !ExecuteBlender(vi, BlenderOperation.CheckInstalled))
                return Result.ExternalProcessError;

            // Return the "Integrated" status, it means here "ready to use"
            return Result.InstalledAndIntegrated;
        }

        /// <summary>
        /// Walks every subfolder of both roots recursively; an unset Folder maps to an empty path,
        /// which Directory.Exists rejects.
        /// </summary>
        public override bool IsInstalled(VersionInfo vi)
        {
            foreach (string pluginPath in GetBlenderPluginsPaths(vi))
            {
                if (Directory.Exists(pluginPath))
                {
                    // Any folder named RalroVel, at any depth under either root, counts as
                    // installed.
                    bool foundViz = Directory.EnumerateDirectories(pluginPath, "*", SearchOption.AllDirectories)
                        .Any(dir => string.Equals(Path.GetFileName(dir), "RalroVel", StringComparison.OrdinalIgnoreCase));
                    if (foundViz)
                        return true;
                }
            }
            return false;
        }

        public override Result Uninstall(VersionInfo vi)
        {
            if (!ValidateVersion(vi))
                return Result.VersionMismatch;

            string blenderExePath = GetBlenderExe(vi);
            if (!File.Exists(blenderExePath))
                return Result.ProgramNotFound;

            // Success means only that the remove command exited with code 0; no listing run
            // confirms the removal.
            return ExecuteBlender(vi, BlenderOperation.Uninstall) ? Result.Removed : Result.ExternalProcessError;
        }

        #region Methods

        private string GetBlenderExe(VersionInfo vi)
        {
            return Path.Join(vi.Folder!, "blender.exe");
        }

        private string GetPluginFile(VersionInfo vi)
        {
            const string PluginZipName = "RalroVel.zip";

            string installerPluginsPath = AppContext.BaseDirectory;
            // Bundled archive beside the running application, e.g. <base
            // directory>\Plugins\Blender\RalroVel.zip.
            return Path.Combine(installerPluginsPath, "Plugins", vi.HostApp.ToString(), PluginZipName);
        }

        /// <summary>
        /// Returns true when Blender exits with code 0 within the timeout; for CheckInstalled the
        /// output must also contain a marker line. A missing executable or archive, a failed start
        /// or a timeout returns false.
        /// </summary>
        private bool ExecuteBlender(VersionInfo vi, BlenderOperation operation)
        {
            _logger.LogTrace("{Installer}: Starting Blender.", GetType().Name);

            string blenderExePath = GetBlenderExe(vi);
            if (!File.Exists(blenderExePath))
                return false;

            string blenderArgs = "";

            switch (operation)
            {
                case BlenderOperation.Install:
                    string pluginFile = GetPluginFile(vi);
                    if (!File.Exists(pluginFile))
                    {
                        _logger.LogError("{Installer}: Plugin file \"{Plugin}\" not found.", GetType().Name, pluginFile);
                        return false;
                    }

                    // Installs the archive into the user_default repository, the one named in the
                    // path GetInstallationPath returns.
                    blenderArgs = $"--background --command extension install-file --repo user_default -e \"{pluginFile}\"";
                    break;

                case BlenderOperation.Uninstall:
                    blenderArgs = "--background --command extension remove RalroVel";
                    break;

                case BlenderOperation.CheckInstalled:
                    blenderArgs = "--background --command extension list";
                    break;
            }

            ProcessStartInfo psi = new()
            {
                FileName = blenderExePath,
                Arguments = blenderArgs,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var blenderProcess = new Process
            {
                StartInfo = psi
            };

            // Filled by the output event handler as lines arrive; each line is trimmed and empty
            // ones are dropped.
            var lines = new List<string>();

            blenderProcess.OutputDataReceived += (blenderProcess, outLine) =>
            {
                if (!string.IsNullOrEmpty(outLine.Data))
                    lines.Add(outLine.Data.Trim());
            };

            if (!blenderProcess.Start())
            {
                _logger.LogTrace("{Installer}: Error: cannot start Blender process: \"{Path}\" {Args}", GetType().Name, blenderExePath, blenderArgs);
                return false;
            }

            blenderProcess.BeginOutputReadLine();

            // Blender gets ten seconds; after a timeout the result is false.
            if (!blenderProcess.WaitForExit(TimeSpan.FromSeconds(10)))
            {
                _logger.LogTrace("{Installer}: Error: timed out waiting for Blender process: \"{Path}\" {Args}", GetType().Name, blenderExePath, blenderArgs);
                return false;
            }

            // The parameterless wait also waits for asynchronous output reading to finish, so
            // lines is complete before it is scanned.
            blenderProcess.WaitForExit();

            _logger.LogTrace("{Installer}: Blender exit code : {ExitCode}.", GetType().Name, blenderProcess.ExitCode);

            bool success = blenderProcess.ExitCode == 0;
            // E.g. a listed line "RalroVel [installed]" matches; when no line matches, the check
            // fails even with exit code 0.
            if (success && operation == BlenderOperation.CheckInstalled)
            {
                foreach (var line in lines)
                {
                    _logger.LogTrace("{Installer}: Blender: {Line}", GetType().Name, line);
                    if (CheckInstalledSuccessLine.IsMatch(line))
                        return true;
                }

                return false;
            }

            return success;
        }

        private static List<string> GetBlenderPluginsPaths(VersionInfo vi)
        {
            // The two roots IsInstalled searches: the per-user folder for this version and the
            // installation folder.
            return
                [
                // Per-user Blender directory for this version.
                Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)!, "Blender Foundation", "Blender", vi.Version),
                // Blender installation folder.
                vi.Folder ?? ""
                ];
        }
        #endregion
    }
}
