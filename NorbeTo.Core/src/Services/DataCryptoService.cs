/*
 * Encrypts chat text with AES-GCM and marks the result with a text prefix so stored values can be
 * told apart from plain text. Encrypt draws a fresh random 12-byte nonce per call and returns the
 * prefix plus Base64 of nonce, tag and ciphertext, in that order. Decrypt splits that layout back
 * apart and returns unprefixed input untouched.
 */
using System.Text;
using System.Security.Cryptography;

namespace NorbeTo.Core.Services;

/// <summary>
/// Chat/message text protection using AES-GCM. Keep key constants identical on server for decryption.
/// </summary>
public sealed class DataCryptoService : IDataCryptoService
{
    private static readonly byte[] Key = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    
    /// <summary>
    /// Authenticated but not encrypted data; the same bytes must be supplied to both Encrypt and
    /// Decrypt or the tag check fails.
    /// </summary>
    private static readonly byte[] Aad = Encoding.ASCII.GetBytes("VMENC1:");
    
    private const string Prefix = "VMENC1:";

    private const int NonceSize = 12; // AesGcm.NonceByteSizes.MaxSize
    
    private const int TagSize = 16; // AesGcm.TagByteSizes.MaxSize

    public bool IsEncrypted(string? text)
    {
        return !string.IsNullOrEmpty(text) && text.StartsWith(Prefix, StringComparison.Ordinal);
    }

    public string Encrypt(string plaintext)
    {
        // Null becomes empty, so empty input still yields a valid 28-byte payload (nonce and tag
        // only) behind the prefix.
        plaintext ??= string.Empty;
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[TagSize];

        using (var gcm = new AesGcm(Key, TagSize))
        {
            gcm.Encrypt(nonce, plainBytes, cipherBytes, tag, Aad);
        }

        // Layout: nonce at bytes 0–11, tag at 12–27, ciphertext from 28 on. A 5-byte plaintext
        // gives a 33-byte array, which Base64 turns into 44 characters.
        var packed = new byte[NonceSize + TagSize + cipherBytes.Length];
        Buffer.BlockCopy(nonce, 0, packed, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, packed, NonceSize, TagSize);
        Buffer.BlockCopy(cipherBytes, 0, packed, NonceSize + TagSize, cipherBytes.Length);
        return Prefix + Convert.ToBase64String(packed);
    }

    public string Decrypt(string? ciphertextOrPlaintext)
    {
        if (string.IsNullOrWhiteSpace(ciphertextOrPlaintext))
        {
            return string.Empty;
        }

        // Older rows or mixed data: only ciphertext carries the prefix.
        if (!IsEncrypted(ciphertextOrPlaintext))
        {
            return ciphertextOrPlaintext;
        }

        // Text after the prefix that is not valid Base64 throws a FormatException here instead of
        // being returned as plain text.
        var packed = Convert.FromBase64String(ciphertextOrPlaintext[Prefix.Length..]);
        // Fewer than 28 bytes cannot hold nonce and tag; exactly 28 bytes decodes to an empty
        // string.
        if (packed.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Encrypted payload is corrupted (too short).");
        }

        var nonce = new byte[NonceSize];
        var tag = new byte[TagSize];
        var cipherLen = packed.Length - NonceSize - TagSize;
        var cipherBytes = new byte[cipherLen];
        var plainBytes = new byte[cipherLen];

        Buffer.BlockCopy(packed, 0, nonce, 0, NonceSize);
        Buffer.BlockCopy(packed, NonceSize, tag, 0, TagSize);
        Buffer.BlockCopy(packed, NonceSize + TagSize, cipherBytes, 0, cipherLen);

        using (var gcm = new AesGcm(Key, TagSize))
        {
            // Throws a CryptographicException when the tag does not match, as with altered bytes,
            // another key or different associated data.
            gcm.Decrypt(nonce, cipherBytes, tag, plainBytes, Aad);
        }

        return Encoding.UTF8.GetString(plainBytes);
    }
}
