/*
 * Encrypts strings with Windows DPAPI bound to the current user account and carries the ciphertext
 * as Base64 text. Decrypt reverses both steps, so data encrypted under one Windows user cannot be
 * decrypted under another. No extra entropy is supplied.
 */
using System.Security.Cryptography;
using System.Text;
using NorbeTo.Core.Authentication.Abstractions;

namespace NorbeTo.Core.Authentication;

public class DPAPIProtection : IDataProtection
{
    public string Encrypt(string data)
    {
        return Convert.ToBase64String(
            ProtectedData.Protect(
                Encoding.UTF8.GetBytes(data),
                null,
                DataProtectionScope.CurrentUser));
    }

    public string Decrypt(string encryptedData)
    {
        var decryptedData = ProtectedData.Unprotect(
            Convert.FromBase64String(encryptedData),
            null,
            DataProtectionScope.CurrentUser);

        return Encoding.UTF8.GetString(decryptedData);
    }
}
