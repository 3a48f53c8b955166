/*
 * Keeps its own copy of a 32-byte key and opens SQLite connections to the main database or to
 * other paths, each using the key as a hex password with pooling off. Every open probes for the
 * SQLite3MC version function and disposes the connection if the probe fails. Writable connections
 * to the main database are also set to WAL with full sync, foreign keys and a busy timeout.
 * Dispose zeroes the key, after which each open method throws ObjectDisposedException.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>
/// Wraps the SQLite3MC encryption provider. Fresh database creation refuses an existing file,
/// while opening writable connections never deletes, recreates, or migrates one implicitly.
/// </summary>
public sealed class EncryptedDatabase : IDisposable
{
    private readonly byte[] _key;
    private bool _disposed;

    public EncryptedDatabase(string databasePath, ReadOnlySpan<byte> key)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("The database key must contain 32 bytes.", nameof(key));
        }

        DatabasePath = System.IO.Path.GetFullPath(databasePath);
        // The key is copied into an owned array, so Dispose can zero it without touching the
        // caller's buffer.
        _key = key.ToArray();

        SQLitePCL.Batteries_V2.Init();
    }

    public string DatabasePath { get; }

    public void CreateNew()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (File.Exists(DatabasePath))
        {
            throw new IOException("The database already exists; creation never replaces it.");
        }

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DatabasePath)!);
        // ReadWriteCreate makes the file, and configuring it right away puts the new file in WAL
        // mode.
        using var connection = OpenAt(DatabasePath, SqliteOpenMode.ReadWriteCreate);
        ConfigureWritableConnection(connection);
    }

    public SqliteConnection OpenExisting()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!File.Exists(DatabasePath))
        {
            throw new FileNotFoundException("The encrypted database is missing.", DatabasePath);
        }

        var connection = OpenAt(DatabasePath, SqliteOpenMode.ReadWrite);
        try
        {
            ConfigureWritableConnection(connection);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    public SqliteConnection OpenReadOnly(string path)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return OpenAt(System.IO.Path.GetFullPath(path), SqliteOpenMode.ReadOnly);
    }

    internal SqliteConnection OpenBackupDestination(string path)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return OpenAt(System.IO.Path.GetFullPath(path), SqliteOpenMode.ReadWriteCreate);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Zeroing the key means no later open can run; the flag makes each open method throw
        // instead.
        CryptographicOperations.ZeroMemory(_key);
        _disposed = true;
    }

    private SqliteConnection OpenAt(string path, SqliteOpenMode mode)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Password = Convert.ToHexString(_key),
            Pooling = false
        };

        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // If the SQLite3MC function is missing, the call throws or returns a non-string;
            // either way the connection is disposed and the exception propagates.
            command.CommandText = "SELECT sqlite3mc_version()";
            if (command.ExecuteScalar() is not string)
            {
                throw new InvalidOperationException("The encrypted SQLite provider is unavailable.");
            }

            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private static void ConfigureWritableConnection(SqliteConnection connection)
    {
        using var enableWal = connection.CreateCommand();
        // journal_mode returns the resulting mode, so anything but wal means the switch failed.
        enableWal.CommandText = "PRAGMA journal_mode=WAL";
        if (!string.Equals((string?)enableWal.ExecuteScalar(), "wal", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("SQLite did not enter WAL mode.");
        }

        using var pragmas = connection.CreateCommand();
        pragmas.CommandText = """
            PRAGMA synchronous=FULL;
            PRAGMA foreign_keys=ON;
            PRAGMA temp_store=MEMORY;
            PRAGMA busy_timeout=5000;
            """;
        pragmas.ExecuteNonQuery();

        using var verify = connection.CreateCommand();
        verify.CommandText = "PRAGMA synchronous";
        if (Convert.ToInt32(verify.ExecuteScalar()) != 2)
        {
            throw new InvalidOperationException("SQLite did not enable synchronous=FULL.");
        }
    }
}
