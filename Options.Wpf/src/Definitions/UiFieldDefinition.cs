/*
 * Base for every field definition, holding the key, texts, required flag and the condition lists
 * for visibility and enabled state. During JSON deserialization, the "controlType" discriminator
 * selects the concrete subclass. Each subclass constructor sets Type itself.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Options.Wpf.Definitions.Fields;
using Options.Wpf.Enums;

namespace Options.Wpf.Definitions;

/// <summary>
/// Each discriminator string maps to exactly one subclass and must match the JSON text exactly.
/// </summary>
[JsonDerivedType(typeof(CheckboxFieldDefinition), "checkbox")]
[JsonDerivedType(typeof(SelectFieldDefinition), "select")]
[JsonDerivedType(typeof(SliderFieldDefinition), "slider")]
[JsonDerivedType(typeof(FileUploadFieldDefinition), "fileUpload")]
[JsonDerivedType(typeof(ImagesListFieldDefinition), "imagesList")]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "controlType")]
public abstract class UiFieldDefinition
{
	public string? Key { get; init; }
	public string? Label { get; init; }
	public string? Description { get; init; }
	public UiFieldType Type { get; init; }
	public bool IsRequired { get; init; }
	public IReadOnlyList<UiCondition> VisibleWhen { get; init; } = [];
	public IReadOnlyList<UiCondition> EnabledWhen { get; init; } = [];
}
