/*
 * Interface for salts, password-based key derivation and checking, and authenticated string
 * encryption. VaultManager uses it, and the repository receives it to handle vault items.
 */
namespace PasswordKeeper.Core.Security;

public interface IEncryptionService
{
    byte[] GenerateSalt(int size = 16);
    byte[] DeriveKey(string masterPassword, byte[] salt);
    string HashPasswordForVerification(string masterPassword, byte[] salt);
    bool VerifyMasterPassword(string masterPassword, byte[] salt, string storedHash);
    (string CiphertextBase64, string NonceBase64, string TagBase64) Encrypt(string plainText, byte[] derivedKey);
    string Decrypt(string ciphertextBase64, string nonceBase64, string tagBase64, byte[] derivedKey);
}
