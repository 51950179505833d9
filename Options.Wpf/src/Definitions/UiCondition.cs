/*
 * Defines one rule that tests the value of the field named by FieldKey against Values using
 * Operator.
 */
using System.Collections.Generic;
using System.Text.Json;
using Options.Wpf.Enums;

namespace Options.Wpf.Definitions;

public sealed class UiCondition
{
	public string? FieldKey { get; init; }
	public UiConditionOperator Operator { get; init; }
	public IReadOnlyList<JsonElement> Values { get; init; } = [];
}
