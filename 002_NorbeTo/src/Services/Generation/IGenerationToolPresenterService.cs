using NorbeTo.Core.ImageGeneration.Dto;

namespace NorbeTo.Services.Generation;

/// <summary>
/// Delivers a tool generation result to the tool window with this id.
/// </summary>
public interface IGenerationToolPresenterService
{
    void SetSucceeded(InferenceWorkflowItem message, Guid toolWindowId);
    void SetFailed(InferenceWorkflowItem message, Guid toolWindowId);
}
