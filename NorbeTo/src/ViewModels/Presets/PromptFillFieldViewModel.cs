/*
 * Holds one prompt-fill field's key, kind, optional choices and the user's Value. The generated
 * Value property raises change notifications for bindings.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.ViewModels.Presets;

namespace NorbeTo.ViewModels.Presets;

public sealed partial class PromptFillFieldViewModel : ObservableObject
{
    public string Key { get; }
    public PromptFillFieldType FieldType { get; }
    public IReadOnlyList<string>? Options { get; }

    public PromptFillFieldViewModel(string key, PromptFillFieldType fieldType, IReadOnlyList<string>? options)
    {
        Key = key;
        FieldType = fieldType;
        Options = options;
    }

    public bool IsText => FieldType == PromptFillFieldType.Text;
    /// <summary>
    /// AspectRatioList fields count as lists, so they use the same choice editor as List.
    /// </summary>
    public bool IsList => FieldType is PromptFillFieldType.List or PromptFillFieldType.AspectRatioList;
    public bool IsRal => FieldType == PromptFillFieldType.Ral;

    [ObservableProperty]
    private string? _value;
}
