using System.Security.Cryptography;
using GalroRa.Infrastructure.Persistence;

namespace GalroRa.Tests;

/// <summary>
/// A fresh encrypted database in its own temp folder, migrated by EncryptedMigrationService.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    private TestDatabase(string folder, byte[] key)
    {
        Folder = folder;
        Key = key;
        Database = new EncryptedDatabase(Path.Combine(folder, "terminal.db"), key);
        Factory = new EncryptedDbContextFactory(Database);
        Backups = new EncryptedBackupService(Database);
    }

    public string Folder { get; }
    public byte[] Key { get; }
    public EncryptedDatabase Database { get; }
    public EncryptedDbContextFactory Factory { get; }
    public EncryptedBackupService Backups { get; }
    public VerifiedBackup? MigrationBackup { get; private set; }

    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galrora-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Creates the encrypted file; migrate is false to leave its schema empty.</summary>
    public static async Task<TestDatabase> CreateAsync(bool migrate = true)
    {
        var test = new TestDatabase(NewFolder(), RandomNumberGenerator.GetBytes(32));
        test.Database.CreateNew();
        if (migrate)
        {
            test.MigrationBackup = await new EncryptedMigrationService(test.Factory, test.Backups, test.Database)
                .MigrateExistingAsync(Path.Combine(test.Folder, "backups"));
        }
        return test;
    }

    public void Dispose()
    {
        Database.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
