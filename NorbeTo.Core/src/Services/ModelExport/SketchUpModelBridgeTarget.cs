/*
 * Checks for a running SketchUp process and an existing inbox folder, then writes the GLB into
 * that folder and returns the process id, which the caller can pass to TryActivateTargetWindow to
 * bring SketchUp forward.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Plugins;
using NorbeTo.Infrastructure.Windows;

namespace NorbeTo.Core.Services.ModelExport;

/// <summary>
/// Sends a model to a running SketchUp. The RalroVel extension creates its inbox folder
/// (Plugins/Runtime/ModelBridge/SketchUp under the app's runtime data) when it loads and imports
/// each GLB that appears there; the file is named after the model's storage key.
/// </summary>
public sealed class SketchUpModelBridgeTarget : IModel3dBridgeTarget
{
    internal const string ProcessName = "SketchUp";

    private readonly ILogger<SketchUpModelBridgeTarget> _logger;

    public SketchUpModelBridgeTarget(ILogger<SketchUpModelBridgeTarget> logger) => _logger = logger;

    internal static string InboxDirectory => Path.Combine(AppPaths.AppDataPluginRuntimePath, "ModelBridge", "SketchUp");

    public HostApp Application => HostApp.SketchUp;

    public string Id => Model3dBridgeTargetIds.SketchUp;

    public string DisplayName => "SketchUp";

    public string IconPath => "icons/sketchup.png";

    public bool CanSend => RunningProcessId() is not null && Directory.Exists(InboxDirectory);

    public async Task<int?> SendAsync(ReadOnlyMemory<byte> sourceGlb, string modelStorageKey, CancellationToken cancellationToken = default)
    {
        var processId = RunningProcessId();
        // Checked again rather than relying on CanSend, since SketchUp may close or the folder may
        // vanish in between.
        if (processId is null || !Directory.Exists(InboxDirectory))
            throw new InvalidOperationException("SketchUp with the RalroVel extension is not running. Start SketchUp and try again.");

        // The shared writer finishes a .partial file before moving it to <key>.glb, so the inbox
        // never holds a half-written model.
        var path = await ThreeDsMaxModelImportService.WriteModelFileAsync(InboxDirectory, sourceGlb, modelStorageKey, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Model {Path} placed in the SketchUp inbox.", path);
        return processId;
    }

    public bool TryActivateTargetWindow(int? processId) => CaptureInterop.TryActivateProcessWindow(processId);

    private static int? RunningProcessId()
    {
        var processes = Process.GetProcessesByName(ProcessName);
        try
        {
            // With several SketchUp processes running, whichever the system lists first is used.
            return processes.FirstOrDefault()?.Id;
        }
        finally
        {
            // Every process object is disposed, including unused ones; the returned id is a plain
            // int and outlives them.
            foreach (var process in processes)
                process.Dispose();
        }
    }
}
