/*
 * Painter layers are handled by id. RegisterLayer supplies callbacks that set a layer's bitmap or
 * error text, and UnregisterLayer drops them. Success and failure calls target a layer id, and
 * TryGetFailed reports a recorded error.
 */
using NorbeTo.Core.ImageGeneration.Dto;

namespace NorbeTo.Services.Generation;

public interface IGenerationPainterPresenterService
{
    void RegisterLayer(
        Guid layerId,
        Func<System.Windows.Media.Imaging.BitmapSource, Task<bool>> setImage,
        Func<string, bool> setError);

    void UnregisterLayer(Guid layerId);

    void SetSucceeded(InferenceWorkflowItem message, Guid layerId);

    void SetFailed(InferenceWorkflowItem message, Guid layerId);

    void SetFailedInternal(Guid layerId, string error);

    bool TryGetFailed(Guid layerId, out string error);
}
