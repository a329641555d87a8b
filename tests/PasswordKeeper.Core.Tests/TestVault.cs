using System;
using System.IO;
using Microsoft.Data.Sqlite;
using PasswordKeeper.Core.Security;
using PasswordKeeper.Core.Services;
using PasswordKeeper.Core.Storage;

namespace PasswordKeeper.Core.Tests;

/// <summary>
/// The library's classes joined as a caller joins them, on a vault file in a fresh temp folder.
/// </summary>
public sealed class TestVault : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "pk-tests-" + Guid.NewGuid().ToString("N"));
    public string FilePath => Path.Combine(Folder, "vault.db");
    public VaultRepository Repository { get; }
    public EncryptionService Encryption { get; } = new EncryptionService();
    public TotpService Totp { get; } = new TotpService();
    public VaultManager Manager { get; }

    public TestVault()
    {
        Repository = new VaultRepository(FilePath);
        Manager = new VaultManager(Repository, Encryption, Totp, new EmailNotifier());
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
