/*
 * Carries the inputs of one generation call: a required engine id, input and output media kinds,
 * an optional prompt, instructions and media ids, two display flags, and named JSON arguments.
 */
using NorbeTo.Domain;
using NorbeTo.Domain.Generation.Enums;
using System.Collections.Generic;
using System.Text.Json;

namespace NorbeTo.Core.ImageGeneration.Dto
{
    public class MediaGenerationRequest
    {
        public required Guid EngineId { get; init; }

        public MediaKind OutputMediaKind { get; set; }
        public MediaKind InputMediaKind { get; set; }


        public string? Prompt { get; init; }
        public List<GenerationInstruction>? Instructions { get; init; }
        public Guid? MediaId { get; init; }
        public List<Guid>? AdditionalMediaId { get; init; }
        public bool ShowInHistory { get; init; } = true;
        public bool PrivateMode { get; set; }

        /// <summary>
        /// Defaults to empty, so an unset Args reads as no arguments.
        /// </summary>
        public Dictionary<string, JsonElement> Args { get; init; } =
            new();
    }
}
