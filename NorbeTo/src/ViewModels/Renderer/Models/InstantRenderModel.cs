/*
 * Extends an instant render request with the dummy node, media kinds and argument dictionary. The
 * constructor copies the five request fields from an existing request, and SetsRequiredMembers
 * lets callers skip an object initializer.
 */
using System;
using NodeEditor.ViewModels;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using NorbeTo.Domain;

namespace NorbeTo.ViewModels.Renderer.Models;

public class InstantRenderModel : InstantRenderRequestModel
{
    [SetsRequiredMembers]
    public InstantRenderModel(
        InstantRenderRequestModel model,
        DummyMediaNodeViewModel dummyNode,
        MediaKind outputMediaKind,
        MediaKind inputMediaKind,
        Dictionary<string, JsonElement> args) 
    {
        SourceNode = model.SourceNode;
        FileUrl = model.FileUrl;
        MediaId = model.MediaId;
        Prompt = model.Prompt;
        EngineId = model.EngineId;

        DummyMediaNode = dummyNode;
        InputMediaKind = inputMediaKind;
        OutputMediaKind = outputMediaKind;
        Args = args;
    }

    public required DummyMediaNodeViewModel DummyMediaNode { get; set; }
    public required MediaKind OutputMediaKind { get; set; }
    public required MediaKind InputMediaKind { get; set; }
    /// <summary>
    /// The case-insensitive default dictionary is built first and then replaced by the
    /// constructor's args, so lookups follow whatever comparer the passed dictionary has.
    /// </summary>
    public required Dictionary<string, JsonElement> Args { get; set; } = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
}
