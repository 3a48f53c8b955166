namespace GalroRa.Infrastructure.Security;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using GalroRa.Application.Security;

public sealed class Rs256PreviewPolicyVerifier : ISignedConfigurationVerifier
{
    private readonly string _issuer;
    private readonly IReadOnlyDictionary<string, RSAParameters> _keys;
    public Rs256PreviewPolicyVerifier(string issuer, IReadOnlyDictionary<string, RSAParameters> keys)
    {
        if (string.IsNullOrWhiteSpace(issuer)) { throw new ArgumentException("Issuer required.", nameof(issuer)); }
        _issuer = issuer;
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
    }

    private static string? String(JsonElement value, string name)
        => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
    private static bool Int64(JsonElement value, string name, out long result)
    {
        result = 0;
        return value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out result);
    }
    private static bool IsNull(JsonElement value, string name)
        => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Null;
    /// <summary>
    /// A non-object fails, and All stops at the first repeated name under ordinal comparison.
    /// </summary>
    private static bool UniqueObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) { return false; }
        var names = new HashSet<string>(StringComparer.Ordinal);
        return value.EnumerateObject().All(property => names.Add(property.Name));
    }
    private static byte[] Decode(string segment)
    {
        // Only the base64url alphabet is allowed, so padded or standard base64 input is refused
        // before conversion.
        if (segment.Length == 0 || segment.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '_')))
        {
            throw new FormatException("Invalid base64url segment.");
        }
        var text = segment.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four, e.g. length 6 pads to 8; a length of 1 mod 4
        // still fails in FromBase64String.
        return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
    }
}
