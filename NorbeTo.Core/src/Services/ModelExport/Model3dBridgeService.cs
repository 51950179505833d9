using NorbeTo.Core.Services.Abstractions;

namespace NorbeTo.Core.Services.ModelExport;

/// <summary>
/// Picks the registered target (and, for hosts that run several windows, the instance) a model
/// goes to; a target counts as running while its host application's process runs.
/// </summary>
public sealed class Model3dBridgeService : IModel3dBridgeService
{
    private readonly IReadOnlyList<IModel3dBridgeTarget> _targets;
    private readonly ICadProcessService _processes;

    public Model3dBridgeService(IEnumerable<IModel3dBridgeTarget> targets, ICadProcessService processes)
    {
        _targets = targets.ToList();
        _processes = processes;
    }

    public IReadOnlyList<Model3dBridgeTargetStatus> GetTargetStatuses() =>
        _targets.Select(target =>
        {
            bool canSend = target.CanSend;
            // A multi-window host is ready when one of its windows has the plug-in listening.
            bool isReady = target is IModel3dBridgeInstanceTarget instances
                ? instances.GetInstances().Any(instance => instance.IsReady)
                : canSend;
            return new Model3dBridgeTargetStatus(target.Id, target.DisplayName, target.IconPath, _processes.IsRunning(target.Application), isReady, canSend);
        }).ToList();

    public IReadOnlyList<Model3dBridgeInstance> GetTargetInstances(string targetId) =>
        Find(targetId) is IModel3dBridgeInstanceTarget instances ? instances.GetInstances() : [];

    public Task<Model3dBridgeSendResult> SendAsync(
        string targetId,
        ReadOnlyMemory<byte> sourceGlb,
        string modelStorageKey,
        CancellationToken cancellationToken = default) =>
        SendAsync(targetId, sourceGlb, modelStorageKey, null!, cancellationToken);

    /// <summary>
    /// A null or blank instance id sends to the target as a whole.
    /// </summary>
    public async Task<Model3dBridgeSendResult> SendAsync(
        string targetId,
        ReadOnlyMemory<byte> sourceGlb,
        string modelStorageKey,
        string targetInstanceId,
        CancellationToken cancellationToken = default)
    {
        var target = Find(targetId) ?? throw new ArgumentException($"There is no send target \"{targetId}\".", nameof(targetId));
        int? processId;
        if (string.IsNullOrWhiteSpace(targetInstanceId))
        {
            if (!target.CanSend)
                throw new InvalidOperationException(
                    $"{target.DisplayName} is not running, or its RalroVel plugin is not ready. Start {target.DisplayName} with the plugin installed and try again.");
            processId = await target.SendAsync(sourceGlb, modelStorageKey, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The instance list is read again, because the chosen window may have closed while
            // the user was picking it.
            if (target is not IModel3dBridgeInstanceTarget instances ||
                !instances.GetInstances().Any(instance => instance.Id == targetInstanceId && instance.IsReady))
                throw new InvalidOperationException($"The selected {target.DisplayName} window is no longer ready to receive models. Try again.");
            processId = await instances.SendAsync(sourceGlb, modelStorageKey, targetInstanceId, cancellationToken).ConfigureAwait(false);
        }

        return new Model3dBridgeSendResult(target.Id, target.DisplayName, processId);
    }

    public bool TryActivateTargetWindow(Model3dBridgeSendResult result) =>
        Find(result.TargetId)?.TryActivateTargetWindow(result.TargetProcessId) ?? false;

    private IModel3dBridgeTarget? Find(string targetId) =>
        _targets.FirstOrDefault(target => string.Equals(target.Id, targetId, StringComparison.OrdinalIgnoreCase));
}
