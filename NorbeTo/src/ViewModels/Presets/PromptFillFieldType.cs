/*
 * Kinds of input a prompt-fill field can ask for.
 */
using System.Collections.Generic;

namespace NorbeTo.ViewModels.Presets;

public enum PromptFillFieldType
{
    Text,
    List,
    AspectRatioList,
    Ral
}
