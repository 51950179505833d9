/*
 * Pairs a value with its description text; both must be set on creation.
 */
namespace NorbeTo.Helpers.Enums;

public class EnumDescriptionItem<T>
{
    public required T Value { get; init; }
    public required string Description { get; init; }
}
