/*
 * Panorama tool request that fixes ToolType to Panorama and requires the list of media ids it
 * works on.
 */
using NorbeTo.Domain.Generation;
using System;
using System.Collections.Generic;

namespace NorbeTo.Core.Tools.Contracts;

public sealed class PanoramaToolRequest : ToolRequest
{
    public override ToolType ToolType => ToolType.Panorama;
    public required List<Guid> MediaIds { get; init; }
}
