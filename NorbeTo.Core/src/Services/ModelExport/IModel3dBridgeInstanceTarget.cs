/*
 * Lists target instances and sends GLB bytes with a storage key to one instance by id, returning a
 * nullable int.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Services.ModelExport;

public interface IModel3dBridgeInstanceTarget
{
    IReadOnlyList<Model3dBridgeInstance> GetInstances();

    Task<int?> SendAsync(
        ReadOnlyMemory<byte> sourceGlb,
        string modelStorageKey,
        string targetInstanceId,
        CancellationToken cancellationToken = default);
}
