/*
 * Tests the TOTP and encryption services on their own, with no vault file, covering the secret and
 * URI format, code checks, key derivation, the password verifier and authenticated encryption.
 */
using System;
using System.Security.Cryptography;
using PasswordKeeper.Core.Security;
using Xunit;

namespace PasswordKeeper.Core.Tests;

public class SecurityTests
{
    [Fact]
    public void Totp_MakesSecretAndUri_AndVerifiesTheCurrentCode()
    {
        var totp = new TotpService();

        string secret = totp.GenerateSecretKey();
        string code = totp.GetCurrentCode(secret);

        // The secret is 32 characters from the Base32 alphabet A–Z and 2–7.
        Assert.Matches("^[A-Z2-7]{32}$", secret);
        // The space and the @ in the label and issuer are percent-encoded, and the URI states
        // SHA1, 6 digits and a 30-second period.
        Assert.Equal($"otpauth://totp/My%20Vault:carol%40example.org?secret={secret}&issuer=My%20Vault&algorithm=SHA1&digits=6&period=30", totp.GetQrCodeUri(secret, "carol@example.org", "My Vault"));
        Assert.Matches("^[0-9]{6}$", code);
        Assert.True(totp.VerifyCode(secret, code));
        // Adding 500000 modulo 1000000 always gives a different six-digit code; for example,
        // 123456 becomes 623456 and 700000 becomes 200000, and D6 keeps any leading zeros.
        Assert.False(totp.VerifyCode(secret, ((int.Parse(code) + 500000) % 1000000).ToString("D6")));
        // An empty code and a secret that is not Base32 both return false rather than throwing.
        Assert.False(totp.VerifyCode(totp.GenerateSecretKey(), ""));
        Assert.False(totp.VerifyCode("not base32!", code));
    }

    [Fact]
    public void Encryption_DerivesVerifiesAndRoundTrips()
    {
        var encryption = new EncryptionService();
        byte[] salt = encryption.GenerateSalt();

        byte[] key = encryption.DeriveKey("river-stone-42", salt);
        string verifier = encryption.HashPasswordForVerification("river-stone-42", salt);
        var (ciphertext, nonce, tag) = encryption.Encrypt("mail-pass", key);

        Assert.Equal(32, key.Length);
        Assert.NotEqual(key, encryption.DeriveKey("river-stone-42", encryption.GenerateSalt()));
        // The stored verifier is not just the Base64 form of the encryption key.
        Assert.NotEqual(Convert.ToBase64String(key), verifier);
        Assert.True(encryption.VerifyMasterPassword("river-stone-42", salt, verifier));
        Assert.False(encryption.VerifyMasterPassword("river-stone-43", salt, verifier));
        Assert.Equal("mail-pass", encryption.Decrypt(ciphertext, nonce, tag, key));
        // A four-byte salt is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => encryption.DeriveKey("river-stone-42", new byte[4]));
    }

    [Fact]
    public void Encryption_TamperedDataFailsToDecrypt()
    {
        var encryption = new EncryptionService();
        byte[] key = RandomNumberGenerator.GetBytes(32);
        var (ciphertext, nonce, tag) = encryption.Encrypt("mail-pass", key);
        byte[] tampered = Convert.FromBase64String(ciphertext);
        // Flips the lowest bit of the first ciphertext byte; like a wrong key, this must make
        // Decrypt throw a CryptographicException or a subclass of it.
        tampered[0] ^= 1;

        Assert.ThrowsAny<CryptographicException>(() => encryption.Decrypt(Convert.ToBase64String(tampered), nonce, tag, key));
        Assert.ThrowsAny<CryptographicException>(() => encryption.Decrypt(ciphertext, nonce, tag, RandomNumberGenerator.GetBytes(32)));
    }
}
