/*
 * Defines a file upload field: a file cap of one by default, the permitted extensions and the
 * default values.
 */
using System.Collections.Generic;
using Options.Wpf.Enums;

namespace Options.Wpf.Definitions.Fields;

public sealed class FileUploadFieldDefinition : UiFieldDefinition
{
	public FileUploadFieldDefinition()
	{
		Type = UiFieldType.FileUpload;
	}

	public int MaxFiles { get; init; } = 1;
	public IReadOnlyList<string> AllowedExtensions { get; init; } = [];
	public IReadOnlyList<string> DefaultValue { get; init; } = [];
}
