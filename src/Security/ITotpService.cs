/*
 * Interface for creating TOTP secrets and enrollment URIs, and for checking or computing codes
 * from a Base32 secret.
 */
namespace PasswordKeeper.Core.Security;

public interface ITotpService
{
    string GenerateSecretKey();
    string GetQrCodeUri(string secretKeyBase32, string userAccount, string issuer = "MyPasswordKeeper");
    bool VerifyCode(string secretKeyBase32, string code);
    string GetCurrentCode(string secretKeyBase32);
}
