/*
 * Handles time-based one-time passwords with OtpNet, keeping the shared secret as a Base32 string
 * throughout. The URI sets SHA1, 6 digits and 30 seconds, which are OtpNet's Totp defaults that
 * verification and code generation use.
 */
using System;
using OtpNet;

namespace PasswordKeeper.Core.Security;

public class TotpService : ITotpService
{
    public string GenerateSecretKey()
    {
        // Generate a random 20-byte (160-bit) secret key
        byte[] secretBytes = KeyGeneration.GenerateRandomKey(20);
        // 20 bytes encode to exactly 32 Base32 characters with no padding, because 160 bits split
        // evenly into 5-bit symbols.
        return Base32Encoding.ToString(secretBytes);
    }

    public string GetQrCodeUri(string secretKeyBase32, string userAccount, string issuer = "MyPasswordKeeper")
    {
        if (string.IsNullOrWhiteSpace(secretKeyBase32))
            throw new ArgumentException("Secret key cannot be empty.", nameof(secretKeyBase32));

        // Standard Google Authenticator OTP Auth URI Format:
        // otpauth://totp/{Issuer}:{UserAccount}?secret={Secret}&issuer={Issuer}&algorithm=SHA1&digits=6&period=30
        string escapedAccount = Uri.EscapeDataString(userAccount);
        string escapedIssuer = Uri.EscapeDataString(issuer);

        // The secret goes in unescaped; Base32 uses only uppercase letters and the digits 2 to 7,
        // which need no escaping.
        return $"otpauth://totp/{escapedIssuer}:{escapedAccount}?secret={secretKeyBase32}&issuer={escapedIssuer}&algorithm=SHA1&digits=6&period=30";
    }

    public bool VerifyCode(string secretKeyBase32, string code)
    {
        if (string.IsNullOrWhiteSpace(secretKeyBase32) || string.IsNullOrWhiteSpace(code))
            return false;

        try
        {
            // Invalid Base32 throws here, and the catch below turns that into false. The code is
            // trimmed before it is checked.
            byte[] secretBytes = Base32Encoding.ToBytes(secretKeyBase32);
            var totp = new Totp(secretBytes);

            // Verify current time window with 1-step delay for 30-second clock skew tolerance
            return totp.VerifyTotp(code.Trim(), out long _, VerificationWindow.RfcSpecifiedNetworkDelay);
        }
        catch
        {
            return false;
        }
    }

    public string GetCurrentCode(string secretKeyBase32)
    {
        // Unlike VerifyCode, this has no guard or catch, so a blank or invalid secret throws.
        byte[] secretBytes = Base32Encoding.ToBytes(secretKeyBase32);
        var totp = new Totp(secretBytes);
        return totp.ComputeTotp();
    }
}
