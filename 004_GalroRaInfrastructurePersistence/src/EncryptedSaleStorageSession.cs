/*
 * Opens an existing encrypted sale database and exposes a context factory and backup service for
 * it, without creating or migrating anything. OpenReadyAsync requires both the database and its
 * protected key file to exist. It loads the key, runs SQLite integrity and foreign-key checks and
 * refuses a schema with pending migrations. Only then does it return a session, which owns the
 * EncryptedDatabase until Dispose.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>One verified encrypted sale database plus its context and backup services.</summary>
[SupportedOSPlatform("windows")]
public sealed class EncryptedSaleStorageSession : IDisposable
{
    private readonly EncryptedDatabase _database;

    /// <summary>
    /// Private, so sessions come only from OpenReadyAsync after its checks.
    /// </summary>
    private EncryptedSaleStorageSession(EncryptedDatabase database)
    {
        _database = database;
        ContextFactory = new EncryptedDbContextFactory(database);
        Backups = new EncryptedBackupService(database);
    }

    public EncryptedDbContextFactory ContextFactory { get; }
    public EncryptedBackupService Backups { get; }

    /// <summary>Opens an existing database but never provisions or migrates automatically.</summary>
    public static async Task<EncryptedSaleStorageSession> OpenReadyAsync(
        string databasePath,
        string protectedKeyPath,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(databasePath)) throw new FileNotFoundException(
            "The encrypted sale database has not been provisioned.", databasePath);
        if (!File.Exists(protectedKeyPath)) throw new FileNotFoundException(
            "The protected sale database key is missing.", protectedKeyPath);
        // The key bytes are wiped in the finally block on success and failure alike.
        var key = new WindowsDatabaseKeyStore(protectedKeyPath).LoadExisting();
        EncryptedDatabase? database = null;
        try
        {
            database = new EncryptedDatabase(databasePath, key);
            using (var connection = database.OpenExisting())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA integrity_check";
                // integrity_check reports the single value "ok" when no problems are found.
                // Anything else aborts the open.
                if (!string.Equals((string?)command.ExecuteScalar(), "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The encrypted sale database failed integrity_check.");
                command.CommandText = "PRAGMA foreign_key_check";
                // foreign_key_check returns one row per violation, so any row at all means
                // failure.
                using var reader = command.ExecuteReader();
                if (reader.Read()) throw new InvalidDataException(
                    "The encrypted sale database has foreign-key violations.");
            }
            var session = new EncryptedSaleStorageSession(database);
            await using var context = session.ContextFactory.CreateDbContext();
            // Pending migrations are an error here rather than applied, so migration stays a
            // separate, backed-up step.
            if ((await context.Database.GetPendingMigrationsAsync(cancellationToken)).Any())
                throw new InvalidOperationException(
                    "The encrypted sale database requires a backed-up schema migration.");
            return session;
        }
        catch
        {
            // On any failure the partly opened database is disposed before rethrowing, so the
            // caller never holds it.
            database?.Dispose();
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public void Dispose() => _database.Dispose();
}
