using CommunityToolkit.Mvvm.Messaging.Messages;
using NorbeTo.Core.ImageGeneration.Dto;

namespace NorbeTo.Core.Generation.Messages;

// Tracks one inference request sent from this client to the server.
public class InferenceServerMessage : ValueChangedMessage<InferenceWorkflowItem>
{
    /// <summary>
    /// Carries the workflow item to messenger recipients as its Value.
    /// </summary>
    public InferenceServerMessage(InferenceWorkflowItem value) : base(value)
    {
    }
}
