/*
 * Describes one generation attempt. The ids and service type are fixed at creation; only the
 * status can change afterwards.
 */
using NorbeTo.Domain.ImageGeneration;

namespace NorbeTo.Services.Generation;

public class GenerationState
{
    public required Guid InferenceAttemptId { get; init; }

    public required Guid ObjectId { get; init; }
    public required GenerationServiceType ServiceType { get; init; }
    public InferenceJobStatus Status { get; set; }
}
