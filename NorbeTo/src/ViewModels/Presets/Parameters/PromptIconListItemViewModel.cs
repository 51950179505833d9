/*
 * Holds one editable row of prompt, icon URL, name and sub-name as observable text, tells whether
 * the row is blank or has its required fields, and converts it to a PromptIconItem with trimmed
 * text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.ViewModels.Presets.Parameters;

public sealed partial class PromptIconListItemViewModel : ObservableObject
{
    /// <summary>
    /// A row with only an icon URL or sub-name filled is neither empty nor complete.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Prompt)
        && string.IsNullOrWhiteSpace(IconUrl)
        && string.IsNullOrWhiteSpace(Name)
        && string.IsNullOrWhiteSpace(SubName);

    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Prompt)
        && !string.IsNullOrWhiteSpace(Name);

    public PromptIconItem ToItem() => new()
    {
        Prompt = Prompt.Trim(),
        IconUrl = IconUrl.Trim(),
        Name = Name.Trim(),
        SubName = SubName.Trim(),
    };

    [ObservableProperty]
    private string _prompt = string.Empty;

    [ObservableProperty]
    private string _iconUrl = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _subName = string.Empty;
}
