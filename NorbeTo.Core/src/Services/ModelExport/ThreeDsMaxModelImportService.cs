using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Plugins;
using NorbeTo.Infrastructure.Windows;

namespace NorbeTo.Core.Services.ModelExport;

/// <summary>
/// Sends a model to a running 3ds Max. The RalroVel plug-in in each 3ds Max window listens
/// (PipeBridge's IncomingPipeServer) on the pipe "RalroVel_3dsMax_ModelImport_&lt;process id&gt;";
/// the model is written to a GLB file and the pipe gets one length-prefixed UTF-8 JSON message
/// naming it: {"type":"import-model","path":…,"modelStorageKey":…}.
/// </summary>
public sealed class ThreeDsMaxModelImportService : IModel3dBridgeTarget, IModel3dBridgeInstanceTarget
{
    internal const string ProcessName = "3dsmax";
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    private readonly ILogger<ThreeDsMaxModelImportService> _logger;

    public ThreeDsMaxModelImportService(ILogger<ThreeDsMaxModelImportService> logger) => _logger = logger;

    public HostApp Application => HostApp.Max;

    public string Id => Model3dBridgeTargetIds.ThreeDsMax;

    public string DisplayName => "3ds Max";

    public string IconPath => "icons/3ds-max.png";

    public bool CanSend => GetInstances().Any(instance => instance.IsReady);

    internal static string PipeName(int processId) => "RalroVel_3dsMax_ModelImport_" + processId;

    /// <summary>
    /// Each running 3ds Max; it is ready while its plug-in's pipe exists.
    /// </summary>
    public IReadOnlyList<Model3dBridgeInstance> GetInstances()
    {
        var pipes = ListPipes();
        var instances = new List<Model3dBridgeInstance>();
        foreach (var process in Process.GetProcessesByName(ProcessName))
        {
            using (process)
            {
                var title = process.MainWindowTitle;
                instances.Add(new Model3dBridgeInstance(
                    process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    string.IsNullOrWhiteSpace(title) ? DisplayName : title,
                    "Process " + process.Id,
                    pipes.Contains(PipeName(process.Id))));
            }
        }
        return instances;
    }

    public Task<int?> SendAsync(ReadOnlyMemory<byte> sourceGlb, string modelStorageKey, CancellationToken cancellationToken = default)
    {
        var instance = GetInstances().FirstOrDefault(candidate => candidate.IsReady)
            ?? throw new InvalidOperationException("No 3ds Max with the RalroVel plugin is running. Start 3ds Max and try again.");
        return SendAsync(sourceGlb, modelStorageKey, instance.Id, cancellationToken);
    }

    public async Task<int?> SendAsync(ReadOnlyMemory<byte> sourceGlb, string modelStorageKey, string targetInstanceId, CancellationToken cancellationToken = default)
    {
        if (!int.TryParse(targetInstanceId, out var processId))
            throw new ArgumentException("The 3ds Max instance id is not a process id.", nameof(targetInstanceId));

        var path = await WriteModelFileAsync(Path.Combine(AppPaths.AppDataPluginRuntimePath, "ModelBridge", "3dsMax"), sourceGlb, modelStorageKey, cancellationToken).ConfigureAwait(false);
        var message = JsonSerializer.SerializeToUtf8Bytes(new { type = "import-model", path, modelStorageKey });

        await using var pipe = new NamedPipeClientStream(".", PipeName(processId), PipeDirection.Out, PipeOptions.Asynchronous);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(ConnectTimeout);
            try
            {
                await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("3ds Max did not answer. Make sure the RalroVel plugin is loaded and try again.");
            }
        }
        // The plug-in reads to the end of the connection; the length prefix marks the message.
        await pipe.WriteAsync(BitConverter.GetBytes(message.Length), cancellationToken).ConfigureAwait(false);
        await pipe.WriteAsync(message, cancellationToken).ConfigureAwait(false);
        await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Model {Path} sent to 3ds Max process {ProcessId}.", path, processId);
        return processId;
    }

    public bool TryActivateTargetWindow(int? processId) => CaptureInterop.TryActivateProcessWindow(processId);

    /// <summary>
    /// Writes the model as &lt;modelStorageKey&gt;.glb in <paramref name="directory"/> (a new name
    /// when there is no key), complete before it appears under that name.
    /// </summary>
    internal static async Task<string> WriteModelFileAsync(string directory, ReadOnlyMemory<byte> sourceGlb, string? modelStorageKey, CancellationToken cancellationToken)
    {
        if (sourceGlb.IsEmpty)
            throw new ArgumentException("There is no model to send.", nameof(sourceGlb));
        var name = string.IsNullOrWhiteSpace(modelStorageKey) ? Guid.NewGuid().ToString("N") : modelStorageKey;
        if (Path.GetFileName(name) != name || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("The model key must be a plain file name.", nameof(modelStorageKey));

        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name + ".glb");
        var partial = Path.Combine(directory, name + "." + Guid.NewGuid().ToString("N") + ".partial");
        await File.WriteAllBytesAsync(partial, sourceGlb.ToArray(), cancellationToken).ConfigureAwait(false);
        File.Move(partial, path, overwrite: true);
        return path;
    }

    private static HashSet<string> ListPipes()
    {
        if (!OperatingSystem.IsWindows())
            return [];
        try
        {
            // Listing the pipe namespace does not connect to the pipes, so listening plug-ins
            // are not disturbed.
            return Directory.EnumerateFiles(@"\\.\pipe\").Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
