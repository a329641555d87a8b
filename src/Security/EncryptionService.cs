/*
 * Supplies the vault's key material and authenticated encryption: random salts, Argon2id key
 * derivation from a password, a password check built on that derivation, and AES-256-GCM
 * encryption of strings. DeriveKey is the core. HashPasswordForVerification and
 * VerifyMasterPassword both run it and compare a SHA-256 of its 32-byte output, while Encrypt and
 * Decrypt take that 32-byte output as their key. Binary values cross the interface as Base64
 * strings so they can be stored as text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace PasswordKeeper.Core.Security;

public class EncryptionService : IEncryptionService
{
    private const int KeySize = 32; // 256-bit AES key
    private const int NonceSize = 12; // 96-bit GCM nonce
    private const int TagSize = 16; // 128-bit GCM tag
    
    // Argon2id Parameters
    private const int Argon2DegreeOfParallelism = 4;
    /// <summary>
    /// MemorySize is in kibibytes, so 65536 means 64 MiB for each derivation. Together with 4
    /// iterations, it sets how long every registration, unlock or recovery waits.
    /// </summary>
    private const int Argon2MemorySizeKb = 65536; // 64 MB
    private const int Argon2Iterations = 4;

    /// <summary>
    /// Fills the buffer from the cryptographic RNG. A size under 8 gives a salt that DeriveKey
    /// rejects.
    /// </summary>
    public byte[] GenerateSalt(int size = 16)
    {
        byte[] salt = new byte[size];
        RandomNumberGenerator.Fill(salt);
        return salt;
    }

    public byte[] DeriveKey(string masterPassword, byte[] salt)
    {
        if (string.IsNullOrEmpty(masterPassword))
            throw new ArgumentException("Master password cannot be empty.", nameof(masterPassword));

        if (salt == null || salt.Length < 8)
            throw new ArgumentException("Salt must be at least 8 bytes.", nameof(salt));

        using var argon2 = new Argon2id(Encoding.UTF8.GetBytes(masterPassword))
        {
            Salt = salt,
            DegreeOfParallelism = Argon2DegreeOfParallelism,
            MemorySize = Argon2MemorySizeKb,
            Iterations = Argon2Iterations
        };

        // The same password, salt and parameters give the same 32 bytes each time, which is what
        // lets unlock recreate the key made at registration.
        return argon2.GetBytes(KeySize);
    }

    public string HashPasswordForVerification(string masterPassword, byte[] salt)
    {
        byte[] key = DeriveKey(masterPassword, salt);
        // Storing a SHA-256 of the key, not the key itself, lets the stored value check a password
        // without exposing the encryption key. The Base64 result is 44 characters.
        byte[] verificationHash = SHA256.HashData(key);
        return Convert.ToBase64String(verificationHash);
    }

    public bool VerifyMasterPassword(string masterPassword, byte[] salt, string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash))
            return false;

        string attemptedHash = HashPasswordForVerification(masterPassword, salt);
        // Decoding both strings gives byte arrays for a constant-time compare. A malformed stored
        // hash makes FromBase64String throw a FormatException.
        byte[] attemptedBytes = Convert.FromBase64String(attemptedHash);
        byte[] storedBytes = Convert.FromBase64String(storedHash);

        // Returns false when the lengths differ; otherwise the time taken does not depend on where
        // the bytes differ.
        return CryptographicOperations.FixedTimeEquals(attemptedBytes, storedBytes);
    }

    public (string CiphertextBase64, string NonceBase64, string TagBase64) Encrypt(string plainText, byte[] derivedKey)
    {
        if (derivedKey == null || derivedKey.Length != KeySize)
            throw new ArgumentException($"Key must be {KeySize} bytes.", nameof(derivedKey));

        // Null plaintext is treated as empty, which gives an empty ciphertext with a valid tag.
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
        byte[] nonce = new byte[NonceSize];
        // A new random 96-bit nonce on each call is returned with the output, so the same nonce is
        // very unlikely to be reused under one key.
        RandomNumberGenerator.Fill(nonce);

        // GCM adds no padding, so the ciphertext is as long as the UTF-8 plaintext; for example,
        // "abc" gives 3 bytes.
        byte[] ciphertext = new byte[plainBytes.Length];
        byte[] tag = new byte[TagSize];

#pragma warning disable SYSLIB0053 // AesGcm constructor recommended
        using var aesGcm = new AesGcm(derivedKey, TagSize);
#pragma warning restore SYSLIB0053
        aesGcm.Encrypt(nonce, plainBytes, ciphertext, tag);

        return (
            CiphertextBase64: Convert.ToBase64String(ciphertext),
            NonceBase64: Convert.ToBase64String(nonce),
            TagBase64: Convert.ToBase64String(tag)
        );
    }

    public string Decrypt(string ciphertextBase64, string nonceBase64, string tagBase64, byte[] derivedKey)
    {
        if (derivedKey == null || derivedKey.Length != KeySize)
            throw new ArgumentException($"Key must be {KeySize} bytes.", nameof(derivedKey));

        byte[] ciphertext = Convert.FromBase64String(ciphertextBase64);
        byte[] nonce = Convert.FromBase64String(nonceBase64);
        byte[] tag = Convert.FromBase64String(tagBase64);

        byte[] plainBytes = new byte[ciphertext.Length];

#pragma warning disable SYSLIB0053 // AesGcm constructor recommended
        using var aesGcm = new AesGcm(derivedKey, TagSize);
#pragma warning restore SYSLIB0053
        // If the key, nonce, ciphertext or tag differ from what Encrypt produced, this throws a
        // CryptographicException instead of returning altered text.
        aesGcm.Decrypt(nonce, ciphertext, tag, plainBytes);

        return Encoding.UTF8.GetString(plainBytes);
    }
}
