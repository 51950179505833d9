/*
 * Runs the plugin install window: it reads the plugins that _pluginsService lists per host app,
 * turns the gap between each plugin's SelectedForInstallation and IsInstalled flags into an
 * install or removal, and runs those operations one at a time through ExecuteOperation. When a
 * result reports BlockedByRunningProcess, ExecuteOperation asks the user, through
 * EnsureCadIsClosed, to close the host program and then retries. On success it updates the
 * PluginInfo flags, which the service and this view model share. Install then closes the window,
 * shows one summary dialog and shows a tip dialog for each host app that got a fully integrated
 * install. Update removes and reinstalls outdated plugins, and Cancel resets the selections.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorbeTo.Services;
using NorbeTo.Core.Plugins;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Views.Windows;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.Plugins;

public partial class PluginsInstallViewModel : ObservableObject
{
    /// <summary>
    /// Injected collaborators; the constructor rejects null for every one of them with
    /// ArgumentNullException.
    /// </summary>
    private readonly IWindowService _windowService;
    private readonly IContentDialogManager _dialogManager;
    private readonly ICadProcessService _cadProcessService;
    private readonly IPluginsService _pluginsService;
    private readonly ILogger<PluginsService> _logger;

    /// <summary>
    /// Exposes the same service instance the commands act on, so its Plugins and flags can be read
    /// through this view model.
    /// </summary>
    public IPluginsService PluginsService => _pluginsService;
    public PluginsInstallViewModel(IContentDialogManager dialogManager, ICadProcessService cadProcessService, IWindowService windowService, IPluginsService pluginsService, ILogger<PluginsService> logger)
    {
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
        _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
        _cadProcessService = cadProcessService ?? throw new ArgumentNullException(nameof(cadProcessService));
        _pluginsService = pluginsService ?? throw new ArgumentNullException(nameof(pluginsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Weak subscription filtered to HasPendingPluginsChanges, so a change to that property
        // alone re-queries CanInstall; the service does not keep this view model alive through the
        // handler.
        PropertyChangedEventManager.AddHandler(_pluginsService, OnPluginsServicePropertyChanged, nameof(IPluginsService.HasPendingPluginsChanges));
    }

    /// <summary>
    /// Only raises CanExecuteChanged; the new value is read again through CanInstall.
    /// </summary>
    private void OnPluginsServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        InstallCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A failed refresh is logged and swallowed, and the command state is still re-evaluated
    /// afterwards, so the Install button reflects whatever state the service ended in.
    /// </summary>
    public async Task RefreshInstalledPluginsState()
    {
        try
        {
            await _pluginsService.RefreshInstalledPluginsState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Refreshing installed plugins state failed.");
        }

        InstallCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task OpenFolder(PluginInfo plugin)
    {
        if (plugin is not { IsInstalled: true })
        {
            return;
        }

        try
        {
            // The service may return either a file or a folder; if it names an existing file, its
            // parent directory is opened instead.
            var installationPath = _pluginsService.GetInstallationPath(plugin.HostApp, plugin.HostVersion);
            var folderPath = File.Exists(installationPath)
                ? Path.GetDirectoryName(installationPath)
                : installationPath;

            // An empty result or a folder that no longer exists shows an info dialog instead of
            // starting a process.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                await _dialogManager.ShowInfoIconCloseAsync("Plugin folder not found",
                    $"The plugin folder for {plugin.Name} was not found.", SymbolRegular.Info24);
                return;
            }

            // With UseShellExecute set, the shell opens the folder path in its default handler;
            // any exception is logged and shown as a warning dialog.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not open the plugin folder for {PluginName}.", plugin.Name);
            await _dialogManager.ShowInfoIconCloseAsync("Could not open plugin folder",
                $"The plugin folder for {plugin.Name} could not be opened.", SymbolRegular.Warning24);
        }
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    public async Task Install()
    {
        MinimizePluginsInstallWindow();

        // A set, so several plugins installed for the same host app still give only one tip
        // dialog.
        var showTutorialsFor = new HashSet<HostApp>();
        var operations = new List<PluginOperationTask>();
        var operationSummaries = new List<PluginOperationSummary>();

        foreach (var (hostApp, pluginsList) in _pluginsService.Plugins)
        {
            foreach (var plugin in pluginsList)
            {
                // Plugins whose selection already matches their installed state give None and are
                // skipped, so they appear nowhere in the summary.
                var operation = GetPendingOperation(plugin);

                if (operation == PluginOperation.None)
                {
                    continue;
                }

                // Each operation is awaited here, so the operations and their close prompts run
                // one after another. The second loop collects their results in list order.
                operations.Add(new PluginOperationTask(
                    hostApp,
                    plugin,
                    operation,
                    Task.FromResult(await ExecuteOperation(hostApp, plugin, operation))));
            }
        }

        // Results are read in the order the operations ran, so the summary lists them in Plugins
        // dictionary order.
        foreach (var (hostApp, plugin, operation, task) in operations)
        {
            var result = await task;
            operationSummaries.Add(new PluginOperationSummary(plugin, operation, result));

            // Installation counts toward the post-install tip only when both the Installed and
            // Integrated bits are set in the result; installed alone does not qualify.
            if (operation == PluginOperation.Installation &&
                (result & PluginInstaller.Result.InstalledAndIntegrated)
                == PluginInstaller.Result.InstalledAndIntegrated)
            {
                showTutorialsFor.Add(hostApp);
            }
        }

        // The window closes before the summary and tips are awaited, so those dialogs show without
        // it.
        OnClosed();
        await ShowOperationSummary(operationSummaries);

        foreach (var hostApp in showTutorialsFor)
        {
            await ShowPostInstallTutorial(hostApp);
        }
        
    }
    
    /// <summary>
    /// For each plugin with UpdateNeeded, removes it and then installs it again. The removal keeps
    /// SelectedForInstallation, so the plugin still counts as wanted between the two steps. Both
    /// steps pass isPluginUpdate, so any close prompt says "update".
    /// </summary>
    public async Task Update()
    {
        foreach (var (hostApp, pluginsList) in _pluginsService.Plugins)
        {
            foreach (var plugin in pluginsList)
            {
                if (!plugin.UpdateNeeded)
                {
                    continue;
                }

                var removalResult = await ExecuteOperation(
                    hostApp,
                    plugin,
                    PluginOperation.Removal,
                    preserveDesiredStateOnRemoval: true,
                    isPluginUpdate: true);

                // A failed or cancelled removal skips the reinstall for that plugin only; the loop
                // moves on to the next one. The install result is not checked.
                if (!PluginInstaller.OperationSuccess(removalResult))
                {
                    continue;
                }
                
                await ExecuteOperation(
                    hostApp,
                    plugin,
                    PluginOperation.Installation,
                    isPluginUpdate: true);
            }
        }
    }

    /// <summary>
    /// Truth table: selected and not installed gives Installation; not selected and installed gives
    /// Removal; both true or both false gives None.
    /// </summary>
    private static PluginOperation GetPendingOperation(PluginInfo plugin)
    {
        if (plugin.SelectedForInstallation && !plugin.IsInstalled)
        {
            return PluginOperation.Installation;
        }

        if (!plugin.SelectedForInstallation && plugin.IsInstalled)
        {
            return PluginOperation.Removal;
        }

        return PluginOperation.None;
    }

    /// <summary>
    /// Loops until success, cancellation or a failure other than a blocked file. The first pass
    /// depends on OperationSuccess being false for the default result, and for None the loop never
    /// runs and default is returned without calling the service.
    /// </summary>
    private async Task<PluginInstaller.Result> ExecuteOperation(
        HostApp hostApp,
        PluginInfo plugin,
        PluginOperation operation,
        bool preserveDesiredStateOnRemoval = false,
        bool isPluginUpdate = false)
    {
        PluginInstaller.Result result = default;

        while (operation != PluginOperation.None && !PluginInstaller.OperationSuccess(result))
        {
            result = operation == PluginOperation.Installation
                ? await _pluginsService.InstallPlugin(hostApp, plugin.HostVersion)
                : await _pluginsService.UninstallPlugin(hostApp, plugin.HostVersion, preserveDesiredStateOnRemoval);

            if (PluginInstaller.OperationSuccess(result))
            {
                // On success, IsInstalled follows the operation: true after an install, false
                // after a removal.
                plugin.IsInstalled = operation == PluginOperation.Installation;

                // The selection changes except on a removal with preserveDesiredStateOnRemoval.
                // Example from Update: removal leaves IsInstalled false and
                // SelectedForInstallation true, and the reinstall then sets both true.
                if (operation == PluginOperation.Installation || !preserveDesiredStateOnRemoval)
                {
                    plugin.SelectedForInstallation = operation == PluginOperation.Installation;
                }

                break;
            }

            // Only the BlockedByRunningProcess bit triggers the close-and-retry prompt. Any other
            // failure returns at once with that result.
            if ((result & PluginInstaller.Result.BlockedByRunningProcess) ==
                PluginInstaller.Result.BlockedByRunningProcess)
            {
                // The prompt wording is "update" whenever isPluginUpdate is set, even for the
                // removal step; otherwise it names the operation.
                var retry = await EnsureCadIsClosed(
                    hostApp,
                    isPluginUpdate ? "update" : (operation == PluginOperation.Installation ? "installation" : "removal"),
                    plugin.Name,
                    PluginNames.HostAppToName(hostApp));

                // On Cancelled the loop stops and returns the blocked result, which the summary
                // then lists as not completed.
                if (retry == CadProcessCloseResult.Cancelled)
                {
                    break;
                }

                // Any answer other than Cancelled retries the same operation, so the user can
                // retry as many times as the block persists.
                continue;
            }

            break;
        }

        return result;
    }

    /// <summary>
    /// Sorts the results into successful installs, successful removals and failures, then joins the
    /// non-empty sections with blank lines into one dialog.
    /// </summary>
    private async Task ShowOperationSummary(IReadOnlyCollection<PluginOperationSummary> summaries)
    {
        var installedPlugins = summaries
            .Where(summary => summary.Operation == PluginOperation.Installation &&
                              PluginInstaller.OperationSuccess(summary.Result))
            .Select(summary => summary.Plugin.Name)
            .ToList();

        var removedPlugins = summaries
            .Where(summary => summary.Operation == PluginOperation.Removal &&
                              PluginInstaller.OperationSuccess(summary.Result))
            .Select(summary => summary.Plugin.Name)
            .ToList();

        // Failures of either operation land here, whatever the cause, including a blocked result
        // the user cancelled.
        var failedSummaries = summaries
            .Where(summary => !PluginInstaller.OperationSuccess(summary.Result))
            .ToList();

        var messageParts = new List<string>();

        if (installedPlugins.Count > 0)
        {
            messageParts.Add("Installed:\n" + string.Join("\n", installedPlugins.Select(name => $"• {name}")));
        }

        if (removedPlugins.Count > 0)
        {
            messageParts.Add("Removed plugins:\n" + string.Join("\n", removedPlugins.Select(name => $"• {name}")));
        }

        if (failedSummaries.Count > 0)
        {
            var failedLines = failedSummaries.Select(summary =>
            {
                // Summaries only hold Installation or Removal, since Install skips None, so the
                // else branch always means removal.
                var operationName = summary.Operation == PluginOperation.Installation
                    ? "installation"
                    : "removal";

                return
                    $"• {summary.Plugin.Name} — {operationName} failed: {PluginInstaller.OperationResultStr(summary.Result)}";
            });

            messageParts.Add("Not completed:\n" + string.Join("\n", failedLines));
        }

        // With no pending operations, all three sections are empty and no dialog is shown.
        if (messageParts.Count == 0)
        {
            return;
        }

        // Title and icon depend only on whether anything failed. Example: one install succeeded
        // and one removal failed, which gives the "with errors" title, a warning icon and the
        // sections "Installed:" and "Not completed:".
        await _dialogManager.ShowInfoIconCloseAsync(
            failedSummaries.Count == 0 ? "Plugin changes completed" : "Plugin changes completed with errors",
            string.Join("\n\n", messageParts),
            failedSummaries.Count == 0 ? SymbolRegular.Info24 : SymbolRegular.Warning24);
    }

    /// <summary>
    /// Returns the user's decision as a close result. If the host is not running, a Retry
    /// confirmation maps Primary to Closed and any other answer to Cancelled; otherwise the process
    /// service shows its own close flow and its result is passed through.
    /// </summary>
    private async Task<CadProcessCloseResult> EnsureCadIsClosed(
        HostApp hostApp,
        string operationName,
        string pluginName,
        string hostAppName)
    {
        // With the host closed, another program holds a plugin file; the user is asked before a
        // retry all the same.
        if (!_cadProcessService.IsRunning(hostApp))
        {
            var answer = await _dialogManager.ShowAsync(DialogKey.ConfirmationWithIcon, new ContentDialogManager.ConfirmationWithIconData(
                $"Plugin {operationName}",
                $"""
                 Cannot proceed with {operationName} for {pluginName}. A plugin file is in use by another program.
                 After it's closed, press "Retry" to retry {operationName}.
                 """,
                SymbolRegular.Warning24,
                "Retry"));
            return answer == ContentDialogResult.Primary ? CadProcessCloseResult.Closed : CadProcessCloseResult.Cancelled;
        }

        // Compared by string with the value ExecuteOperation passes when isPluginUpdate is set;
        // any other name gets the generic wording.
        var visiblePrompt = operationName == "update"
            ? $"""
               Cannot update {pluginName} RalroVel plugin. The {hostAppName} program is running.
               After it's closed, press "Retry" to retry the update.
               """
            : $"""
               Cannot proceed with {operationName} for {pluginName}. The {hostAppName} program is running.
               After it's closed, press "Retry" to retry {operationName}.
               """;
        // Text shown by the process service when the host keeps running after a normal close,
        // offering to force-close it.
        var forceCloseMessage = $"""
                                 The {hostAppName} program was not closed gracefully. It is still running as a background process and may block plugin {operationName}.
                                 You can press the Force close button to close it immediately.

                                 ⚠ Before continuing, please make sure your work in {hostAppName} has been saved.
                                 """;

        // The process name comes from the host app, so the service checks and closes the right
        // executable.
        return await _cadProcessService.EnsureClosedAsync(
            new CadProcessCloseOptions(
                $"Plugin {operationName}",
                CadProcessService.GetProcessName(hostApp),
                hostAppName,
                visiblePrompt,
                forceCloseMessage));
    }

    /// <summary>
    /// Shows one dialog, with text and an embedded image, for the host app given; a HostApp value
    /// with no case here shows nothing.
    /// </summary>
    private async Task ShowPostInstallTutorial(HostApp hostApp)
    {
        switch (hostApp)
        {
            case HostApp.Max:
            {
                await _dialogManager.ShowInfoImageAsync(
                    "3ds Max Plugin Tip",
                    """
                    The RalroVel toolbar provides five tools:

                    1. Send Viewport: Send the current viewport to RalroVel to create realistic visualizations and animations.

                    2. Send VFB: Send your current render directly from the VFB to RalroVel, then continue working on it by editing the visualization and creating animations.

                    3. Instant Render: Generate an instant AI render with a single click.

                    4. Batch Render: Send views from all cameras in the scene with a single click and render them with AI in RalroVel.

                    5. Plugin Settings: Configure Instant Render and viewport export optimization settings.

                    If you don't see the plugin, please restart 3ds Max.
                    """,
                    "pack://application:,,,/NorbeTo;component/resource/images/pluginGuide/3dsMaxPlugin.jpg");
                break;
            }

            case HostApp.Revit:
            {
                await _dialogManager.ShowInfoImageAsync(
                    "Revit Plugin Tip", 
                    """
                    Open the Add-Ins tab to access the three RalroVel tools:

                    1. Send View: Send the current Revit view to RalroVel to create realistic visualizations and animations.

                    2. Instant Render: Generate an instant AI render with a single click.

                    3. Settings: Set the prompt and choose the default AI engine used for Instant Render.

                    If you don't see the plugin, please restart Revit.
                    """, 
                    "pack://application:,,,/NorbeTo;component/resource/images/pluginGuide/RevitPluginGuide.jpg");
                break;
            }
                
            case HostApp.SketchUp:
            {
                await _dialogManager.ShowInfoImageAsync(
                    "SketchUp Plugin Tip",
                    """
                    The RalroVel toolbar provides three tools:

                    1. Send a View: Send the current SketchUp view to RalroVel for further rendering and animation creation.

                    2. Instant Render: Generate an instant AI render with a single click.

                    3. Instant Render Settings: Set the prompt and choose the default AI engine used for Instant Render.

                    If you don't see the plugin, please restart SketchUp.
                    """,
                    "pack://application:,,,/NorbeTo;component/resource/images/pluginGuide/SketchupPluginGuide.jpg");
                break;
            }

            case HostApp.Archicad:
            {
                await _dialogManager.ShowInfoImageAsync(
                    "Archicad Plugin Tip", 
                    "You can find \"RalroVel\" plugin in the top menu\nIf you don't see it, please restart Archicad.",
                    "pack://application:,,,/NorbeTo;component/resource/images/pluginGuide/ArchicadPlugin.jpg");
                break;
            }
            
            case HostApp.Rhino:
            {
                await _dialogManager.ShowInfoImageAsync(
                    "Rhino Plugin Tip", 
                    """
                    To use the RalroVel plugin in Rhino:

                    - Locate the "RalroVel" toolbar and press the RalroVel button.
                    - You can also type the command: "RalroVelSendView"

                    If you don't see the plugin, please restart Rhino.
                    """, "pack://application:,,,/NorbeTo;component/resource/images/pluginGuide/RhinoPlugin.png");
                break;
            }
            
            case HostApp.Unreal:
            {
                await _dialogManager.ShowInfoImageAsync(
                    "Unreal Engine Plugin Tip", 
                    """
                    To use the RalroVel plugin in Unreal Engine, first enable it:

                    1. Click on "Edit"
                    2. Select "Plugins"
                    3. Navigate to "INSTALLED -> AI"
                    4. Enable RalroVel plugin
                    5. Restart Unreal Engine
                    6. Enjoy. The RalroVel plugin will appear on level editor toolbar
                    """, "pack://application:,,,/NorbeTo;component/resource/images/pluginGuide/UnrealPlugin.png");
                break;
            }
            
            case HostApp.Blender:
            {
                await _dialogManager.ShowInfoImageAsync(
                    "Blender Plugin Tip", 
                    """
                    To use the RalroVel plugin in Blender, you have two options, choose one of them: 

                    - You can click the tool in the toolbar on the left side. Then to send a screenshot click anywhere in the viewport.

                    - You can find the "Send view to RalroVel" menu item in the top view menu.

                    If you don't see the plugin, please restart Blender.
                    """, "pack://application:,,,/NorbeTo;component/resource/images/pluginGuide/BlenderPlugin.png");
                break;
            }
        }
    }
    
    /// <summary>
    /// None marks a plugin whose selection already matches its installed state.
    /// </summary>
    private enum PluginOperation
    {
        None,
        Installation,
        Removal
    }

    /// <summary>
    /// Holds an operation together with its result task; in Install the task has already completed
    /// when it is stored.
    /// </summary>
    private sealed record PluginOperationTask(
        HostApp HostApp,
        PluginInfo Plugin,
        PluginOperation Operation,
        Task<PluginInstaller.Result> Task);

    /// <summary>
    /// One line of the summary dialog: which plugin, what was attempted and the installer's result
    /// flags.
    /// </summary>
    private sealed record PluginOperationSummary(
        PluginInfo Plugin,
        PluginOperation Operation,
        PluginInstaller.Result Result);
    
    /// <summary>
    /// Backs InstallCommand's CanExecute; it is refreshed through the property-change handler and
    /// after RefreshInstalledPluginsState.
    /// </summary>
    private bool CanInstall() => _pluginsService.HasPendingPluginsChanges;

    [RelayCommand]
    private void Cancel()
    {
        foreach (var list in _pluginsService.Plugins.Values)
        {
            foreach (var plugin in list)
            {
                plugin.SelectedForInstallation = plugin.IsInstalled;
            }
        }
        
        OnClosed();
    }
    
    /// <summary>
    /// Does nothing when no install window is open.
    /// </summary>
    protected void OnClosed() => GetPluginsInstallWindow()?.Close();

    /// <summary>
    /// Looks the window up among the application's open windows, taking the first of that type,
    /// instead of holding a reference to it.
    /// </summary>
    private PluginsInstallWindow? GetPluginsInstallWindow()
        => Application.Current.Windows.OfType<PluginsInstallWindow>().FirstOrDefault();

    /// <summary>
    /// Returns the state the window had before minimizing, or null when no install window is open.
    /// </summary>
    private WindowState? MinimizePluginsInstallWindow()
    {
        var window = GetPluginsInstallWindow();

        if (window is null)
        {
            return null;
        }

        var previousState = window.WindowState;
        window.WindowState = WindowState.Minimized;
        return previousState;
    }

}
