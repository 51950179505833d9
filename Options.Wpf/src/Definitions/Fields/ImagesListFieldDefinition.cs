/*
 * Defines an images list field: its media kind, a file cap of int.MaxValue by default and the
 * default keys, which ImagesListFieldViewModel seeds as items.
 */
using System.Collections.Generic;
using NorbeTo.Domain;
using Options.Wpf.Enums;

namespace Options.Wpf.Definitions.Fields;

public sealed class ImagesListFieldDefinition : UiFieldDefinition
{
	public ImagesListFieldDefinition()
	{
		Type = UiFieldType.ImagesList;
	}

	public MediaKind MediaKind { get; init; }
	public int MaxFiles { get; init; } = int.MaxValue;
	public IReadOnlyList<string> DefaultValue { get; init; } = [];
}
