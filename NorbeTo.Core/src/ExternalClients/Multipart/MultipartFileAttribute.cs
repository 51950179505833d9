/*
 * Defines two property-level attributes: MultipartFileAttribute holds an optional field name that
 * stays null when omitted, and MultipartIgnoreAttribute is a marker with no data.
 */
namespace NorbeTo.Core.ExternalClients.Multipart;

[AttributeUsage(AttributeTargets.Property)]
public sealed class MultipartFileAttribute(string? fieldName = null) : Attribute
{
    public string? FieldName { get; } = fieldName;
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class MultipartIgnoreAttribute : Attribute
{
}
