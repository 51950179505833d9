/*
 * One prompt parameter with its kind, options and text span.
 */
using System.Collections.Generic;

namespace NorbeTo.ViewModels.Presets;

public sealed record PromptFillParameter(
    string Key,
    PromptFillFieldType FieldType,
    IReadOnlyList<string>? Options,
    int StartIndex,
    int Length);
