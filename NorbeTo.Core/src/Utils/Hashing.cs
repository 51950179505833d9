using System;
using System.Security.Cryptography;
using System.Text;

namespace NorbeTo.Core.Utils;

public static class Hashing
{
    /// <summary>
    /// SHA-256 of the UTF-8 bytes, returned as a lowercase hex string.
    /// </summary>
    public static string ToSha256Hex(this string value)
    {
        // An empty string is allowed and hashes normally; only null is rejected.
        if (value == null) throw new ArgumentNullException(nameof(value));

        // Fast one-shot hashing on .NET 5+/6/7/8
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));

        return ConvertToHexLower(bytes);
    }

    /// <summary>
    /// Output is always 64 characters for SHA-256: each byte becomes a high-nibble and low-nibble
    /// pair, so 0xA5 becomes "a5".
    /// </summary>
    private static string ConvertToHexLower(byte[] bytes)
    {
        // 2 hex chars per byte
        var chars = new char[bytes.Length * 2];
        var j = 0;

        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            chars[j++] = GetHexCharLower(b >> 4);
            chars[j++] = GetHexCharLower(b & 0x0F);
        }

        return new string(chars);
    }

    /// <summary>
    /// Expects values from 0 to 15; 10 to 15 map to 'a' through 'f'.
    /// </summary>
    private static char GetHexCharLower(int value)
        => (char)(value < 10 ? ('0' + value) : ('a' + (value - 10)));
}
