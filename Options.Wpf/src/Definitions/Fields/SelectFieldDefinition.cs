/*
 * Defines a single-choice select field with its options, each carrying a value, label and
 * availability conditions. The optional DefaultValue becomes the view model's initial selection.
 */
using System.Collections.Generic;
using Options.Wpf.Enums;

namespace Options.Wpf.Definitions.Fields;

public sealed class SelectFieldDefinition : UiFieldDefinition
{
	public SelectFieldDefinition()
	{
		Type = UiFieldType.Select;
	}

	public IReadOnlyList<SelectOptionDefinition> Options { get; init; } = [];
	public string? DefaultValue { get; init; }
}

public sealed class SelectOptionDefinition
{
	public string Value { get; init; }
	public string Label { get; init; }
	public IReadOnlyList<UiCondition> AvailableWhen { get; init; } = [];
}
