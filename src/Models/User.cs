/*
 * Holds one account record, with its salt, master password verifier, TOTP secret, recovery data
 * and biometric settings, all as strings and flags. The tests show that the repository reads back
 * empty strings and false for columns that an older vault file did not have.
 */
using System;

namespace PasswordKeeper.Core.Models;

public class User
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string SaltBase64 { get; set; } = string.Empty;
    public string MasterPasswordHash { get; set; } = string.Empty;
    public string TotpSecretBase32 { get; set; } = string.Empty;
    public bool IsTotpEnabled { get; set; }
    public string RecoveryKeyHash { get; set; } = string.Empty;
    public string EncryptedMasterKeyRecovery { get; set; } = string.Empty;
    public string RecoveryNonce { get; set; } = string.Empty;
    public string RecoveryTag { get; set; } = string.Empty;
    public string BiometricPublicKey { get; set; } = string.Empty;
    public bool IsBiometricEnabled { get; set; }
    public DateTime CreatedAt { get; set; }
}
