/*
 * Single-choice field that keeps the full option list alongside a filtered observable Options.
 * RefreshAvailableOptions filters through a condition matcher supplied by the caller. The current
 * selection is kept while it is still offered; otherwise, when the field is not locked, the first
 * available option is chosen. TrySetValue accepts only strings that match an option.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Options.Wpf.Definitions;
using Options.Wpf.Definitions.Fields;

namespace Options.Wpf.ViewModels.Fields;

public sealed class SelectFieldViewModel : FieldViewModel
{
	private readonly IReadOnlyList<SelectOptionItem> _allOptions;
	private string? _selectedValue;

	public SelectFieldViewModel(SelectFieldDefinition definition)
		: base(definition.Key, definition.Label, definition.Description, definition.IsRequired)
	{
		_allOptions = definition.Options
			.Select(option => new SelectOptionItem(option.Value, option.Label, option.AvailableWhen))
			.ToList();
		Options = new ObservableCollection<SelectOptionItem>(_allOptions);
		_selectedValue = definition.DefaultValue;
	}

	public ObservableCollection<SelectOptionItem> Options { get; }

	public string? SelectedValue
	{
		get => _selectedValue;
		set => SetProperty(ref _selectedValue, value);
	}

	public override object? GetValue() => SelectedValue;

	public override bool TrySetValue(object? value)
	{
		if (value is not string text)
		{
			return false;
		}

		// Matching ignores case, but the option's own casing is stored. For example, "large"
		// selects an option whose value is "Large".
		var option = _allOptions.FirstOrDefault(item => string.Equals(item.Value, text, System.StringComparison.OrdinalIgnoreCase));
		if (option is null)
		{
			return false;
		}

		SelectedValue = option.Value;
		return true;
	}

	public void RefreshAvailableOptions(System.Func<IReadOnlyList<UiCondition>, bool> matches)
	{
		var available = _allOptions
			.Where(option => matches(option.AvailableWhen) || (IsLocked && option.Value == SelectedValue))
			.ToList();

			// Options is rebuilt only when the filtered items differ, so an unchanged list raises
			// no collection events.
			if (!Options.SequenceEqual(available))
			{
				var previousSelection = SelectedValue;
				Options.Clear();
				foreach (var option in available)
				{
					Options.Add(option);
				}

				// Reassigns the previous selection when it is still offered, undoing any change
				// made to SelectedValue while Options was cleared.
				if (available.Any(option => option.Value == previousSelection))
				{
					SelectedValue = previousSelection;
				}
			}

			// When unlocked, a missing or no-longer-offered selection falls back to the first
			// available option, or to null when none remains.
			if (!IsLocked && (SelectedValue is null || available.All(option => option.Value != SelectedValue)))
			{
				SelectedValue = available.FirstOrDefault()?.Value;
			}
	}
}
