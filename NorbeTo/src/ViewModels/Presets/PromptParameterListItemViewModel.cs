/*
 * List entry whose every Value change, through the generated setter, invokes the callback given at
 * construction so the owner can react.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.ViewModels.Presets;

public sealed partial class PromptParameterListItemViewModel : ObservableObject
{
    private readonly Action _valueChanged;

    public PromptParameterListItemViewModel(Action valueChanged)
    {
        _valueChanged = valueChanged;
    }

    [ObservableProperty]
    private string? _value;

    partial void OnValueChanged(string? value)
    {
        _valueChanged();
    }
}
