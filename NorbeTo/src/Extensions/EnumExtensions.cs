using System;
using System.ComponentModel;
using System.Reflection;

namespace NorbeTo.Extensions;
public static class EnumExtensions
{
    /// <summary>
    /// Returns the member's Description attribute, or its name. Combined flags or undefined values
    /// have no matching field, so they fall back to ToString().
    /// </summary>
    public static string GetDescription(this Enum enumValue)
    {
        // Get the field of the enum member
        var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());

        // Get the Description attribute, if available
        var descriptionAttribute = fieldInfo?.GetCustomAttribute<DescriptionAttribute>();

        // Return the description if found, otherwise fallback to the enum's name
        return descriptionAttribute?.Description ?? enumValue.ToString();
    }
}
