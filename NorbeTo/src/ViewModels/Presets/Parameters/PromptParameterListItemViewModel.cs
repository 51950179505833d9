/*
 * Wraps one editable parameter value and calls the callback passed to the constructor each time
 * that value changes, so the owner can react to edits.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.ViewModels.Presets.Parameters;

public sealed partial class PromptParameterListItemViewModel : ObservableObject
{
    public PromptParameterListItemViewModel(Action valueChanged)
    {
        _valueChanged = valueChanged;
    }

    private readonly Action _valueChanged;

    [ObservableProperty]
    private string _value;

    partial void OnValueChanged(string value)
    {
        _valueChanged.Invoke();
    }
}
