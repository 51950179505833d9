using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace NorbeTo.Converters;

/// <summary>
/// Shows RAL colour codes in prompt text with a wide spacing in front of them.
/// When the text is written back, that spacing becomes a normal space, or nothing at the start of a line.
/// </summary>
public sealed class RalPromptSpacingConverter : IValueConverter
{
    public const char DisplaySpacing = '\u2001';
    public const string DisplaySpacingText = "\u2001 ";

    /// <summary>
    /// Matches RAL plus exactly four digits together with any spaces, tabs or wide spaces in front
    /// of it, so the existing spacing can be replaced as a whole.
    /// </summary>
    private static readonly Regex RalWithLeadingSpacingRegex = new(
        @"(?<spacing>[ \t\u2001\u2003]*)(?<ral>\bRAL\d{4})(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex DisplaySpacingBeforeRalRegex = new(
        @"\u2001 (?=\bRAL\d{4}(?!\d))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return FormatForDisplay(value as string);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return FormatForOutput(value as string);
    }

    public static string FormatForDisplay(string? prompt)
    {
        return RalWithLeadingSpacingRegex.Replace(prompt ?? string.Empty, match =>
        {
            // Existing display spacing is removed first, so formatting text that is already
            // formatted does not keep adding more spacing.
            var spacing = match.Groups["spacing"].Value.Replace(DisplaySpacingText, string.Empty).Replace("\u2003", string.Empty);
            // One character of the old spacing is dropped, since the display spacing already
            // stands in for that separator.
            if (spacing.Length > 0)
                spacing = spacing[..^1];

            return spacing + DisplaySpacingText + match.Groups["ral"].Value;
        });
    }

    public static string FormatForOutput(string? prompt)
    {
        var value = prompt ?? string.Empty;
        return DisplaySpacingBeforeRalRegex.Replace(value, match =>
        {
            // At the very start of the text or of a line, the spacing is removed entirely, so no
            // stray space is saved there.
            var isSoftWrapStart = match.Index == 0 || value[match.Index - 1] is '\n' or '\r';
            return isSoftWrapStart ? string.Empty : " ";
        });
    }
}
