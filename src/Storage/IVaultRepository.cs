/*
 * Storage interface for users and vault items. User lookups return null when nothing matches,
 * which VaultManager treats as no account. The decrypted-item methods take the derived key and an
 * encryption service, so the repository encrypts and decrypts items as they are saved and read.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PasswordKeeper.Core.Models;

namespace PasswordKeeper.Core.Storage;

public interface IVaultRepository
{
    Task InitializeAsync();
    Task<User?> GetUserByEmailAsync(string email);
    Task<User?> GetUserByIdAsync(string userId);
    Task<User?> GetUserByEmailAndPhoneAsync(string email, string phone);
    Task CreateUserAsync(User user);
    Task UpdateUserAsync(User user);
    
    Task<List<VaultItem>> GetEncryptedItemsForUserAsync(string userId);
    Task<List<DecryptedVaultItem>> GetDecryptedItemsForUserAsync(string userId, byte[] derivedKey, Security.IEncryptionService encryptionService);
    Task SaveDecryptedItemForUserAsync(string userId, DecryptedVaultItem item, byte[] derivedKey, Security.IEncryptionService encryptionService);
    Task DeleteItemForUserAsync(string userId, string itemId);
}
