/*
 * Runs the account lifecycle on top of the repository and security services: registration, vault
 * unlock, and recovery with an emergency key. Each public method first calls the repository's
 * InitializeAsync, then validates its input, and reports problems through Success and ErrorMessage
 * on a result object rather than by throwing. Registration stores a password hash, a TOTP secret
 * and recovery material on a new User. Unlock checks the password and then the TOTP code and
 * returns the Argon2id-derived key. Recovery matches email, phone and recovery key, then replaces
 * the salt and the password hash. Alert emails are started without being awaited.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PasswordKeeper.Core.Models;
using PasswordKeeper.Core.Security;
using PasswordKeeper.Core.Storage;

namespace PasswordKeeper.Core.Services;

public class VaultManager
{
    private readonly IVaultRepository _repository;
    private readonly IEncryptionService _encryptionService;
    private readonly ITotpService _totpService;
    private readonly IEmailNotifier _emailNotifier;

    public VaultManager(
        IVaultRepository repository, 
        IEncryptionService encryptionService, 
        ITotpService totpService, 
        IEmailNotifier emailNotifier)
    {
        _repository = repository;
        _encryptionService = encryptionService;
        _totpService = totpService;
        _emailNotifier = emailNotifier;
    }

    /// <summary>
    /// Gets the repository ready. Every public method below also calls this, so callers do not have
    /// to call it first.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _repository.InitializeAsync();
    }

    public async Task<VaultSetupResult> RegisterUserAsync(
        string email, 
        string masterPassword, 
        string phoneNumber = "", 
        string alertSmtpHost = "", 
        int alertSmtpPort = 587, 
        string alertSmtpUser = "", 
        string alertSmtpPass = "")
    {
        await _repository.InitializeAsync();

        // Only a blank value or a missing '@' is rejected; for example, "a@b" passes.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
        {
            return new VaultSetupResult { Success = false, ErrorMessage = "A valid email address is required." };
        }

        // Length counts UTF-16 characters, so "12345678" passes and any seven-character password
        // fails.
        if (string.IsNullOrWhiteSpace(masterPassword) || masterPassword.Length < 8)
        {
            return new VaultSetupResult { Success = false, ErrorMessage = "Master Password must be at least 8 characters long." };
        }

        // An existing account for this email stops registration before any costly key derivation.
        var existingUser = await _repository.GetUserByEmailAsync(email);
        if (existingUser != null)
        {
            return new VaultSetupResult { Success = false, ErrorMessage = "An account with this email address already exists." };
        }

        // 1. Generate User Salt & Hash for authentication
        byte[] userSalt = _encryptionService.GenerateSalt();
        // This runs Argon2id once. The master key below is derived again from the same salt, so
        // both come from one salt.
        string masterPassHash = _encryptionService.HashPasswordForVerification(masterPassword, userSalt);

        // 2. Generate TOTP Secret for Microsoft Authenticator 2FA
        string totpSecret = _totpService.GenerateSecretKey();
        string qrUri = _totpService.GetQrCodeUri(totpSecret, email, "XG8PasswordKeeper");

        // 3. Setup Emergency Recovery Key (hashed + encrypted)
        string emergencyRecoveryKey = GenerateEmergencyRecoveryKey();
        // The recovery key gets its own salt, so the key derived from it is unrelated to the
        // password-derived key.
        byte[] recoverySalt = _encryptionService.GenerateSalt();
        // Argon2id on the recovery key text gives the 32-byte key that encrypts the master key. A
        // plain SHA-256 of that text is stored separately for the recovery check.
        byte[] recoveryKey = _encryptionService.DeriveKey(emergencyRecoveryKey, recoverySalt);

        // Store SHA-256 hash of recovery key for fast validation
        string recoveryKeyHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(emergencyRecoveryKey)));

        // Encrypt master key with recovery key to allow account recovery
        byte[] masterKey = _encryptionService.DeriveKey(masterPassword, userSalt);
        // Encrypt takes a string, so the 32-byte master key is Base64-encoded to 44 characters
        // first. The nonce and tag that come back are stored on the user next to the ciphertext.
        var (encryptedRecoveryKey, recoveryNonce, recoveryTag) = _encryptionService.Encrypt(Convert.ToBase64String(masterKey), recoveryKey);

        // 4. Create and save User
        var newUser = new User
        {
            Id = Guid.NewGuid().ToString(),
            Email = email.Trim(),
            PhoneNumber = phoneNumber.Trim(),
            SaltBase64 = Convert.ToBase64String(userSalt),
            MasterPasswordHash = masterPassHash,
            TotpSecretBase32 = totpSecret,
            IsTotpEnabled = true,
            RecoveryKeyHash = recoveryKeyHash,
            EncryptedMasterKeyRecovery = encryptedRecoveryKey,
            RecoveryNonce = recoveryNonce,
            RecoveryTag = recoveryTag,
            CreatedAt = DateTime.UtcNow
        };

        // The user is saved before the alert is started, so a failed or slow email cannot undo or
        // delay registration.
        await _repository.CreateUserAsync(newUser);

        // 5. Send optional email security alert if SMTP is configured
        if (!string.IsNullOrEmpty(alertSmtpHost))
        {
            // The discarded task is not awaited. SendSecurityAlertAsync catches its own exceptions
            // and returns false, so a failure shows only as console output.
            _ = _emailNotifier.SendSecurityAlertAsync(
                alertSmtpHost, alertSmtpPort, alertSmtpUser, alertSmtpPass,
                email, "JALVIRO Password Keeper Registration", "Welcome! Your JALVIRO encrypted vault account was successfully created.");
        }

        // The plain recovery key leaves this method only in this result; the stored record holds
        // its hash and the encrypted master key.
        return new VaultSetupResult
        {
            Success = true,
            UserId = newUser.Id,
            TotpSecretBase32 = totpSecret,
            QrCodeUri = qrUri,
            EmergencyRecoveryKey = emergencyRecoveryKey
        };
    }

    public async Task<UnlockResult> UnlockVaultAsync(
        string email, 
        string masterPassword, 
        string totpCode, 
        string alertSmtpHost = "", 
        int alertSmtpPort = 587, 
        string alertSmtpUser = "", 
        string alertSmtpPass = "")
    {
        await _repository.InitializeAsync();

        if (string.IsNullOrWhiteSpace(email))
        {
            return new UnlockResult { Success = false, ErrorMessage = "Please enter your account email address." };
        }

        if (string.IsNullOrWhiteSpace(masterPassword))
        {
            return new UnlockResult { Success = false, ErrorMessage = "Master Password is required." };
        }

        // An unknown email and a wrong password give the same message, so the response does not
        // show which accounts exist.
        var user = await _repository.GetUserByEmailAsync(email);
        if (user == null)
        {
            return new UnlockResult { Success = false, ErrorMessage = "Invalid email or Master Password." };
        }

        // 1. Verify Master Password
        byte[] salt = Convert.FromBase64String(user.SaltBase64);
        bool passVerified;
        try
        {
            // Exceptions from verification, such as a malformed stored hash, become a failed
            // result whose message includes the exception text.
            passVerified = _encryptionService.VerifyMasterPassword(masterPassword, salt, user.MasterPasswordHash);
        }
        catch (Exception ex)
        {
            return new UnlockResult { Success = false, ErrorMessage = $"Verification error: {ex.Message}" };
        }

        if (!passVerified)
        {
            return new UnlockResult { Success = false, ErrorMessage = "Invalid email or Master Password." };
        }

        // 2. Verify 6-Digit 2FA from Microsoft Authenticator
        if (user.IsTotpEnabled)
        {
            // The TOTP code is checked only after the password passes. Users created by
            // RegisterUserAsync have IsTotpEnabled set to true.
            if (string.IsNullOrWhiteSpace(totpCode))
            {
                return new UnlockResult { Success = false, ErrorMessage = "Microsoft Authenticator 2FA code is required." };
            }

            bool totpVerified = _totpService.VerifyCode(user.TotpSecretBase32, totpCode);
            if (!totpVerified)
            {
                return new UnlockResult { Success = false, ErrorMessage = "Invalid 6-digit 2FA code." };
            }
        }

        // The unlock alert goes to the stored, trimmed email rather than the one entered.
        if (!string.IsNullOrEmpty(alertSmtpHost))
        {
            // Not awaited, as the registration alert.
            _ = _emailNotifier.SendSecurityAlertAsync(
                alertSmtpHost, alertSmtpPort, alertSmtpUser, alertSmtpPass,
                user.Email, "Vault Unlocked", "Your encrypted vault was unlocked with your Master Password.");
        }

        // 3. Derive 256-bit Master Key for decryption
        byte[] derivedKey = _encryptionService.DeriveKey(masterPassword, salt);

        // DerivedKey is computed again from the password and the stored salt, a second Argon2id
        // run after verification. It is the key the repository's decrypted-item methods take.
        return new UnlockResult
        {
            Success = true,
            UserId = user.Id,
            Email = user.Email,
            DerivedKey = derivedKey
        };
    }

    public async Task<UnlockResult> RecoverAccountAsync(
        string email, 
        string phone, 
        string emergencyRecoveryKey, 
        string newMasterPassword)
    {
        await _repository.InitializeAsync();

        // Email and phone, then the recovery key, then a new password of at least 8 characters are
        // checked in that order, all before any lookup.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(phone))
        {
            return new UnlockResult { Success = false, ErrorMessage = "Email address and Phone Number are required for recovery." };
        }

        if (string.IsNullOrWhiteSpace(emergencyRecoveryKey))
        {
            return new UnlockResult { Success = false, ErrorMessage = "Please enter your 24-character Emergency Recovery Key." };
        }

        if (string.IsNullOrWhiteSpace(newMasterPassword) || newMasterPassword.Length < 8)
        {
            return new UnlockResult { Success = false, ErrorMessage = "New Master Password must be at least 8 characters." };
        }

        // 1. Verify account matches Email AND Phone Number
        var user = await _repository.GetUserByEmailAndPhoneAsync(email, phone);
        // If the combined lookup fails, an email-only lookup still accepts the account when its
        // stored phone is empty or equals the trimmed phone. For example, a record with no phone
        // matches any phone entered.
        if (user == null)
        {
            // If user registered before phone number was tracked, allow email-only fallback if phone matches empty
            user = await _repository.GetUserByEmailAsync(email);
            if (user == null || (!string.IsNullOrEmpty(user.PhoneNumber) && user.PhoneNumber != phone.Trim()))
            {
                return new UnlockResult { Success = false, ErrorMessage = "No matching account found with the provided Email & Phone Number." };
            }
        }

        // 2. Verify Emergency Recovery Key hash
        string inputHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(emergencyRecoveryKey.Trim())));
        // The input is trimmed before hashing, so surrounding spaces still match the hash of the
        // generated key. The Base64 texts of the two SHA-256 hashes are compared in constant time,
        // and an empty stored hash always fails.
        if (string.IsNullOrEmpty(user.RecoveryKeyHash) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(user.RecoveryKeyHash), Encoding.UTF8.GetBytes(inputHash)))
        {
            return new UnlockResult { Success = false, ErrorMessage = "Invalid Emergency Recovery Key." };
        }

        // 3. Re-key Vault with New Master Password
        byte[] newSalt = _encryptionService.GenerateSalt();
        // The new salt and hash replace the old ones, so the old master password stops verifying.
        // The recovery fields and the TOTP secret are left as they were.
        string newHash = _encryptionService.HashPasswordForVerification(newMasterPassword, newSalt);

        // Update User account record
        user.SaltBase64 = Convert.ToBase64String(newSalt);
        user.MasterPasswordHash = newHash;

        await _repository.UpdateUserAsync(user);

        // Derive new master key for unlock
        byte[] newDerivedKey = _encryptionService.DeriveKey(newMasterPassword, newSalt);

        // The key returned comes from the new password and the new salt, matching what
        // UnlockVaultAsync will derive later.
        return new UnlockResult
        {
            Success = true,
            UserId = user.Id,
            Email = user.Email,
            DerivedKey = newDerivedKey
        };
    }

    /// <summary>
    /// Builds a 24-character key: the prefix with its dash (5 characters), 16 random symbols, and 3
    /// more dashes, so 5 + 16 + 3 = 24.
    /// </summary>
    private string GenerateEmergencyRecoveryKey()
    {
        byte[] bytes = new byte[16];
        RandomNumberGenerator.Fill(bytes);
        // Create a friendly formatted 4-char prefix plus a 16-char key in groups of four (e.g. XG8R-A4BX-98CD-92EF-1204)
        StringBuilder sb = new StringBuilder("XG8R-");
        // The alphabet has 32 symbols and leaves out I, O, 0 and 1.
        string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        for (int i = 0; i < 16; i++)
        {
            // A dash before indexes 4, 8 and 12 splits the 16 symbols into four groups.
            if (i > 0 && i % 4 == 0)
            {
                sb.Append('-');
            }
            // Because 256 is a multiple of 32, byte % 32 gives each symbol an equal chance. Each
            // symbol carries 5 bits, so the 16 symbols hold 80 random bits.
            sb.Append(chars[bytes[i] % chars.Length]);
        }
        return sb.ToString();
    }
}
