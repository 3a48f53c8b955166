/*
 * Wraps a 32-byte database key under a passphrase and unwraps it again. Seal draws a random salt
 * and nonce and derives an AES-GCM key from the passphrase through DeriveKey. It encrypts with
 * fixed associated data and packs magic, version, salt, nonce, tag and ciphertext into one buffer.
 * Unseal checks that header and length, slices the same offsets back out and decrypts. Both paths
 * validate the passphrase first and zero the derived key when done.
 */
using System.Security.Cryptography;
using System.Text;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>
/// Password-protects the database key.
/// PBKDF2-HMAC-SHA-256 at 600k iterations derives the wrapping key.
/// </summary>
public static class RecoveryKeyEnvelope
{
    private static readonly byte[] Magic = "VDRK"u8.ToArray();
    private const byte Version = 1;
    private const int Iterations = 600_000;
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int KeyLength = 32;
    /// <summary>
    /// 4 + 1 + 16 + 12 + 16 + 32 = 81 bytes, so the salt starts at offset 5, the nonce at 21, the
    /// tag at 33 and the ciphertext at 49.
    /// </summary>
    private const int EnvelopeLength = 4 + 1 + SaltLength + NonceLength + TagLength + KeyLength;
    /// <summary>
    /// These bytes are authenticated but not encrypted, so decryption fails for an envelope sealed
    /// with different associated data.
    /// </summary>
    private static readonly byte[] AssociatedData = "GalroRa recovery key v1"u8.ToArray();

    public static byte[] Seal(ReadOnlySpan<byte> databaseKey, string recoveryPassphrase)
    {
        if (databaseKey.Length != KeyLength) throw new ArgumentException("The database key must contain 32 bytes.", nameof(databaseKey));
        ValidatePassphrase(recoveryPassphrase);
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var key = DeriveKey(recoveryPassphrase, salt);
        var cipher = new byte[KeyLength]; var tag = new byte[TagLength];
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Encrypt(nonce, databaseKey, cipher, tag, AssociatedData);
            // The write order here must match the slices in Unseal.
            var envelope = new byte[EnvelopeLength];
            Magic.CopyTo(envelope, 0); envelope[4] = Version;
            salt.CopyTo(envelope, 5); nonce.CopyTo(envelope, 5 + SaltLength);
            tag.CopyTo(envelope, 5 + SaltLength + NonceLength);
            cipher.CopyTo(envelope, 5 + SaltLength + NonceLength + TagLength);
            return envelope;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static byte[] Unseal(ReadOnlySpan<byte> envelope, string recoveryPassphrase)
    {
        ValidatePassphrase(recoveryPassphrase);
        // The envelope must identify itself before PBKDF2 is spent on arbitrary input.
        if (envelope.Length != EnvelopeLength || !envelope[..4].SequenceEqual(Magic) || envelope[4] != Version)
            throw new InvalidDataException("Unsupported recovery envelope format.");
        var salt = envelope.Slice(5, SaltLength);
        var nonce = envelope.Slice(5 + SaltLength, NonceLength);
        var tag = envelope.Slice(5 + SaltLength + NonceLength, TagLength);
        var cipher = envelope.Slice(5 + SaltLength + NonceLength + TagLength, KeyLength);
        var key = DeriveKey(recoveryPassphrase, salt); var databaseKey = new byte[KeyLength];
        try
        {
            using var aes = new AesGcm(key, TagLength);
            // Decrypt throws on a wrong passphrase or on any altered salt, nonce, tag or
            // ciphertext byte, because each of these ends in a tag mismatch.
            aes.Decrypt(nonce, cipher, tag, databaseKey, AssociatedData);
            return databaseKey;
        }
        catch
        {
            // Clears any partial plaintext before rethrowing so the failed call leaves no key
            // bytes in the buffer.
            CryptographicOperations.ZeroMemory(databaseKey); throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static byte[] DeriveKey(string passphrase, ReadOnlySpan<byte> salt)
    {
        var passphraseBytes = Encoding.UTF8.GetBytes(passphrase);
        try { return Rfc2898DeriveBytes.Pbkdf2(passphraseBytes, salt, Iterations, HashAlgorithmName.SHA256, KeyLength); }
        finally { CryptographicOperations.ZeroMemory(passphraseBytes); }
    }

    private static void ValidatePassphrase(string passphrase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        // The limit counts UTF-8 bytes, not characters: 16 ASCII characters pass, and so do 8
        // characters that each encode to two bytes.
        if (Encoding.UTF8.GetByteCount(passphrase) < 16) throw new ArgumentException("The recovery passphrase is too short.", nameof(passphrase));
    }
}
