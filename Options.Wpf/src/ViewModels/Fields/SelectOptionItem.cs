/*
 * Immutable display item for one select option, carrying the value, label and conditions that
 * SelectFieldViewModel filters on.
 */
using System.Collections.Generic;
using Options.Wpf.Definitions;

namespace Options.Wpf.ViewModels.Fields;

public sealed class SelectOptionItem
{
	public SelectOptionItem(string value, string label, IReadOnlyList<UiCondition> availableWhen)
	{
		Value = value;
		Label = label;
		AvailableWhen = availableWhen;
	}

	public string Value { get; }
	public string Label { get; }
	public IReadOnlyList<UiCondition> AvailableWhen { get; }
}
