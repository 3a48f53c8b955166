/*
 * Makes encrypted backups of the database through EncryptedDatabase connections and checks backup
 * files. CreateVerified copies into a uniquely named pending file, seals it into one file with no
 * WAL journal, runs Verify on it, and only then moves it to the requested path; the finally block
 * removes the pending file and its sidecars whether or not those steps succeeded. Verify hashes
 * the raw file, optionally compares that hash, then opens the file read-only under the same key
 * for integrity and foreign-key checks and reads the newest EF migration ID.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace GalroRa.Infrastructure.Persistence;

public sealed class EncryptedBackupService
{
    private readonly EncryptedDatabase _database;

    public EncryptedBackupService(EncryptedDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// SQLite Online Backup writes the destination pages natively. The temporary file is
    /// checkpointed and verified before it becomes visible at the final backup path.
    /// </summary>
    public VerifiedBackup CreateVerified(string backupPath)
    {
        // DatabasePath is also a full path and the comparison ignores case, so a relative or
        // differently cased spelling of the live database is still refused.
        var destination = System.IO.Path.GetFullPath(backupPath);
        if (string.Equals(destination, _database.DatabasePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("A backup needs a separate path.", nameof(backupPath));
        }

        // File.Move below also refuses an existing target, so an earlier backup is never
        // overwritten.
        if (File.Exists(destination))
        {
            throw new IOException("The backup already exists; it will not be replaced.");
        }

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination)!);

        // The random suffix keeps pending files apart: a destination x.db becomes x.db.pending-
        // followed by 32 hex digits.
        var pending = destination + ".pending-" + Guid.NewGuid().ToString("N");
        try
        {
            // Both connections are closed when this block ends, before the pending file is
            // reopened for finalizing.
            using (var source = _database.OpenExisting())
            using (var output = _database.OpenBackupDestination(pending))
            {
                source.BackupDatabase(output);
            }

            FinalizeStandaloneBackup(pending);
            // Verify runs on the pending path, so a backup that fails any check never appears at
            // the destination.
            var verified = Verify(pending);
            if (File.Exists(pending + "-wal") && new FileInfo(pending + "-wal").Length > 0)
            {
                throw new InvalidDataException("The backup has an uncheckpointed WAL sidecar.");
            }

            File.Move(pending, destination);
            // Verify returned the pending path, so the with expression puts in the final path; the
            // hash and size still hold because the move keeps the bytes.
            return verified with { Path = destination };
        }
        finally
        {
            if (File.Exists(pending))
            {
                File.Delete(pending);
            }

            // The sidecars belong to the pending file alone, so they go with it.
            if (File.Exists(pending + "-wal"))
            {
                File.Delete(pending + "-wal");
            }

            if (File.Exists(pending + "-shm"))
            {
                File.Delete(pending + "-shm");
            }
        }
    }

    /// <summary>
    /// Folds any WAL content into the main file, then switches the journal mode to DELETE, so the
    /// hashed file alone holds all the data.
    /// </summary>
    private void FinalizeStandaloneBackup(string path)
    {
        using var connection = _database.OpenBackupDestination(path);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
        using (var checkpoint = command.ExecuteReader())
        {
            // The first column of wal_checkpoint's row is the busy flag, and a nonzero value means
            // the checkpoint could not finish.
            if (checkpoint.Read() && checkpoint.GetInt32(0) != 0)
            {
                throw new InvalidDataException("The backup WAL checkpoint did not complete.");
            }
        }

        command.CommandText = "PRAGMA journal_mode=DELETE";
        // journal_mode returns the mode now in effect, so anything but delete means the switch was
        // refused.
        if (!string.Equals((string?)command.ExecuteScalar(), "delete", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The backup could not be sealed as a standalone file.");
        }
    }

    /// <summary>
    /// Verification cannot silently modernize an old backup. Integrity and foreign keys are
    /// checked under the exact database key, and the newest migration ID is reported.
    /// </summary>
    public VerifiedBackup Verify(string backupPath, string? expectedSha256 = null)
    {
        var path = System.IO.Path.GetFullPath(backupPath);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The encrypted backup is missing.", path);
        }

        // A non-empty -wal file means some data lives outside the file being hashed, so the backup
        // is rejected before hashing.
        if (File.Exists(path + "-wal") && new FileInfo(path + "-wal").Length > 0)
        {
            throw new InvalidDataException("The backup has an uncheckpointed WAL sidecar.");
        }

        string sha;
        using (var input = File.OpenRead(path))
        {
            // The hash covers the raw encrypted bytes as uppercase hex, which is why the
            // comparison with expectedSha256 ignores case.
            sha = Convert.ToHexString(SHA256.HashData(input));
        }

        if (expectedSha256 is not null
            && !string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The backup checksum does not match.");
        }

        using var connection = _database.OpenReadOnly(path);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        // integrity_check returns a single "ok" row when it finds no problems; ExecuteScalar reads
        // only the first row.
        if (!string.Equals((string?)command.ExecuteScalar(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The encrypted backup failed its integrity check.");
        }

        command.CommandText = "PRAGMA foreign_key_check";
        using (var violations = command.ExecuteReader())
        {
            // foreign_key_check returns one row per violation, so any row at all fails the backup.
            if (violations.Read())
            {
                throw new InvalidDataException("The encrypted backup has foreign-key violations.");
            }
        }

        command.CommandText = """
            SELECT name FROM sqlite_master
            WHERE type='table' AND name='__EFMigrationsHistory'
            """;
        string? schema = null;
        // A backup without the EF history table reports a null schema instead of failing.
        if (command.ExecuteScalar() is string)
        {
            // EF Core migration IDs begin with a timestamp, so descending text order puts the
            // newest first.
            command.CommandText = """
                SELECT MigrationId FROM __EFMigrationsHistory
                ORDER BY MigrationId DESC LIMIT 1
                """;
            schema = command.ExecuteScalar() as string;
        }

        return new VerifiedBackup(path, sha, new FileInfo(path).Length, DateTime.UtcNow, schema);
    }
}
