/*
 * Sends 3D models to bridge targets. It reports target statuses and instances and sends GLB bytes
 * with a storage key to a target or to a specific instance. It can also try to activate the
 * target's window from a send result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Services.ModelExport;

public interface IModel3dBridgeService
{
    IReadOnlyList<Model3dBridgeTargetStatus> GetTargetStatuses();

    IReadOnlyList<Model3dBridgeInstance> GetTargetInstances(string targetId);

    Task<Model3dBridgeSendResult> SendAsync(
        string targetId,
        ReadOnlyMemory<byte> sourceGlb,
        string modelStorageKey,
        CancellationToken cancellationToken = default);

    Task<Model3dBridgeSendResult> SendAsync(
        string targetId,
        ReadOnlyMemory<byte> sourceGlb,
        string modelStorageKey,
        string targetInstanceId,
        CancellationToken cancellationToken = default);

    bool TryActivateTargetWindow(Model3dBridgeSendResult result);
}
