/*
 * Plain result objects for unlock and vault-setup calls: each reports Success with an
 * ErrorMessage, plus the identity values and key material the caller needs. Every string property
 * defaults to "", so a field left unset reads as empty rather than null.
 */
namespace PasswordKeeper.Core.Services
{
    public class UnlockResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public byte[] DerivedKey { get; set; } = null!;
    }

    public class VaultSetupResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string TotpSecretBase32 { get; set; } = string.Empty;
        public string QrCodeUri { get; set; } = string.Empty;
        /// <summary>
        /// Emergency recovery key issued during registration.
        /// </summary>
        public string EmergencyRecoveryKey { get; set; } = string.Empty;
    }
}
