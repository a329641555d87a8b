/*
 * Runs the vault library end to end from the command line: it registers an account, unlocks it
 * with a code computed from the returned TOTP secret, saves, lists and deletes items, then
 * recovers the account and checks which master password still unlocks. The repository and
 * encryption service are shared by the manager and the direct item calls, and every item call uses
 * the user id and derived key that the unlock returned. The exit code is 0 only when recovery
 * succeeds, the new password unlocks and the old one is refused.
 */
using System;
using System.Linq;
using PasswordKeeper.Core.Models;
using PasswordKeeper.Core.Security;
using PasswordKeeper.Core.Services;
using PasswordKeeper.Core.Storage;

// Five arguments run without mail alerts and seven add an SMTP host and port, so with seven,
// args[5] is the host and args[6] the port.
if (args.Length != 5 && args.Length != 7)
{
    Console.WriteLine("Usage: <vault file> <email> <master password> <phone> <new master password> [<smtp host> <smtp port>]");
    return 1;
}

string email = args[1], password = args[2], phone = args[3], newPassword = args[4];
// With five arguments the host is empty and the port falls back to 587; int.Parse throws on a port
// that is not a number.
string smtpHost = args.Length == 7 ? args[5] : "";
int smtpPort = args.Length == 7 ? int.Parse(args[6]) : 587;

var repository = new VaultRepository(args[0]);
var encryption = new EncryptionService();
var totp = new TotpService();
var manager = new VaultManager(repository, encryption, totp, new EmailNotifier());

// 1. Register.
var setup = await manager.RegisterUserAsync(email, password, phone, smtpHost, smtpPort);
if (!setup.Success)
{
    Console.WriteLine(setup.ErrorMessage);
    return 1;
}
Console.WriteLine($"Registered user {setup.UserId}");
Console.WriteLine($"QR URI: {setup.QrCodeUri}");
Console.WriteLine($"Emergency recovery key: {setup.EmergencyRecoveryKey}");

// 2. Unlock with the code that an authenticator app shows.
var unlocked = await manager.UnlockVaultAsync(email, password, totp.GetCurrentCode(setup.TotpSecretBase32), smtpHost, smtpPort);
Console.WriteLine(unlocked.Success ? "Unlocked the vault." : $"Unlock failed: {unlocked.ErrorMessage}");
if (!unlocked.Success)
{
    return 1;
}

// 3. Save two items, list, delete one, list again.
await repository.SaveDecryptedItemForUserAsync(unlocked.UserId, new DecryptedVaultItem { Title = "Mail", Username = email, Password = "mail-pass-1" }, unlocked.DerivedKey, encryption);
await repository.SaveDecryptedItemForUserAsync(unlocked.UserId, new DecryptedVaultItem { Title = "Bank", Username = "carol-bank", Password = "bank-pass-2" }, unlocked.DerivedKey, encryption);
// Reads and decrypts the items again on every call, so the second listing shows the effect of the
// delete.
async System.Threading.Tasks.Task ListAsync()
{
    Console.WriteLine("Vault:");
    foreach (var item in await repository.GetDecryptedItemsForUserAsync(unlocked.UserId, unlocked.DerivedKey, encryption))
    {
        Console.WriteLine($"  {item.Title}  {item.Username}  {item.Password}");
    }
}
await ListAsync();
// The id comes from the encrypted listing, where titles stay readable; First throws if no item is
// titled Mail.
var mail = (await repository.GetEncryptedItemsForUserAsync(unlocked.UserId)).First(i => i.Title == "Mail");
await repository.DeleteItemForUserAsync(unlocked.UserId, mail.Id);
Console.WriteLine("Deleted Mail.");
await ListAsync();

// 4. Recover with phone and recovery key; the new password unlocks, the old one no longer does.
var recovered = await manager.RecoverAccountAsync(email, phone, setup.EmergencyRecoveryKey, newPassword);
Console.WriteLine(recovered.Success ? "Recovered the account with a new master password." : $"Recovery failed: {recovered.ErrorMessage}");
// One code is computed and reused for both unlock attempts, so only the password differs between
// them.
string code = totp.GetCurrentCode(setup.TotpSecretBase32);
var withNew = await manager.UnlockVaultAsync(email, newPassword, code);
var withOld = await manager.UnlockVaultAsync(email, password, code);
Console.WriteLine($"New master password unlocks: {withNew.Success}");
Console.WriteLine($"Old master password unlocks: {withOld.Success} {withOld.ErrorMessage}");
// Succeeds only if all three outcomes hold: recovery worked, the new password unlocks, and the old
// password is refused.
return recovered.Success && withNew.Success && !withOld.Success ? 0 : 1;
