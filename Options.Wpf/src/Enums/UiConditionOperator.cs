/*
 * Comparison operators for UiCondition, read from and written to JSON as their names rather than
 * numbers.
 */
using System.Text.Json.Serialization;

namespace Options.Wpf.Enums;

[JsonConverter(typeof(JsonStringEnumConverter<UiConditionOperator>))]
public enum UiConditionOperator
{
	Equals,
	NotEquals,
	In,
	NotIn,
	Contains,
	IsEmpty,
	IsNotEmpty,
	GreaterThan,
	GreaterThanOrEqual,
	LessThan,
	LessThanOrEqual
}
