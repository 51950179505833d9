/*
 * Defines a multi-choice checkbox field: its options, each with a value, label, default flag and
 * availability conditions, plus the values selected by default.
 */
using System.Collections.Generic;
using Options.Wpf.Enums;

namespace Options.Wpf.Definitions.Fields;

public sealed class CheckboxFieldDefinition : UiFieldDefinition
{
	public CheckboxFieldDefinition()
	{
		Type = UiFieldType.Checkbox;
	}

	public IReadOnlyList<CheckboxOptionDefinition> Options { get; init; } = [];
	public IReadOnlyList<string> DefaultValue { get; init; } = [];
}

public sealed class CheckboxOptionDefinition
{
	public string Value { get; init; }
	public string Label { get; init; }
	public bool IsDefault { get; init; }
	public IReadOnlyList<UiCondition> AvailableWhen { get; init; } = [];
}
