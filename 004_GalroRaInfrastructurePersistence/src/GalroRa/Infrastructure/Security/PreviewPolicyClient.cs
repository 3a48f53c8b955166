/*
 * A terminal-side client for an HTTPS backend (or HTTP on loopback) that opens sessions, fetches
 * the newest configuration delivery after a cursor, and posts receipts for it. Each request
 * carries a DPoP proof signed with the device RSA key. Authenticated requests also bind that proof
 * to the bearer token through its SHA-256 hash. Every authenticated call first opens a fresh
 * session, so LatestAsync and ReceiptAsync each cost two round trips. All response bodies go
 * through a 64 KiB bounded reader that rejects malformed JSON, nesting deeper than 12 and
 * duplicate property names before any field is checked.
 */
namespace GalroRa.Infrastructure.Security;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// LatestAsync accepts a delivery only if Cursor is above the requested cursor, Envelope is
/// non-empty and at most 32,768 UTF-8 bytes, and RegistryVersion equals one fixed value.
/// </summary>
public sealed record PreviewPolicyDelivery(
    long Cursor, string Envelope, DateTimeOffset ExpiresAtUtc, string RegistryVersion);
/// <summary>
/// ReceiptAsync requires the backend to echo back all three fields unchanged.
/// </summary>
public sealed record PreviewPolicyReceipt(Guid ReceiptId, long Cursor, string State);

public sealed class TerminalPreviewPolicyClient
{
    private readonly HttpClient _http;
    private readonly RSA _deviceKey;
    private readonly Guid _terminalId;
    /// <summary>
    /// Serializes every use of the shared device key, both exporting its public parameters and
    /// signing, because Proof may run on several requests at once.
    /// </summary>
    private readonly object _keyLock = new();
    private readonly TimeProvider _clock;

    public TerminalPreviewPolicyClient(HttpClient http, RSA deviceKey, Guid terminalId, TimeProvider? clock = null)
    {
        _http = http; _deviceKey = deviceKey; _terminalId = terminalId;
        _clock = clock ?? TimeProvider.System;
        if (terminalId == Guid.Empty
            || http.BaseAddress is not { } baseAddress
            || (baseAddress.Scheme != Uri.UriSchemeHttps
                && (baseAddress.Scheme != Uri.UriSchemeHttp || !baseAddress.IsLoopback)))
        { throw new ArgumentException("A terminal ID and HTTPS or local HTTP backend are required."); }
    }

    public async Task<PreviewPolicyDelivery?> LatestAsync(long afterCursor, CancellationToken ct = default)
    {
        // A negative cursor is rejected, and 0 asks for any delivery at all.
        if (afterCursor < 0) { throw new ArgumentOutOfRangeException(nameof(afterCursor)); }
        using var request = await AuthenticatedRequestAsync(
            HttpMethod.Get, $"/v1/terminal/{_terminalId:D}/configuration/latest?afterCursor={afterCursor}", ct);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 204 response means nothing newer exists, so it returns null before the success check.
        if (response.StatusCode == HttpStatusCode.NoContent) { return null; }
        response.EnsureSuccessStatusCode();
        using var payload = await BoundedJsonAsync(response, ct);
        // Web defaults match the camelCase JSON names to the record's properties without regard to
        // case.
        var delivery = JsonSerializer.Deserialize<PreviewPolicyDelivery>(payload.RootElement, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The cursor must strictly advance, so with afterCursor 5 a delivery at cursor 5 throws
        // rather than being returned again.
        if (delivery is null || delivery.Cursor <= afterCursor || string.IsNullOrEmpty(delivery.Envelope)
            || Encoding.UTF8.GetByteCount(delivery.Envelope) > 32_768
            || delivery.RegistryVersion != "vc08-local-1")
        { throw new InvalidDataException("The preview delivery response is invalid."); }
        return delivery;
    }

    public async Task ReceiptAsync(PreviewPolicyReceipt receipt, CancellationToken ct = default)
    {
        using var request = await AuthenticatedRequestAsync(
            HttpMethod.Post, $"/v1/terminal/{_terminalId:D}/configuration/receipts", ct);
        request.Content = JsonContent.Create(receipt);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var payload = await BoundedJsonAsync(response, ct);
        var body = payload.RootElement;
        // The backend must echo each receipt field exactly and add a fixed evidence label. A
        // missing property throws from GetProperty instead of InvalidDataException.
        if (body.GetProperty("receiptId").GetGuid() != receipt.ReceiptId
            || body.GetProperty("cursor").GetInt64() != receipt.Cursor
            || body.GetProperty("state").GetString() != receipt.State
            || body.GetProperty("evidenceLabel").GetString() != "TerminalReportedDevelopmentPreview")
        { throw new InvalidDataException("The backend did not acknowledge this preview receipt."); }
    }

    private static async Task<JsonDocument> BoundedJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        const int maxBytes = 64 * 1024;
        // Checks the declared length early. When no Content-Length header is sent, the running
        // check in the loop is the only bound.
        if (response.Content.Headers.ContentLength is > maxBytes) { throw new InvalidDataException("Preview response exceeded its bound."); }
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var bytes = new MemoryStream();
        var buffer = new byte[4096]; int count;
        while ((count = await stream.ReadAsync(buffer, ct)) != 0)
        {
            // The bound is 65,536 bytes, so sixteen full 4 KiB reads reach it exactly and any
            // further byte throws.
            if (bytes.Length + count > maxBytes) { throw new InvalidDataException("Preview response exceeded its bound."); }
            bytes.Write(buffer, 0, count);
        }
        JsonDocument document;
        // Parse failures, including nesting deeper than 12, surface as InvalidDataException like
        // every other rejection here.
        try { document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 12 }); }
        catch (JsonException) { throw new InvalidDataException("Malformed preview response."); }
        // The document is disposed if the duplicate check throws, since the caller never receives
        // it.
        try { Unique(document.RootElement); return document; }
        catch { document.Dispose(); throw; }
    }

    /// <summary>
    /// JsonDocument itself accepts repeated names. This walks every nested object and array and
    /// compares names ordinally, so "id" and "Id" count as distinct.
    /// </summary>
    private static void Unique(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) { throw new InvalidDataException("Duplicate preview response field."); }
                Unique(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var value in element.EnumerateArray()) { Unique(value); }
        }
    }

    /// <summary>
    /// Exposes the same proof builder for requests this class does not send itself.
    /// </summary>
    public string ProofFor(HttpMethod method, Uri absoluteUrl, string? accessToken) => Proof(method, absoluteUrl, accessToken);

    private async Task<HttpRequestMessage> AuthenticatedRequestAsync(HttpMethod method, string path, CancellationToken ct)
    {
        // A new session token is requested for every call rather than cached.
        var token = await SessionAsync(ct);
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The proof's htu is built from the base address joined with the relative path, so it
        // matches the URL that will actually be sent.
        request.Headers.TryAddWithoutValidation("DPoP", Proof(method, new Uri(_http.BaseAddress!, request.RequestUri), token));
        return request;
    }

    public async Task<string> SessionAsync(CancellationToken ct = default)
    {
        // The session request has no bearer token, so its proof carries no ath claim.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/v1/terminal/{_terminalId:D}/sessions");
        request.Headers.TryAddWithoutValidation("DPoP", Proof(HttpMethod.Post, new Uri(_http.BaseAddress!, request.RequestUri), null)); using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var payload = await BoundedJsonAsync(response, ct);
        // Rejects a session issued for any terminal other than this one.
        if (payload.RootElement.GetProperty("terminalId").GetGuid() != _terminalId)
        { throw new InvalidDataException("The session belongs to another terminal."); }
        var token = payload.RootElement.GetProperty("accessToken").GetString();
        // The token must be non-blank and at most 16,384 characters.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 16_384)
        { throw new InvalidDataException("No bounded terminal access token was returned."); }
        return token;
    }

    private string Proof(HttpMethod method, Uri absoluteUrl, string? token)
    {
        RSAParameters parameters;
        lock (_keyLock) { parameters = _deviceKey.ExportParameters(false); }
        var header = JsonSerializer.SerializeToUtf8Bytes(new
        {
            typ = "dpop+jwt", alg = "RS256",
            jwk = new { kty = "RSA", n = Encode(parameters.Modulus!), e = Encode(parameters.Exponent!) }
        });
        // Query and fragment are dropped from htu by GetLeftPart(Path). iat is in Unix seconds,
        // jti is a fresh GUID per proof, and ath is the base64url SHA-256 of the token's ASCII
        // bytes.
        var values = new Dictionary<string, object?>
        {
            ["htm"] = method.Method,
            ["htu"] = absoluteUrl.GetLeftPart(UriPartial.Path),
            ["iat"] = _clock.GetUtcNow().ToUnixTimeSeconds(),
            ["jti"] = Guid.NewGuid().ToString("N"),
            ["ath"] = token is null ? null : Encode(SHA256.HashData(Encoding.ASCII.GetBytes(token)))
        };
        // Null entries are filtered out so that a session proof omits ath entirely rather than
        // sending it as null.
        var payload = JsonSerializer.SerializeToUtf8Bytes(values.Where(x => x.Value is not null)
            .ToDictionary(x => x.Key, x => x.Value));
        var unsigned = $"{Encode(header)}.{Encode(payload)}";
        byte[] signature;
        lock (_keyLock)
        {
            signature = _deviceKey.SignData(Encoding.ASCII.GetBytes(unsigned),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        return $"{unsigned}.{Encode(signature)}";
    }

    /// <summary>
    /// Base64url without padding: "=" is trimmed, "+" becomes "-" and "/" becomes "_".
    /// </summary>
    private static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
