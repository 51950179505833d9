/*
 * Describes an application a 3D model can be handed to. It exposes the target's identity and
 * display details, whether sending is possible now, an async send of GLB bytes under a storage
 * key, and an attempt to bring a window forward.
 */
using NorbeTo.Core.Plugins;

namespace NorbeTo.Core.Services.ModelExport;

public interface IModel3dBridgeTarget
{
    HostApp Application { get; }

    string Id { get; }

    string DisplayName { get; }

    string IconPath { get; }

    bool CanSend { get; }

    Task<int?> SendAsync(ReadOnlyMemory<byte> sourceGlb, string modelStorageKey, CancellationToken cancellationToken = default);
    bool TryActivateTargetWindow(int? processId);
}

public static class Model3dBridgeTargetIds
{
    public const string ThreeDsMax = "3ds-max";
    public const string SketchUp = "sketchup";
}
