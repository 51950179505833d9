/*
 * Holds the shared state of one form field: its identity from the definition, visibility and
 * enabled flags that the panel sets from condition lists, and a lock flag for forced values.
 * IsEditable is derived from the enabled and lock flags, and their setters raise its change as
 * well. Subclasses supply the value through GetValue and may accept forced values through
 * TrySetValue.
 */
using Options.Wpf.Definitions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Options.Wpf.ViewModels;

public abstract class FieldViewModel : ObservableObject
{
    private bool _isVisible = true;
    private bool _isEnabled = true;
    private bool _isLocked;

    /// <summary>
    /// Empty lists match everything, so a field that is never given conditions stays visible and
    /// enabled.
    /// </summary>
    public IReadOnlyList<UiCondition> VisibleWhen { get; private set; } = Array.Empty<UiCondition>();
    public IReadOnlyList<UiCondition> EnabledWhen { get; private set; } = Array.Empty<UiCondition>();

    public string Key { get; }
    public string Label { get; }
    public string? Description { get; }
    public bool IsRequired { get; }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (SetProperty(ref _isEnabled, value))
            {
                OnPropertyChanged(nameof(IsEditable));
            }
        }
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (SetProperty(ref _isLocked, value))
            {
                OnPropertyChanged(nameof(IsEditable));
            }
        }
    }

    public bool IsEditable => IsEnabled && !IsLocked;

    protected FieldViewModel(string key, string label, string? description, bool isRequired)
    {
        Key = key;
        Label = label;
        Description = description;
        IsRequired = isRequired;
    }

    public void ConfigureConditions(UiFieldDefinition definition)
    {
        VisibleWhen = definition.VisibleWhen;
        EnabledWhen = definition.EnabledWhen;
    }

    public abstract object? GetValue();

    /// <summary>
    /// Returning false makes the panel undo the lock, so a field that keeps this default cannot
    /// hold a forced value.
    /// </summary>
    public virtual bool TrySetValue(object? value) => false;
}
