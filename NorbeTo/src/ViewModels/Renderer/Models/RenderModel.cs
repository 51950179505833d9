/*
 * Collects the inputs for one render: engine, prompt, instructions, source and dummy nodes,
 * arguments, and an optional combined drawing with its key. All members are init-only.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Media.Imaging;
using NodeEditor.ViewModels;
using NorbeTo.Domain.Generation.Enums;
using NorbeTo.Core.ClientConfiguration;

namespace NorbeTo.ViewModels.Renderer.Models;

public class RenderModel
{
    public required ClientInferenceEngineResponse Engine { get; init; }
    public string? Prompt { get; init; }
    public bool IsPromptVisible { get; init; }
    public List<GenerationInstruction>? Instructions { get; init; }
    public required MediaNodeViewModel SelectedNode { get; init; }
    public required DummyMediaNodeViewModel DummyMediaNode { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary with the default, case-sensitive key comparer.
    /// </summary>
    public Dictionary<string, JsonElement> Args { get; init; } = [];

    public BitmapSource? DrawingCombined { get; init; }
    public Guid? DrawingKey { get; init; }
}
