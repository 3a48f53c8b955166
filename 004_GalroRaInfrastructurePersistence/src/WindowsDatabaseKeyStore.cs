/*
 * Keeps one 32-byte database key in a file encrypted with Windows DPAPI for the current user, and
 * moves it to and from a passphrase-sealed recovery envelope. CreateNew and ImportNew write the
 * key through SaveNew only when no file exists yet, and ExportRecovery reseals what LoadExisting
 * decrypts. Temporary key copies are zeroed in finally blocks, while LoadExisting hands its array
 * to the caller to clear.
 */
using System.Security.Cryptography;

namespace GalroRa.Infrastructure.Persistence;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsDatabaseKeyStore
{
    // Stable entropy; never secret and never user-provided.
    private static readonly byte[] Entropy = "GalroRa encrypted SQLite key v1"u8.ToArray();
    private readonly string _path;

    public WindowsDatabaseKeyStore(string path) => _path = Path.GetFullPath(path);

    public byte[] CreateNew(string recoveryPassphrase)
    {
        if (File.Exists(_path)) throw new IOException("The local key already exists; it will not be replaced.");
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            // The envelope is sealed before the key file is written, so a failed seal leaves no
            // file behind.
            var recovery = RecoveryKeyEnvelope.Seal(key, recoveryPassphrase);
            SaveNew(key);
            return recovery;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public byte[] LoadExisting()
    {
        // Decryption fails unless run as the same Windows user that wrote the file; a result of
        // the wrong size is zeroed before throwing.
        var key = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
        if (key.Length != 32) { CryptographicOperations.ZeroMemory(key); throw new CryptographicException("The local database key has an invalid size."); }
        return key;
    }

    public byte[] ExportRecovery(string recoveryPassphrase)
    {
        var key = LoadExisting();
        try { return RecoveryKeyEnvelope.Seal(key, recoveryPassphrase); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public void ImportNew(ReadOnlySpan<byte> envelope, string recoveryPassphrase)
    {
        if (File.Exists(_path)) throw new IOException("The local key already exists; import will not replace it.");
        var key = RecoveryKeyEnvelope.Unseal(envelope, recoveryPassphrase);
        try { SaveNew(key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private void SaveNew(ReadOnlySpan<byte> key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var raw = key.ToArray();
        byte[] encrypted;
        try { encrypted = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(raw); }
        try
        {
            // CreateNew mode makes the write fail if another process created the file after the
            // earlier existence check.
            using var stream = new FileStream(_path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(encrypted);
            stream.Flush(flushToDisk: true);
        }
        finally { CryptographicOperations.ZeroMemory(encrypted); }
    }
}
