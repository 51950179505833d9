namespace NorbeTo.Core.ClientConfiguration.Enums;

/// <summary>
/// Maps an enum value to a named icon resource key (e.g. "Image20", "Video24").
/// Used instead of Uri so icons are resolved from compiled WPF resources rather
/// than runtime file paths that break after an update.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public sealed class ItemIconKeyAttribute(string key) : Attribute
{
    /// <summary>
    /// The key is looked up among compiled WPF resources, so it must match a resource name exactly.
    /// </summary>
    public string Key { get; } = key;
}
