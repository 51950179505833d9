/*
 * Encrypts text, decrypts ciphertext or plaintext input, and detects encrypted text.
 */
namespace NorbeTo.Core.Services;

public interface IDataCryptoService
{
    string Encrypt(string plaintext);

    string Decrypt(string ciphertextOrPlaintext);

    bool IsEncrypted(string text);
}
