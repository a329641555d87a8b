/*
 * Tests VaultManager through TestVault, with each test on a fresh vault file. The tests cover
 * registration, unlock and recovery, the exact error message for each refusal, and mail alerts
 * caught by a local SmtpTestServer.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace PasswordKeeper.Core.Tests;

public class VaultManagerTests
{
    private const string Email = "carol@example.org";
    private const string Password = "river-stone-42";
    private const string Phone = "+44 20 7946 0018";

    [Fact]
    public async Task RegisterUser_StoresAccountAndReturnsSecrets()
    {
        using var vault = new TestVault();

        // No SMTP host is given, so this registration sends no alert to wait for.
        var result = await vault.Manager.RegisterUserAsync(Email, Password, Phone);

        Assert.True(result.Success, result.ErrorMessage);
        var stored = await vault.Repository.GetUserByIdAsync(result.UserId);
        Assert.Equal(Email, stored!.Email);
        Assert.Equal(Phone, stored.PhoneNumber);
        Assert.Equal(result.TotpSecretBase32, stored.TotpSecretBase32);
        Assert.StartsWith("otpauth://totp/", result.QrCodeUri);
        Assert.Contains("secret=" + result.TotpSecretBase32, result.QrCodeUri);
        // The recovery key is a fixed first group followed by four dash-separated groups of four
        // characters from A–Z and 2–9.
        Assert.Matches(new Regex("^XG8R(-[A-Z2-9]{4}){4}$"), result.EmergencyRecoveryKey);
    }

    [Fact]
    public async Task RegisterUser_RejectsBadEmailShortPasswordAndDuplicate()
    {
        using var vault = new TestVault();
        await vault.Manager.RegisterUserAsync(Email, Password, Phone);

        // An address with no @ is refused, and each of these three calls fails on its own rule.
        var badEmail = await vault.Manager.RegisterUserAsync("carol.example.org", Password);
        var shortPassword = await vault.Manager.RegisterUserAsync("dan@example.org", "short");
        // The duplicate check ignores case, so an upper-case form of the registered address is
        // refused.
        var duplicate = await vault.Manager.RegisterUserAsync("CAROL@example.org", Password);

        Assert.Equal("A valid email address is required.", badEmail.ErrorMessage);
        Assert.Equal("Master Password must be at least 8 characters long.", shortPassword.ErrorMessage);
        Assert.Equal("An account with this email address already exists.", duplicate.ErrorMessage);
        Assert.False(badEmail.Success || shortPassword.Success || duplicate.Success);
    }

    [Fact]
    public async Task RegisterUser_WithSmtp_SendsOneAlertToTheNewAccount()
    {
        using var vault = new TestVault();
        using var smtp = new SmtpTestServer();

        await vault.Manager.RegisterUserAsync(Email, Password, Phone, "127.0.0.1", smtp.Port);

        // Assert.Single requires exactly one message to have arrived within the wait.
        var message = Assert.Single(await smtp.WaitForMessagesAsync());
        Assert.Equal(Email, message.To.Mailboxes.Single().Address);
        Assert.Contains("Registration", message.Subject);
        Assert.Contains("Security Alert", message.HtmlBody);
    }

    [Fact]
    public async Task UnlockVault_WithPasswordAndCurrentCode_ReturnsDerivedKey()
    {
        using var vault = new TestVault();
        var setup = await vault.Manager.RegisterUserAsync(Email, Password, Phone);

        var result = await vault.Manager.UnlockVaultAsync(Email, Password, vault.Totp.GetCurrentCode(setup.TotpSecretBase32));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(setup.UserId, result.UserId);
        var salt = System.Convert.FromBase64String((await vault.Repository.GetUserByIdAsync(setup.UserId))!.SaltBase64);
        Assert.Equal(vault.Encryption.DeriveKey(Password, salt), result.DerivedKey);
        Assert.Equal(32, result.DerivedKey.Length);
    }

    [Fact]
    public async Task UnlockVault_EachFailureHasItsOwnMessage()
    {
        using var vault = new TestVault();
        var setup = await vault.Manager.RegisterUserAsync(Email, Password, Phone);
        string code = vault.Totp.GetCurrentCode(setup.TotpSecretBase32);
        // Shifting by 500000 modulo 1000000 always gives a six-digit code that differs from the
        // current one.
        string wrongCode = ((int.Parse(code) + 500000) % 1000000).ToString("D6");

        var unknownEmail = await vault.Manager.UnlockVaultAsync("nobody@example.org", Password, code);
        // An unknown email and a wrong password give the same message, so the reply does not tell
        // a caller which of the two was wrong.
        var wrongPassword = await vault.Manager.UnlockVaultAsync(Email, "wrong-password", code);
        // A code made only of whitespace is reported as missing, not as invalid.
        var missingCode = await vault.Manager.UnlockVaultAsync(Email, Password, " ");
        var badCode = await vault.Manager.UnlockVaultAsync(Email, Password, wrongCode);

        Assert.Equal("Invalid email or Master Password.", unknownEmail.ErrorMessage);
        Assert.Equal(unknownEmail.ErrorMessage, wrongPassword.ErrorMessage);
        Assert.Equal("Microsoft Authenticator 2FA code is required.", missingCode.ErrorMessage);
        Assert.Equal("Invalid 6-digit 2FA code.", badCode.ErrorMessage);
        Assert.All(new[] { unknownEmail, wrongPassword, missingCode, badCode }, r => Assert.False(r.Success));
    }

    [Fact]
    public async Task UnlockVault_WithSmtp_AlertsOnSuccessOnly()
    {
        using var vault = new TestVault();
        using var smtp = new SmtpTestServer();
        var setup = await vault.Manager.RegisterUserAsync(Email, Password, Phone);
        string code = vault.Totp.GetCurrentCode(setup.TotpSecretBase32);

        var failed = await vault.Manager.UnlockVaultAsync(Email, "wrong-password", code, "127.0.0.1", smtp.Port);
        var unlocked = await vault.Manager.UnlockVaultAsync(Email, Password, code, "127.0.0.1", smtp.Port);
        // After the first alert arrives, the extra second gives any alert from the failed attempt
        // time to arrive too, before Single checks that there is exactly one.
        await smtp.WaitForMessagesAsync();
        await Task.Delay(1000);

        Assert.False(failed.Success);
        Assert.True(unlocked.Success, unlocked.ErrorMessage);
        var message = Assert.Single(smtp.Received());
        Assert.Equal(Email, message.To.Mailboxes.Single().Address);
        Assert.Contains("Vault Unlocked", message.Subject);
    }

    [Fact]
    public async Task RecoverAccount_SetsNewMasterPassword()
    {
        using var vault = new TestVault();
        var setup = await vault.Manager.RegisterUserAsync(Email, Password, Phone);
        string code = vault.Totp.GetCurrentCode(setup.TotpSecretBase32);

        var recovered = await vault.Manager.RecoverAccountAsync(Email, Phone, setup.EmergencyRecoveryKey, "new-secret-77");

        Assert.True(recovered.Success, recovered.ErrorMessage);
        var withNew = await vault.Manager.UnlockVaultAsync(Email, "new-secret-77", code);
        Assert.True(withNew.Success, withNew.ErrorMessage);
        // The key returned by recovery equals the key that the new password derives at unlock.
        Assert.Equal(recovered.DerivedKey, withNew.DerivedKey);
        // After recovery the old master password no longer unlocks.
        Assert.False((await vault.Manager.UnlockVaultAsync(Email, Password, code)).Success);
    }

    [Fact]
    public async Task RecoverAccount_ChecksKeyAndPhone_WithEmptyStoredPhoneFallback()
    {
        using var vault = new TestVault();
        var setup = await vault.Manager.RegisterUserAsync(Email, Password, Phone);
        // This second account is registered without a phone number.
        var noPhone = await vault.Manager.RegisterUserAsync("dan@example.org", Password);

        // A wrong key with the right phone and a wrong phone with the right key each give their
        // own message.
        var wrongKey = await vault.Manager.RecoverAccountAsync(Email, Phone, "XG8R-AAAA-BBBB-CCCC-DDDD", "new-secret-77");
        var wrongPhone = await vault.Manager.RecoverAccountAsync(Email, "+44 20 0000 0000", setup.EmergencyRecoveryKey, "new-secret-77");
        // An account with no stored phone is recovered even though a phone number is supplied,
        // which shows the empty stored phone fallback.
        var fallback = await vault.Manager.RecoverAccountAsync("dan@example.org", "+1 555 0100", noPhone.EmergencyRecoveryKey, "new-secret-77");

        Assert.Equal("Invalid Emergency Recovery Key.", wrongKey.ErrorMessage);
        Assert.Equal("No matching account found with the provided Email & Phone Number.", wrongPhone.ErrorMessage);
        Assert.True(fallback.Success, fallback.ErrorMessage);
    }
}
