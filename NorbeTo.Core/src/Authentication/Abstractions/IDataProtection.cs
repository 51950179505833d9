/*
 * Encrypts a token to a string and decrypts it back.
 */
namespace NorbeTo.Core.Authentication.Abstractions;

public interface IDataProtection
{
    string Encrypt(string token);

    string Decrypt(string encryptedToken);
}
