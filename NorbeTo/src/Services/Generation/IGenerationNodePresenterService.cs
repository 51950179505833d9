/*
 * Node-side generation lifecycle. PendingGeneration starts with the request, image details and
 * dummyNodeId. Progress updates follow, then success or failure for a node id. SetFailedInternal
 * takes a plain error string, and Reset clears a node.
 */
using NorbeTo.Core.Generation.Models;
using NorbeTo.Core.ImageGeneration.Dto;

namespace NorbeTo.Services.Generation;

public interface IGenerationNodePresenterService
{
    Task PendingGeneration(InferenceWorkflowItem workflowItem, MediaGenerationRequest request, ImageDetails imageDetails, Guid dummyNodeId);
    void UpdateProgress(InferenceWorkflowItem message);
    void SetSucceeded(InferenceWorkflowItem message, Guid nodeId);
    void SetFailed(InferenceWorkflowItem message, Guid nodeId);
    void SetFailedInternal(Guid nodeId, string error);
    void Reset(Guid nodeId);
}
