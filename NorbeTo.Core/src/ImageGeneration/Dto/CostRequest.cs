/*
 * Describes an engine cost query; argument names match case-insensitively, so "Steps" and "steps"
 * address the same entry.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using NorbeTo.Domain;

namespace NorbeTo.Core.ImageGeneration.Dto;

public class CostRequest
{
    public Guid EngineId { get; init; }
    public Dictionary<string, JsonElement> Args { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public MediaKind? InputMediaKind { get; init; }
    public int AdditionalMediaCount { get; init; }
}
