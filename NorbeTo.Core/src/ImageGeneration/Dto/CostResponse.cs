using NorbeTo.Domain.ImageGeneration;

namespace NorbeTo.Core.ImageGeneration.Dto;

// Represents the calculated price for an inference with the selected engine and parameters.
public class CostResponse
{
    // Gets the cost in credits for using the selected engine with the specified parameters.
    public decimal Cost { get; init; }

    // Indicates whether the user has enough credits to run the inference.
    public bool HasEnoughCredits { get; init; }

    // The current balance of credits available to the user for this engine.
    public decimal CurrentCredits { get; init; }
    
    // The type of credits being used for this operation.
    public CreditSourceType CreditSourceType { get; init; }
    
    // A descriptive message about the cost calculation or any issues encountered.
    public string Message { get; init; }
}
