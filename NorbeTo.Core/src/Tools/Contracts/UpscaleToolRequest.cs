/*
 * Upscale tool request that fixes ToolType to Upscale and requires a single media id.
 */
using NorbeTo.Domain.Generation;
using System;

namespace NorbeTo.Core.Tools.Contracts;

public class UpscaleToolRequest : ToolRequest
{
    public override ToolType ToolType => ToolType.Upscale;
    public required Guid MediaId { get; init; }
}
