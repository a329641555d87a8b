/*
 * Tests VaultRepository directly on a fresh vault file. Users are made with fixed salt, hash and
 * TOTP strings that are never checked here, and item keys are random 32-byte arrays, apart from
 * one test that uses a key from a real unlock. The tests cover saving with new and existing ids,
 * per-owner listing order, the dropping of items that do not decrypt, owner-scoped deletes, user
 * lookups and updates, and the upgrade of an older schema.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PasswordKeeper.Core.Models;
using Xunit;

namespace PasswordKeeper.Core.Tests;

public class VaultRepositoryTests
{
    /// <summary>
    /// Calls InitializeAsync before each insert because these tests bypass the manager; one test
    /// creates two users, so calling it twice must work.
    /// </summary>
    private static async Task<User> CreateUserAsync(TestVault vault, string email, string phone = "")
    {
        await vault.Repository.InitializeAsync();
        var user = new User { Id = Guid.NewGuid().ToString(), Email = email, PhoneNumber = phone, SaltBase64 = "c2FsdA==", MasterPasswordHash = "hash", TotpSecretBase32 = "JBFHX9CSUMMI2IFV", IsTotpEnabled = true, CreatedAt = DateTime.UtcNow };
        await vault.Repository.CreateUserAsync(user);
        return user;
    }

    /// <summary>
    /// An empty id, the default, saves a new item; passing a stored id targets that item.
    /// </summary>
    private static Task SaveItemAsync(TestVault vault, string userId, string title, string password, byte[] key, string id = "") =>
        vault.Repository.SaveDecryptedItemForUserAsync(userId, new DecryptedVaultItem { Id = id, Title = title, Username = "carol", Password = password }, key, vault.Encryption);

    [Fact]
    public async Task SaveItem_NewItemGetsId_ExistingIdIsUpdated()
    {
        using var vault = new TestVault();
        var user = await CreateUserAsync(vault, "carol@example.org");
        byte[] key = RandomNumberGenerator.GetBytes(32);

        await SaveItemAsync(vault, user.Id, "Mail", "first-pass", key);
        var stored = Assert.Single(await vault.Repository.GetEncryptedItemsForUserAsync(user.Id));
        // Saving with the stored id updates that item instead of adding a second one.
        await SaveItemAsync(vault, user.Id, "Webmail", "second-pass", key, stored.Id);
        var other = await CreateUserAsync(vault, "dan@example.org");
        // Another user saving under the same id must not change carol's item, as the asserts below
        // check.
        await SaveItemAsync(vault, other.Id, "Taken", "other-pass", RandomNumberGenerator.GetBytes(32), stored.Id);

        Assert.False(string.IsNullOrEmpty(stored.Id));
        // The plain password appears in none of the ciphertext, nonce or tag.
        Assert.DoesNotContain("first-pass", stored.CiphertextPassword + stored.Nonce + stored.Tag);
        var item = Assert.Single(await vault.Repository.GetDecryptedItemsForUserAsync(user.Id, key, vault.Encryption));
        Assert.Equal((stored.Id, "Webmail", "second-pass"), (item.Id, item.Title, item.Password));
    }

    [Fact]
    public async Task GetDecryptedItems_ListsOwnersItemsByTitleWithUnlockedKey()
    {
        using var vault = new TestVault();
        var setup = await vault.Manager.RegisterUserAsync("carol@example.org", "river-stone-42");
        var unlocked = await vault.Manager.UnlockVaultAsync("carol@example.org", "river-stone-42", vault.Totp.GetCurrentCode(setup.TotpSecretBase32));
        var other = await CreateUserAsync(vault, "dan@example.org");

        await SaveItemAsync(vault, unlocked.UserId, "Zeta", "zeta-pass", unlocked.DerivedKey);
        await SaveItemAsync(vault, unlocked.UserId, "Alpha", "alpha-pass", unlocked.DerivedKey);
        // This item is encrypted with the same key, so leaving it out of the listing shows that
        // items are filtered by owner, not by which key decrypts them.
        await SaveItemAsync(vault, other.Id, "Beta", "beta-pass", unlocked.DerivedKey);

        var items = await vault.Repository.GetDecryptedItemsForUserAsync(unlocked.UserId, unlocked.DerivedKey, vault.Encryption);
        // Items are returned in title order, so Alpha comes first even though it was saved after
        // Zeta.
        Assert.Equal(new[] { ("Alpha", "alpha-pass"), ("Zeta", "zeta-pass") }, items.Select(i => (i.Title, i.Password)));
    }

    [Fact]
    public async Task GetDecryptedItems_LeavesOutItemsThatDoNotDecrypt()
    {
        using var vault = new TestVault();
        var user = await CreateUserAsync(vault, "carol@example.org");

        await SaveItemAsync(vault, user.Id, "Mail", "mail-pass", RandomNumberGenerator.GetBytes(32));

        // Items that fail to decrypt are left out of the decrypted list without throwing, but they
        // stay in the encrypted list.
        Assert.Empty(await vault.Repository.GetDecryptedItemsForUserAsync(user.Id, RandomNumberGenerator.GetBytes(32), vault.Encryption));
        Assert.Single(await vault.Repository.GetEncryptedItemsForUserAsync(user.Id));
    }

    [Fact]
    public async Task DeleteItem_RemovesOnlyTheOwnersItem()
    {
        using var vault = new TestVault();
        var owner = await CreateUserAsync(vault, "carol@example.org");
        var other = await CreateUserAsync(vault, "dan@example.org");
        byte[] key = RandomNumberGenerator.GetBytes(32);
        await SaveItemAsync(vault, owner.Id, "Mail", "mail-pass", key);
        await SaveItemAsync(vault, owner.Id, "Bank", "bank-pass", key);
        string mailId = (await vault.Repository.GetEncryptedItemsForUserAsync(owner.Id)).Single(i => i.Title == "Mail").Id;

        // A delete by a user who does not own the item changes nothing, so the owner still has two
        // items.
        await vault.Repository.DeleteItemForUserAsync(other.Id, mailId);
        Assert.Equal(2, (await vault.Repository.GetEncryptedItemsForUserAsync(owner.Id)).Count);

        await vault.Repository.DeleteItemForUserAsync(owner.Id, mailId);
        Assert.Equal("Bank", Assert.Single(await vault.Repository.GetEncryptedItemsForUserAsync(owner.Id)).Title);
    }

    [Fact]
    public async Task UserRecords_CreateLookUpAndUpdate()
    {
        using var vault = new TestVault();
        var user = await CreateUserAsync(vault, "carol@example.org", "+44 20 7946 0018");

        // Email lookup trims spaces and ignores case.
        Assert.Equal(user.Id, (await vault.Repository.GetUserByEmailAsync(" CAROL@example.org "))!.Id);
        Assert.Equal("carol@example.org", (await vault.Repository.GetUserByIdAsync(user.Id))!.Email);
        // Phone lookup ignores the trailing space, and a different phone number finds nothing.
        Assert.NotNull(await vault.Repository.GetUserByEmailAndPhoneAsync("carol@example.org", "+44 20 7946 0018 "));
        Assert.Null(await vault.Repository.GetUserByEmailAndPhoneAsync("carol@example.org", "+1 555 0100"));
        // An unknown id returns null rather than throwing.
        Assert.Null(await vault.Repository.GetUserByIdAsync("missing"));

        user.PhoneNumber = "+1 555 0100";
        user.MasterPasswordHash = "new-hash";
        user.IsTotpEnabled = false;
        await vault.Repository.UpdateUserAsync(user);

        var updated = (await vault.Repository.GetUserByEmailAndPhoneAsync("carol@example.org", "+1 555 0100"))!;
        // The read-back CreatedAt is converted to UTC before it is compared with the UTC value it
        // was created with, and UpdateUserAsync leaves that value unchanged.
        Assert.Equal(("new-hash", false, user.CreatedAt), (updated.MasterPasswordHash, updated.IsTotpEnabled, updated.CreatedAt.ToUniversalTime()));
    }

    [Fact]
    public async Task Initialize_UpgradesAnOlderVaultFile()
    {
        using var vault = new TestVault();
        // The folder is created here because the old-style file is written before the repository
        // touches it.
        System.IO.Directory.CreateDirectory(vault.Folder);
        using (var connection = new SqliteConnection("Data Source=" + vault.FilePath))
        {
            connection.Open();
            // An older Users table without the phone, recovery and biometric columns, and with no
            // items table.
            using var create = new SqliteCommand("CREATE TABLE Users (Id TEXT PRIMARY KEY, Email TEXT UNIQUE NOT NULL, SaltBase64 TEXT NOT NULL, MasterPasswordHash TEXT NOT NULL, TotpSecretBase32 TEXT NOT NULL, IsTotpEnabled INTEGER NOT NULL DEFAULT 1, CreatedAt TEXT NOT NULL);", connection);
            create.ExecuteNonQuery();
            using var insert = new SqliteCommand("INSERT INTO Users (Id, Email, SaltBase64, MasterPasswordHash, TotpSecretBase32, CreatedAt) VALUES (@Id, @Email, @Salt, @Hash, @Totp, @CreatedAt);", connection);
            insert.Parameters.AddWithValue("@Id", "old-user");
            insert.Parameters.AddWithValue("@Email", "old@example.org");
            insert.Parameters.AddWithValue("@Salt", "c2FsdA==");
            insert.Parameters.AddWithValue("@Hash", "hash");
            insert.Parameters.AddWithValue("@Totp", "JBFHX9CSUMMI2IFV");
            insert.Parameters.AddWithValue("@CreatedAt", DateTime.UtcNow.ToString("o"));
            insert.ExecuteNonQuery();
        }

        // InitializeAsync must bring this file up to the current schema and keep the existing row.
        await vault.Repository.InitializeAsync();

        // An empty phone matches this row, whose phone column was added without a value.
        var user = (await vault.Repository.GetUserByEmailAndPhoneAsync("old@example.org", ""))!;
        // Columns added by the upgrade read back as an empty string and false.
        Assert.Equal(("old-user", "", false), (user.Id, user.RecoveryKeyHash, user.IsBiometricEnabled));
        user.PhoneNumber = "+1 555 0100";
        await vault.Repository.UpdateUserAsync(user);
        Assert.Equal("+1 555 0100", (await vault.Repository.GetUserByIdAsync("old-user"))!.PhoneNumber);
        // The items query works on the upgraded file and finds nothing for this user.
        Assert.Empty(await vault.Repository.GetEncryptedItemsForUserAsync("old-user"));
    }
}
