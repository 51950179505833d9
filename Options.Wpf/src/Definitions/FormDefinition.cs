/*
 * Root of a form: the list of field definitions, empty by default.
 */
using System.Collections.Generic;

namespace Options.Wpf.Definitions;

public sealed class FormDefinition
{
	public IReadOnlyList<UiFieldDefinition> Fields { get; init; } = [];
}
