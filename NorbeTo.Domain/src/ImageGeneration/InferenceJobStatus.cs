namespace NorbeTo.Domain.ImageGeneration;

/// <summary>
/// Created is 0, the default. The last five members are end states.
/// </summary>
public enum InferenceJobStatus
{
    Created,
    Running,
    Succeeded,
    Failed,
    Expired,
    Cancelled,
    ReviewRejected
}
