/*
 * Applies pending Entity Framework migrations to an encrypted SQLite database that must already
 * exist. A verified backup is taken before any migration runs. Afterwards SQLite's integrity check
 * is run. When a migration or that check fails, the error is wrapped with the backup's path for
 * recovery.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

public sealed class EncryptedMigrationService
{
    private readonly EncryptedDbContextFactory contextFactory;

    private readonly EncryptedBackupService backups;

    private readonly EncryptedDatabase database;

    public EncryptedMigrationService(
        EncryptedDbContextFactory contextFactory,
        EncryptedBackupService backups,
        EncryptedDatabase database)
    {
        this.contextFactory = contextFactory;
        this.backups = backups;
        this.database = database;
    }
    /// <summary>
    /// Returns null when nothing was pending. Otherwise it returns the backup taken before
    /// migrating.
    /// </summary>
    public async Task<VerifiedBackup?> MigrateExistingAsync(
        string backupDirectory,
        CancellationToken cancellationToken = default)
    {
        // Migrating must not create a new database file.
        if (!File.Exists(database.DatabasePath))
            throw new FileNotFoundException("The encrypted database is missing; migration cannot create it.", database.DatabasePath);

        await using AppDbContext context = contextFactory.CreateDbContext();
        string[] pending = (await context.Database.GetPendingMigrationsAsync(cancellationToken)).ToArray();
        // With no migrations to apply, the existing database is still checked for integrity.
        if (pending.Length == 0)
        {
            VerifyDatabase();
            return null;
        }

        // A UTC timestamp plus a random GUID keeps the names of backups from separate runs apart.
        string candidatePath = Path.Combine(Path.GetFullPath(backupDirectory),
            $"pre-migration-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}.db");
        // The backup is made before migrating. If CreateVerified throws, the migration is not
        // attempted.
        VerifiedBackup backup = backups.CreateVerified(candidatePath);
        try
        {
            await context.Database.MigrateAsync(cancellationToken);
            VerifyDatabase();
            return backup;
        }
        catch (Exception exception)
        {
            // Failures in MigrateAsync or the post-migration check are wrapped together with the
            // backup path.
            throw new DatabaseMigrationException(backup.Path, exception);
        }
    }
    private void VerifyDatabase()
    {
        using SqliteConnection connection = database.OpenExisting();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        // SQLite returns a single "ok" row when the database is sound. Any other first result is
        // treated as corruption.
        if (!string.Equals((string?)command.ExecuteScalar(), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The migrated database failed its integrity check.");
    }
}

/// <summary>
/// Carries the path of the backup taken before a failed migration.
/// </summary>
public sealed class DatabaseMigrationException : Exception
{
    public DatabaseMigrationException(string verifiedBackupPath, Exception innerException)
        : base("Database migration failed. The original database was not replaced; recovery is required.", innerException)
    {
        VerifiedBackupPath = verifiedBackupPath;
    }

    public string VerifiedBackupPath { get; }
}
