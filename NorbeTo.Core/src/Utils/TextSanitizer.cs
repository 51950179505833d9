/*
 * Replaces each character the platform forbids in file names with an underscore, then trims the
 * result; null or whitespace-only input returns an empty string.
 */
namespace NorbeTo.Core.Utils;

public static class TextSanitizer
{
    public static string SanitizeFileNamePart(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = value;

        foreach (var c in invalidChars)
            sanitized = sanitized.Replace(c, '_');

        sanitized = sanitized.Trim();

        return sanitized;
    }

}
