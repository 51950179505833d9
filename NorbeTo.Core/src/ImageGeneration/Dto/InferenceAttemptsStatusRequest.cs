using System;
using System.Collections.Generic;

namespace NorbeTo.Core.ImageGeneration.Dto;

// Checks multiple attempts for result changes.
public sealed class InferenceAttemptsStatusRequest
{
    /// <summary>
    /// Starts empty rather than null so serialization always sends an array.
    /// </summary>
    public List<Guid> InferenceAttemptIds { get; set; } = [];
}
