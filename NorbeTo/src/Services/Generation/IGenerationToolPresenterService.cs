using NorbeTo.Core.ImageGeneration.Dto;

namespace NorbeTo.Services.Generation;

/// <summary>
/// Delivers a tool generation result to the tool window with this id.
/// </summary>
public interface IGenerationToolPresenterService
{
    /// <summary>
    /// The window's preview pulses under pulseKey until its result comes; showResult receives the
    /// result's local file path.
    /// </summary>
    void RegisterTool(Guid toolWindowId, object pulseKey, Action<string> showResult);
    void SetSucceeded(InferenceWorkflowItem message, Guid toolWindowId);
    void SetFailed(InferenceWorkflowItem message, Guid toolWindowId);
}
