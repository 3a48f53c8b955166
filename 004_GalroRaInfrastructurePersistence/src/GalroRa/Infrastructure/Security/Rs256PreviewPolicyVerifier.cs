/*
 * Checks configuration envelopes written as compact RS256 JWS and turns accepted ones into
 * VerifiedTerminalConfiguration. Validate splits the three segments, requires alg RS256, and looks
 * up the header's kid among the keys given at construction. It verifies the signature over the
 * first two segments before it reads any claim. It then checks issuer, scope, cursor and time
 * window, and flattens settings into scalar values. The listed parsing, format, crypto, argument
 * and invalid-operation exceptions all become null.
 */
namespace GalroRa.Infrastructure.Security;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using GalroRa.Application.Security;

public sealed class Rs256PreviewPolicyVerifier : ISignedConfigurationVerifier
{
    private readonly string _issuer;
    /// <summary>
    /// Public keys indexed by the kid value from the JWS header; an unknown kid yields null.
    /// </summary>
    private readonly IReadOnlyDictionary<string, RSAParameters> _keys;
    public Rs256PreviewPolicyVerifier(string issuer, IReadOnlyDictionary<string, RSAParameters> keys)
    {
        if (string.IsNullOrWhiteSpace(issuer)) { throw new ArgumentException("Issuer required.", nameof(issuer)); }
        _issuer = issuer;
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
    }

    /// <summary>
    /// Reads a compact RS256 JWS; any envelope that fails a check gives null, never an exception.
    /// </summary>
    public VerifiedTerminalConfiguration? Validate(
        ReadOnlyMemory<byte> envelope, TerminalScope expectedScope, long minimumCursor, DateTimeOffset nowUtc)
    {
        try
        {
            // Anything other than exactly three segments, such as "a.b" or "a.b.c.d", gives null.
            var parts = Encoding.UTF8.GetString(envelope.Span).Split('.');
            if (parts.Length != 3) { return null; }
            using var header = JsonDocument.Parse(Decode(parts[0]));
            if (!UniqueObject(header.RootElement) || String(header.RootElement, "alg") != "RS256"
                || String(header.RootElement, "kid") is not { } kid || !_keys.TryGetValue(kid, out var key))
            { return null; }
            // The signature is verified before the payload is parsed, so unsigned claims are never
            // inspected.
            using (var rsa = RSA.Create(key))
            {
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), Decode(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) { return null; }
            }
            using var payload = JsonDocument.Parse(Decode(parts[1]));
            var claims = payload.RootElement;
            // The cursor must be at least 1 and at least minimumCursor, with equality allowed, so
            // minimumCursor 7 accepts cursor 7. Settings must be an object with unique names.
            if (!UniqueObject(claims) || String(claims, "iss") != _issuer
                || String(claims, "tenantId") != expectedScope.TenantId || String(claims, "storeId") != expectedScope.StoreId
                || String(claims, "terminalId") != expectedScope.TerminalId
                || !Int64(claims, "cursor", out var cursor) || cursor < 1 || cursor < minimumCursor
                || String(claims, "registryVersion") is not { } registryVersion || string.IsNullOrWhiteSpace(registryVersion)
                || !Int64(claims, "iat", out var iat) || !Int64(claims, "exp", out var exp)
                || !claims.TryGetProperty("settings", out var settings) || !UniqueObject(settings))
            { return null; }
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(iat);
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(exp);
            // Accepted only while iat <= now < exp, so a now equal to exp is already expired.
            if (issuedAt > nowUtc || nowUtc >= expiresAt) { return null; }
            var values = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var property in settings.EnumerateObject())
            {
                var value = property.Value;
                // Whole numbers become long and others decimal, so 3 gives 3L and 2.5 gives 2.5m.
                // Arrays and objects throw FormatException, which yields null. No value is
                // overwritten because settings names were checked unique.
                values[property.Name] = value.ValueKind switch
                {
                    JsonValueKind.Null => null,
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number => value.TryGetInt64(out var whole) ? (object)whole : value.GetDecimal(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => throw new FormatException("Unsupported preview setting value.")
                };
            }
            return new VerifiedTerminalConfiguration(expectedScope, cursor, registryVersion, issuedAt, expiresAt, values);
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException
            or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the property is missing or not a JSON string.
    /// </summary>
    private static string? String(JsonElement value, string name)
        => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
    /// <summary>
    /// Fails for fractional or out-of-range numbers, leaving result at 0.
    /// </summary>
    private static bool Int64(JsonElement value, string name, out long result)
    {
        result = 0;
        return value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out result);
    }
    /// <summary>
    /// Checks only this object's own names, not nested ones, and returns false for non-objects.
    /// </summary>
    private static bool UniqueObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) { return false; }
        var names = new HashSet<string>(StringComparer.Ordinal);
        return value.EnumerateObject().All(property => names.Add(property.Name));
    }
    private static byte[] Decode(string segment)
    {
        // Only the unpadded base64url alphabet is allowed, so "=", "+", "/" and empty segments are
        // rejected.
        if (segment.Length == 0 || segment.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '_')))
        {
            throw new FormatException("Invalid base64url segment.");
        }
        var text = segment.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four, so length 6 becomes 8 with two "=". A length with remainder
        // 1 cannot be valid and fails with FormatException.
        return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
    }
}
