// Stand-in for Windows data protection (DPAPI), which these machines lack. It keeps the members
// WindowsDatabaseKeyStore calls: AES-GCM under a random per-user key held in a file only that user
// can read, created on first use, with the entropy bound as associated data.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceLength = 12;
    private const int TagLength = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var key = UserKey();
        try
        {
            var output = new byte[NonceLength + TagLength + userData.Length];
            RandomNumberGenerator.Fill(output.AsSpan(0, NonceLength));
            using var aes = new AesGcm(key, TagLength);
            aes.Encrypt(output.AsSpan(0, NonceLength), userData, output.AsSpan(NonceLength + TagLength),
                output.AsSpan(NonceLength, TagLength), optionalEntropy);
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceLength + TagLength) throw new CryptographicException("The protected data is malformed.");
        var key = UserKey();
        try
        {
            var plain = new byte[encryptedData.Length - NonceLength - TagLength];
            using var aes = new AesGcm(key, TagLength);
            // A wrong key or other entropy fails the tag check with a CryptographicException.
            aes.Decrypt(encryptedData.AsSpan(0, NonceLength), encryptedData.AsSpan(NonceLength + TagLength),
                encryptedData.AsSpan(NonceLength, TagLength), plain, optionalEntropy);
            return plain;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static byte[] UserKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "GalroRa");
        var path = Path.Combine(folder, "data-protection.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            // Written beside the final name and moved into place, so a reader never sees a partial key.
            var pending = path + "." + Guid.NewGuid().ToString("N");
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(pending, options))
            {
                stream.Write(RandomNumberGenerator.GetBytes(32));
                stream.Flush(flushToDisk: true);
            }
            try { File.Move(pending, path); }
            catch (IOException) when (File.Exists(path)) { File.Delete(pending); }
        }
        var key = File.ReadAllBytes(path);
        if (key.Length != 32) throw new CryptographicException("The user data protection key is invalid.");
        return key;
    }
}
