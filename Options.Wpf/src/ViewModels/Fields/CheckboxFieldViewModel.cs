/*
 * Models a group of checkboxes whose options can appear or disappear by condition. The field keeps
 * every option it was built with and exposes only those currently offered through Options.
 * Selecting an item makes the field raise a change for Options, which the panel treats as a value
 * change. The panel calls RefreshAvailableOptions during condition evaluation, and it clears the
 * selection of options no longer offered unless the field is locked.
 */
using Options.Wpf.Definitions;
using Options.Wpf.Definitions.Fields;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Options.Wpf.ViewModels.Fields;

public sealed class CheckboxOptionItemViewModel : ObservableObject
{
    private bool _isSelected;

    public string Value { get; }
    public string Label { get; }
    public IReadOnlyList<UiCondition> AvailableWhen { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public CheckboxOptionItemViewModel(
        string value,
        string label,
        bool isSelected,
        IReadOnlyList<UiCondition> availableWhen)
    {
        Value = value;
        Label = label;
        _isSelected = isSelected;
        AvailableWhen = availableWhen;
    }
}


public sealed class CheckboxFieldViewModel : FieldViewModel
{
    private readonly IReadOnlyList<CheckboxOptionItemViewModel> _allOptions;

    public ObservableCollection<CheckboxOptionItemViewModel> Options { get; }

    public CheckboxFieldViewModel(CheckboxFieldDefinition definition)
        : base(definition.Key, definition.Label, definition.Description, definition.IsRequired)
    {
        // Default values start selected, and a null default selects nothing. Matching here is
        // case-sensitive, unlike TrySetValue.
        HashSet<string> selectedDefaults = definition.DefaultValue?.ToHashSet() ?? new HashSet<string>();

        _allOptions = definition.Options
            .Select(option => new CheckboxOptionItemViewModel(
                option.Value,
                option.Label,
                selectedDefaults.Contains(option.Value),
                option.AvailableWhen))
            .ToList();

        Options = new ObservableCollection<CheckboxOptionItemViewModel>(_allOptions);

        foreach (CheckboxOptionItemViewModel option in _allOptions)
        {
            option.PropertyChanged += OptionPropertyChanged;
        }
    }

    /// <summary>
    /// Reports an item's selection as a change of Options, so listeners on the field see one
    /// notification per toggled box.
    /// </summary>
    private void OptionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CheckboxOptionItemViewModel.IsSelected))
        {
            OnPropertyChanged(nameof(Options));
        }
    }

    public override object? GetValue()
    {
        List<string> values = Options
            .Where(option => option.IsSelected)
            .Select(option => option.Value)
            .ToList();

        // Counts all options, not only those offered now; a group with one option gives a
        // bool.
        if (_allOptions.Count == 1)
        {
            return values.Count == 1;
        }

        return values;
    }

    public override bool TrySetValue(object? value)
    {
        // A bool is accepted only by a group of exactly one option. For larger groups it falls
        // through and is rejected because it is not a string collection.
        if (value is bool boolValue && _allOptions.Count == 1)
        {
            _allOptions[0].IsSelected = boolValue;
            return true;
        }

        if (value is not IReadOnlyCollection<string> values)
        {
            return false;
        }

        // Values match case-insensitively, and every option is reset, so any value not listed is
        // cleared; for example ["A"] over options a and b selects a and clears b.
        HashSet<string> valueSet = values.ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (CheckboxOptionItemViewModel option in _allOptions)
        {
            option.IsSelected = valueSet.Contains(option.Value);
        }

        return true;
    }

    public void RefreshAvailableOptions(Func<IReadOnlyList<UiCondition>, bool> matches)
    {
        // While the field is locked, a selected option stays offered even if its conditions fail,
        // so a forced selection is neither hidden nor cleared.
        List<CheckboxOptionItemViewModel> availableOptions = _allOptions
            .Where(option => matches(option.AvailableWhen) || (IsLocked && option.IsSelected))
            .ToList();

        if (!IsLocked)
        {
            foreach (CheckboxOptionItemViewModel option in _allOptions.Except(availableOptions))
            {
                option.IsSelected = false;
            }
        }

        // Rebuilds the collection only when the offered set or its order changed, so bound views
        // are not reset on every evaluation pass.
        if (!Options.SequenceEqual(availableOptions))
        {
            Options.Clear();
            foreach (CheckboxOptionItemViewModel option in availableOptions)
            {
                Options.Add(option);
            }
        }
    }
}
