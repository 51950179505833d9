using NorbeTo.Core;
using NorbeTo.Core.Generation.Models;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Tools.Contracts;

namespace NorbeTo.Services.Generation;

/// <summary>
/// Central orchestration gateway used by node inspectors, tools, and painter pipelines.
/// </summary>
public interface IGenerationService
{
    /// <summary>
    /// The dummy node id names a placeholder node that holds the pending result.
    /// </summary>
    Task<Result> GenerateOnNode(MediaGenerationRequest request, ImageDetails imageDetails, Guid dummyNodeId, CancellationToken ct = default);

    /// <summary>
    /// The pulse key names the UI element that animates while the tool request runs.
    /// </summary>
    Task<Result> GenerateOnTool(
        ToolRequest request,
        object pulseXamlObjectKey,
        Guid toolWindowId,
        CancellationToken ct = default);

    Task<Result> GenerateOnPainter(MediaGenerationRequest request, Guid layerId, CancellationToken ct = default);

    /// <summary>
    /// Marks the painter layer waiting on this request as failed. Used when the request never dispatches
    /// and would otherwise stay "pending".
    /// </summary>
    void FailPainterGeneration(Guid layerId, string error);
}

/// <summary>
/// Names the three targets a generation result can be delivered to.
/// </summary>
public enum GenerationServiceType
{
    Node,
    Tools,
    Painter
}
