/*
 * Hashes text with SHA-256 and returns the digest as lowercase hex. Each byte becomes two
 * characters, so the result is always 64 characters long.
 */
namespace NodeEditor.Wpf.Services;

using System;
using System.Security.Cryptography;
using System.Text;

public static class Hashing
{
    public static string ToSha256Hex(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        byte[] bytes = Encoding.UTF8.GetBytes(value);
        byte[] hash = SHA256.HashData(bytes);
        return ConvertToHexLower(hash);
    }

    private static string ConvertToHexLower(byte[] bytes)
    {
        // Each byte is split into its high and low nibble. For example, 0x3C gives 3 → '3' and 12
        // → 'a' + 2 = 'c', which yields "3c".
        char[] c = new char[bytes.Length * 2];
        int index = 0;

        for (int i = 0; i < bytes.Length; i++)
        {
            byte b = bytes[i];
            c[index++] = GetHexCharLower(b >> 4);
            c[index++] = GetHexCharLower(b & 0xF);
        }

        return new string(c);
    }

    private static char GetHexCharLower(int value)
    {
        return (char)(value < 10
            ? '0' + value
            : 'a' + (value - 10));
    }
}
