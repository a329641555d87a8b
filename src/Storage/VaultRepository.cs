/*
 * Stores user accounts and their vault items in a local SQLite file using parameterized SQL. Each
 * method opens and disposes its own connection from one shared connection string, so no connection
 * state carries between calls. InitializeAsync must run first so that the tables and the added
 * columns exist. The three user lookups share one column list and pass rows to MapUserFromReader,
 * while the item methods scope every read, write and delete to a user ID. Item passwords pass
 * through a caller-supplied IEncryptionService and key, so the password reaches the database only
 * as ciphertext, nonce and tag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PasswordKeeper.Core.Models;
using PasswordKeeper.Core.Security;

namespace PasswordKeeper.Core.Storage
{
    /// <summary>
    /// Implements multi-user database operations inside the local SQLite vault file.
    /// Provides account lookup, credentials storage, and recovery resets.
    /// </summary>
    public class VaultRepository : IVaultRepository
    {
        /// <summary>
        /// Read only by the constructor to find the parent directory; every query goes through
        /// _connectionString instead.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Built once in the constructor; each method opens a new SqliteConnection from it.
        /// </summary>
        private readonly string _connectionString;

        public VaultRepository(string dbPath)
        {
            _dbPath = dbPath;

            // Ensure parent directory exists
            string? dir = System.IO.Path.GetDirectoryName(_dbPath);
            // GetDirectoryName returns "" for a bare file name such as "vault.db", so no folder is
            // created and the file lands in the current working directory.
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            // The builder formats the path as a proper connection-string value, so characters such
            // as ';' in the path are not read as extra keywords.
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = _dbPath
            }.ToString();
        }

        /// <summary>
        /// Initializes database schema tables if they do not exist.
        /// </summary>
        public async Task InitializeAsync()
        {
            // One connection serves the two CREATE statements and every migration, so they run in
            // order against the same file.
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            const string createUsersTable = @"
                CREATE TABLE IF NOT EXISTS Users (
                    Id TEXT PRIMARY KEY,
                    Email TEXT UNIQUE NOT NULL,
                    PhoneNumber TEXT DEFAULT '',
                    SaltBase64 TEXT NOT NULL,
                    MasterPasswordHash TEXT NOT NULL,
                    TotpSecretBase32 TEXT NOT NULL,
                    IsTotpEnabled INTEGER NOT NULL DEFAULT 1,
                    RecoveryKeyHash TEXT DEFAULT '',
                    EncryptedMasterKeyRecovery TEXT DEFAULT '',
                    RecoveryNonce TEXT DEFAULT '',
                    RecoveryTag TEXT DEFAULT '',
                    BiometricPublicKey TEXT DEFAULT '',
                    IsBiometricEnabled INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL
                );";

            const string createItemsTable = @"
                CREATE TABLE IF NOT EXISTS VaultItems (
                    Id TEXT PRIMARY KEY,
                    UserId TEXT NOT NULL,
                    Title TEXT NOT NULL,
                    Username TEXT NOT NULL,
                    CiphertextPassword TEXT NOT NULL,
                    Nonce TEXT NOT NULL,
                    Tag TEXT NOT NULL,
                    Url TEXT,
                    Category TEXT,
                    Notes TEXT,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL,
                    FOREIGN KEY(UserId) REFERENCES Users(Id) ON DELETE CASCADE
                );";

            // CREATE TABLE IF NOT EXISTS is a no-op on existing tables, so repeated calls leave
            // stored rows intact.
            using (var cmd1 = new SqliteCommand(createUsersTable, connection))
            {
                await cmd1.ExecuteNonQueryAsync();
            }

            using (var cmd2 = new SqliteCommand(createItemsTable, connection))
            {
                await cmd2.ExecuteNonQueryAsync();
            }

            // Auto-upgrade existing tables safely using ALTER TABLE ADD COLUMN checks
            string[] migrations = new[]
            {
                "ALTER TABLE Users ADD COLUMN PhoneNumber TEXT DEFAULT '';",
                "ALTER TABLE Users ADD COLUMN RecoveryKeyHash TEXT DEFAULT '';",
                "ALTER TABLE Users ADD COLUMN EncryptedMasterKeyRecovery TEXT DEFAULT '';",
                "ALTER TABLE Users ADD COLUMN RecoveryNonce TEXT DEFAULT '';",
                "ALTER TABLE Users ADD COLUMN RecoveryTag TEXT DEFAULT '';",
                "ALTER TABLE Users ADD COLUMN BiometricPublicKey TEXT DEFAULT '';",
                "ALTER TABLE Users ADD COLUMN IsBiometricEnabled INTEGER NOT NULL DEFAULT 0;"
            };

            // On a new file every column already exists from the CREATE above, so each ALTER
            // throws and is ignored. Where the Users table lacks a column, it is appended and
            // existing rows take its default ('' or 0). SQLite accepts the NOT NULL column only
            // because it has a non-null DEFAULT.
            foreach (var migration in migrations)
            {
                try
                {
                    using var mCmd = new SqliteCommand(migration, connection);
                    await mCmd.ExecuteNonQueryAsync();
                }
                catch
                {
                    // Column already exists—safe to ignore
                }
            }
        }

        /// <summary>
        /// Retrieves user account configurations matching target email case-insensitively.
        /// </summary>
        public async Task<User?> GetUserByEmailAsync(string email)
        {
            // A null, empty or whitespace email returns null before any connection is opened.
            if (string.IsNullOrWhiteSpace(email))
            {
                return null;
            }

            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // The column order must match the ordinals MapUserFromReader reads, from 0 = Id
            // through 13 = CreatedAt.
            const string sql = @"SELECT Id, Email, PhoneNumber, SaltBase64, MasterPasswordHash, TotpSecretBase32, IsTotpEnabled, 
                                    RecoveryKeyHash, EncryptedMasterKeyRecovery, RecoveryNonce, RecoveryTag, BiometricPublicKey, IsBiometricEnabled, CreatedAt 
                             FROM Users WHERE LOWER(Email) = LOWER(@Email);";

            using var cmd = new SqliteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@Email", email.Trim());
            using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                return MapUserFromReader(reader);
            }

            return null;
        }

        /// <summary>
        /// Retrieves user account configurations matching target user ID.
        /// </summary>
        public async Task<User?> GetUserByIdAsync(string userId)
        {
            // The Id is compared exactly, with no trimming or case folding, unlike the email
            // lookups.
            if (string.IsNullOrWhiteSpace(userId))
            {
                return null;
            }

            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            const string sql = @"SELECT Id, Email, PhoneNumber, SaltBase64, MasterPasswordHash, TotpSecretBase32, IsTotpEnabled, 
                                    RecoveryKeyHash, EncryptedMasterKeyRecovery, RecoveryNonce, RecoveryTag, BiometricPublicKey, IsBiometricEnabled, CreatedAt 
                             FROM Users WHERE Id = @Id;";

            using var cmd = new SqliteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@Id", userId);
            using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                return MapUserFromReader(reader);
            }

            return null;
        }

        /// <summary>
        /// Validates identity pairs (email and phone) for recovery flows.
        /// </summary>
        public async Task<User?> GetUserByEmailAndPhoneAsync(string email, string phone)
        {
            // Only the email is checked for blank. After trimming, the phone must equal the stored
            // PhoneNumber character for character, so "555-0100" does not match "5550100".
            if (string.IsNullOrWhiteSpace(email))
            {
                return null;
            }

            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            const string sql = @"SELECT Id, Email, PhoneNumber, SaltBase64, MasterPasswordHash, TotpSecretBase32, IsTotpEnabled, 
                                    RecoveryKeyHash, EncryptedMasterKeyRecovery, RecoveryNonce, RecoveryTag, BiometricPublicKey, IsBiometricEnabled, CreatedAt 
                             FROM Users WHERE LOWER(Email) = LOWER(@Email) AND PhoneNumber = @Phone;";

            using var cmd = new SqliteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@Email", email.Trim());
            cmd.Parameters.AddWithValue("@Phone", phone.Trim());
            using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                return MapUserFromReader(reader);
            }

            return null;
        }

        /// <summary>
        /// Reads by ordinal, so it depends on all three SELECTs listing the same 14 columns in the
        /// same order. Nullable text columns become "", a NULL IsBiometricEnabled becomes false,
        /// and IsTotpEnabled is true only for the value 1. CreatedAt is parsed from the text that
        /// CreateUserAsync wrote.
        /// </summary>
        private User MapUserFromReader(SqliteDataReader reader)
        {
            return new User
            {
                Id = reader.GetString(0),
                Email = reader.GetString(1),
                PhoneNumber = reader.IsDBNull(2) ? "" : reader.GetString(2),
                SaltBase64 = reader.GetString(3),
                MasterPasswordHash = reader.GetString(4),
                TotpSecretBase32 = reader.GetString(5),
                IsTotpEnabled = reader.GetInt32(6) == 1,
                RecoveryKeyHash = reader.IsDBNull(7) ? "" : reader.GetString(7),
                EncryptedMasterKeyRecovery = reader.IsDBNull(8) ? "" : reader.GetString(8),
                RecoveryNonce = reader.IsDBNull(9) ? "" : reader.GetString(9),
                RecoveryTag = reader.IsDBNull(10) ? "" : reader.GetString(10),
                BiometricPublicKey = reader.IsDBNull(11) ? "" : reader.GetString(11),
                IsBiometricEnabled = !reader.IsDBNull(12) && reader.GetInt32(12) == 1,
                CreatedAt = System.DateTime.Parse(reader.GetString(13))
            };
        }

        /// <summary>
        /// Creates a new user account profile.
        /// </summary>
        public async Task CreateUserAsync(User user)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Email and phone are trimmed before insert, matching the trimmed input the lookups
            // use. A repeated Id or Email breaks the PRIMARY KEY or UNIQUE constraint, and
            // ExecuteNonQueryAsync throws a SqliteException.
            const string sql = @"
                INSERT INTO Users (Id, Email, PhoneNumber, SaltBase64, MasterPasswordHash, TotpSecretBase32, IsTotpEnabled, 
                                   RecoveryKeyHash, EncryptedMasterKeyRecovery, RecoveryNonce, RecoveryTag, BiometricPublicKey, IsBiometricEnabled, CreatedAt)
                VALUES (@Id, @Email, @Phone, @Salt, @Hash, @Totp, @IsTotp, @RecHash, @RecEnc, @RecNonce, @RecTag, @BioKey, @IsBio, @CreatedAt);";

            using var cmd = new SqliteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@Id", user.Id);
            cmd.Parameters.AddWithValue("@Email", user.Email.Trim());
            cmd.Parameters.AddWithValue("@Phone", user.PhoneNumber.Trim());
            cmd.Parameters.AddWithValue("@Salt", user.SaltBase64);
            cmd.Parameters.AddWithValue("@Hash", user.MasterPasswordHash);
            cmd.Parameters.AddWithValue("@Totp", user.TotpSecretBase32);
            cmd.Parameters.AddWithValue("@IsTotp", user.IsTotpEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@RecHash", user.RecoveryKeyHash);
            cmd.Parameters.AddWithValue("@RecEnc", user.EncryptedMasterKeyRecovery);
            cmd.Parameters.AddWithValue("@RecNonce", user.RecoveryNonce);
            cmd.Parameters.AddWithValue("@RecTag", user.RecoveryTag);
            cmd.Parameters.AddWithValue("@BioKey", user.BiometricPublicKey);
            cmd.Parameters.AddWithValue("@IsBio", user.IsBiometricEnabled ? 1 : 0);
            // The round-trip "o" format keeps full precision and the DateTimeKind marker, so
            // MapUserFromReader can parse the text back.
            cmd.Parameters.AddWithValue("@CreatedAt", user.CreatedAt.ToString("o"));

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Updates user account credentials (e.g. password resets, recovery configurations setup).
        /// </summary>
        public async Task UpdateUserAsync(User user)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Id, Email and CreatedAt are never changed here, while every other column is
            // overwritten from the object. Callers must therefore pass a fully loaded User, not
            // one with only the changed fields set. An Id with no row updates nothing and raises
            // no error.
            const string sql = @"
                UPDATE Users SET 
                    PhoneNumber = @Phone,
                    SaltBase64 = @Salt,
                    MasterPasswordHash = @Hash,
                    TotpSecretBase32 = @Totp,
                    IsTotpEnabled = @IsTotp,
                    RecoveryKeyHash = @RecHash,
                    EncryptedMasterKeyRecovery = @RecEnc,
                    RecoveryNonce = @RecNonce,
                    RecoveryTag = @RecTag,
                    BiometricPublicKey = @BioKey,
                    IsBiometricEnabled = @IsBio
                WHERE Id = @Id;";

            using var cmd = new SqliteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@Id", user.Id);
            cmd.Parameters.AddWithValue("@Phone", user.PhoneNumber.Trim());
            cmd.Parameters.AddWithValue("@Salt", user.SaltBase64);
            cmd.Parameters.AddWithValue("@Hash", user.MasterPasswordHash);
            cmd.Parameters.AddWithValue("@Totp", user.TotpSecretBase32);
            cmd.Parameters.AddWithValue("@IsTotp", user.IsTotpEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@RecHash", user.RecoveryKeyHash);
            cmd.Parameters.AddWithValue("@RecEnc", user.EncryptedMasterKeyRecovery);
            cmd.Parameters.AddWithValue("@RecNonce", user.RecoveryNonce);
            cmd.Parameters.AddWithValue("@RecTag", user.RecoveryTag);
            cmd.Parameters.AddWithValue("@BioKey", user.BiometricPublicKey);
            cmd.Parameters.AddWithValue("@IsBio", user.IsBiometricEnabled ? 1 : 0);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Retrieves all encrypted vault items belonging to a specific owner user ID.
        /// </summary>
        public async Task<List<VaultItem>> GetEncryptedItemsForUserAsync(string userId)
        {
            // Returns an empty list when the user has no items. Rows are ordered by Title with
            // SQLite's default binary comparison, so uppercase titles sort before lowercase ones
            // ("Zoo" before "apple").
            var result = new List<VaultItem>();

            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            const string sql = "SELECT Id, UserId, Title, Username, CiphertextPassword, Nonce, Tag, Url, Category, Notes, CreatedAt, UpdatedAt FROM VaultItems WHERE UserId = @UserId ORDER BY Title ASC;";
            using var cmd = new SqliteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@UserId", userId);

            using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var item = new VaultItem
                {
                    Id = reader.GetString(0),
                    UserId = reader.GetString(1),
                    Title = reader.GetString(2),
                    Username = reader.GetString(3),
                    CiphertextPassword = reader.GetString(4),
                    Nonce = reader.GetString(5),
                    Tag = reader.GetString(6),
                    Url = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                    Category = reader.IsDBNull(8) ? "General" : reader.GetString(8),
                    Notes = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                    CreatedAt = System.DateTime.Parse(reader.GetString(10)),
                    UpdatedAt = System.DateTime.Parse(reader.GetString(11))
                };
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Loads the encrypted rows, then decrypts each password with derivedKey. Any exception
        /// from Decrypt drops that item, so the list can be shorter than what is stored. If Decrypt
        /// throws for every item, the result is empty rather than an error. The Title order from
        /// the query is kept.
        /// </summary>
        public async Task<List<DecryptedVaultItem>> GetDecryptedItemsForUserAsync(string userId, byte[] derivedKey, IEncryptionService encryptionService)
        {
            var encryptedItems = await GetEncryptedItemsForUserAsync(userId);
            var decryptedList = new List<DecryptedVaultItem>();

            foreach (var item in encryptedItems)
            {
                try
                {
                    string plaintextPass = encryptionService.Decrypt(item.CiphertextPassword, item.Nonce, item.Tag, derivedKey);
                    decryptedList.Add(new DecryptedVaultItem
                    {
                        Id = item.Id,
                        UserId = item.UserId,
                        Title = item.Title,
                        Username = item.Username,
                        Password = plaintextPass,
                        Url = item.Url,
                        Category = item.Category,
                        Notes = item.Notes,
                        CreatedAt = item.CreatedAt,
                        UpdatedAt = item.UpdatedAt
                    });
                }
                catch
                {
                    // Skip corrupted/tampered entries
                }
            }

            return decryptedList;
        }

        /// <summary>
        /// Encrypts plaintext credentials and saves vault items under the exact owner user ID.
        /// </summary>
        public async Task SaveDecryptedItemForUserAsync(string userId, DecryptedVaultItem item, byte[] derivedKey, IEncryptionService encryptionService)
        {
            // Encryption runs before the connection opens, so an exception from Encrypt leaves the
            // database untouched. The returned ciphertext, nonce and tag replace whatever was
            // stored for this item.
            var (ciphertext, nonce, tag) = encryptionService.Encrypt(item.Password, derivedKey);

            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // An upsert keyed on Id. A new Id inserts a row. An existing Id owned by the same user
            // has its content and UpdatedAt replaced, while CreatedAt and UserId stay. An existing
            // Id owned by another user fails the WHERE, so that row is left unchanged and no error
            // is raised.
            const string sql = @"
                INSERT INTO VaultItems (Id, UserId, Title, Username, CiphertextPassword, Nonce, Tag, Url, Category, Notes, CreatedAt, UpdatedAt)
                VALUES (@Id, @UserId, @Title, @Username, @CiphertextPassword, @Nonce, @Tag, @Url, @Category, @Notes, @CreatedAt, @UpdatedAt)
                ON CONFLICT(Id) DO UPDATE SET
                    Title = excluded.Title,
                    Username = excluded.Username,
                    CiphertextPassword = excluded.CiphertextPassword,
                    Nonce = excluded.Nonce,
                    Tag = excluded.Tag,
                    Url = excluded.Url,
                    Category = excluded.Category,
                    Notes = excluded.Notes,
                    UpdatedAt = excluded.UpdatedAt
                WHERE VaultItems.UserId = excluded.UserId;";

            // A null or empty Id gets a fresh GUID, but the GUID is neither written back to item
            // nor returned, so the caller cannot learn the new row's Id from this call.
            string id = string.IsNullOrEmpty(item.Id) ? System.Guid.NewGuid().ToString() : item.Id;

            using var cmd = new SqliteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@UserId", userId);
            cmd.Parameters.AddWithValue("@Title", item.Title);
            cmd.Parameters.AddWithValue("@Username", item.Username);
            cmd.Parameters.AddWithValue("@CiphertextPassword", ciphertext);
            cmd.Parameters.AddWithValue("@Nonce", nonce);
            cmd.Parameters.AddWithValue("@Tag", tag);
            // Null Url, Category or Notes are stored as SQL NULL, which the item reader turns into
            // "", "General" and "".
            cmd.Parameters.AddWithValue("@Url", (object?)item.Url ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("@Category", (object?)item.Category ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("@Notes", (object?)item.Notes ?? System.DBNull.Value);
            // A default CreatedAt (DateTime.MinValue) is replaced with the current UTC time. On an
            // update the conflict clause ignores CreatedAt, so the first stored value stays.
            cmd.Parameters.AddWithValue("@CreatedAt", item.CreatedAt == default ? System.DateTime.UtcNow.ToString("o") : item.CreatedAt.ToString("o"));
            // UpdatedAt is always set to the current UTC time, whatever item.UpdatedAt holds.
            cmd.Parameters.AddWithValue("@UpdatedAt", System.DateTime.UtcNow.ToString("o"));

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Removes a vault item matching target item ID and owner user ID.
        /// </summary>
        public async Task DeleteItemForUserAsync(string userId, string itemId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Both Id and UserId must match, so a user's call cannot remove another user's item. A
            // pair that matches nothing deletes nothing and raises no error.
            const string sql = "DELETE FROM VaultItems WHERE Id = @Id AND UserId = @UserId;";
            using var cmd = new SqliteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@Id", itemId);
            cmd.Parameters.AddWithValue("@UserId", userId);

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
