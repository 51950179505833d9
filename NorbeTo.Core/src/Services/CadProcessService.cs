using NorbeTo.Core.Plugins;
using NorbeTo.Core.Services.Abstractions;
using System.Diagnostics;

namespace NorbeTo.Core.Services;

/// <summary>
/// Finds running host app processes and gets them closed: the user is asked to close the host and
/// retry; a host still running after that (e.g. hung in the background) can be force closed.
/// </summary>
public class CadProcessService : ICadProcessService
{
    private static readonly TimeSpan DefaultCloseTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly IAppMessageBoxService _messageBoxService;

    public CadProcessService(IAppMessageBoxService messageBoxService)
    {
        _messageBoxService = messageBoxService ?? throw new ArgumentNullException(nameof(messageBoxService));
    }

    /// <summary>
    /// Process name of the host's executable, without ".exe".
    /// </summary>
    public static string GetProcessName(HostApp hostApp)
    {
        return hostApp switch
        {
            HostApp.Revit => "Revit",
            HostApp.SketchUp => "SketchUp",
            HostApp.Max => "3dsmax",
            HostApp.Archicad => "Archicad",
            HostApp.Rhino => "Rhino",
            HostApp.Unreal => "UnrealEditor",
            HostApp.Blender => "blender",
            _ => throw new ArgumentOutOfRangeException(nameof(hostApp), hostApp, null),
        };
    }

    /// <summary>
    /// Hosts that rewrite, when they exit, the settings their plugin install edits: Archicad its
    /// Add-On Manager registry list, Rhino its containers.xml toolbars, Blender its preferences with
    /// the enabled extensions. A change made while they run would be lost, so it waits for them to
    /// close. The other hosts only load the copied files on their next start.
    /// </summary>
    public static bool MustBeClosedForPluginChanges(HostApp hostApp)
    {
        return hostApp is HostApp.Archicad or HostApp.Rhino or HostApp.Blender;
    }

    public static bool IsHostAppRunning(HostApp hostApp)
    {
        return IsProcessRunning(GetProcessName(hostApp));
    }

    public bool IsRunning(HostApp hostApp) => IsHostAppRunning(hostApp);

    public async Task<CadProcessCloseResult> EnsureClosedAsync(
        CadProcessCloseOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!IsProcessRunning(options.ProcessName))
        {
            return CadProcessCloseResult.Closed;
        }

        TimeSpan closeTimeout = options.CloseTimeout ?? DefaultCloseTimeout;
        var retryOptions = new AppMessageBoxOptions(options.Title, options.InitialMessage, PrimaryButtonText: "Retry");
        var forceCloseOptions = new AppMessageBoxOptions(
            options.Title,
            options.ForceCloseMessage,
            PrimaryButtonText: "Retry",
            SecondaryButtonText: "Force close",
            SecondaryButtonStyle: AppMessageBoxButtonStyle.Danger);
        bool closed = false;

        await _messageBoxService.ShowInteractiveAsync(
            retryOptions,
            async (button, progress, token) =>
            {
                if (button == AppMessageBoxResult.Secondary)
                {
                    progress.Report(new AppMessageBoxProgress($"Closing {options.DisplayName}..."));
                    Kill(options.ProcessName);
                }
                else if (button != AppMessageBoxResult.Primary)
                {
                    return AppMessageBoxInteractionResult.Close();
                }
                else
                {
                    progress.Report(new AppMessageBoxProgress($"Waiting for {options.DisplayName} to close..."));
                }

                closed = await WaitForExitAsync(options.ProcessName, closeTimeout, token);
                return closed
                    ? AppMessageBoxInteractionResult.Close()
                    : AppMessageBoxInteractionResult.Continue(forceCloseOptions);
            },
            cancellationToken);

        return closed ? CadProcessCloseResult.Closed : CadProcessCloseResult.Cancelled;
    }

    private static bool IsProcessRunning(string processName)
    {
        Process[] processes = Process.GetProcessesByName(processName);
        foreach (Process process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    private static void Kill(string processName)
    {
        foreach (Process process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Already exited, or not ours to end; the wait below tells which.
                }
            }
        }
    }

    private static async Task<bool> WaitForExitAsync(string processName, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        while (IsProcessRunning(processName))
        {
            if (stopwatch.Elapsed >= timeout)
            {
                return false;
            }

            await Task.Delay(PollInterval, cancellationToken);
        }

        return true;
    }
}
