/*
 * Saves a node's 3D model or media sources; media saves return success and accept cancellation.
 */
namespace NorbeTo.Services.Files;

public interface IFilesSaver
{
    Task Save3dModelFromNode(Guid nodeId);

    Task<bool> SaveMultipleMedia(IList<string> sources, CancellationToken ct = default);

    Task<bool> SaveMedia(string source, CancellationToken ct = default);
}
