// Stand-in for the terminal configuration backend that TerminalPreviewPolicyClient talks to, a
// server that commands terminals. It runs in process as the HttpMessageHandler of an HttpClient
// based at http://127.0.0.1/, answers the client's three routes, and publishes deliveries signed
// with its own RSA key in the envelope format Rs256PreviewPolicyVerifier reads.
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalroRa.Application.Security;

namespace GalroRa.Stubs;

public sealed class TerminalConfigurationBackend : HttpMessageHandler
{
    public const string RegistryVersion = "vc08-local-1";
    private readonly RSA _signingKey = RSA.Create(2048);
    private readonly Dictionary<string, Guid> _tokens = [];
    private readonly List<(Guid TerminalId, long Cursor, string Envelope, DateTimeOffset ExpiresAtUtc)> _deliveries = [];

    public string Issuer { get; } = "local-configuration-backend";
    public string KeyId { get; } = "local-" + Guid.NewGuid().ToString("N")[..8];
    public RSAParameters PublicKey => _signingKey.ExportParameters(false);
    public List<JsonElement> Receipts { get; } = [];

    /// <summary>Signs the settings for a scope and makes them the terminal's newest delivery.</summary>
    public string Publish(TerminalScope scope, long cursor, IReadOnlyDictionary<string, object?> settings,
        DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc)
    {
        var envelope = Sign(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["iss"] = Issuer, ["tenantId"] = scope.TenantId, ["storeId"] = scope.StoreId, ["terminalId"] = scope.TerminalId,
            ["cursor"] = cursor, ["registryVersion"] = RegistryVersion, ["iat"] = issuedAtUtc.ToUnixTimeSeconds(),
            ["exp"] = expiresAtUtc.ToUnixTimeSeconds(), ["settings"] = settings
        }));
        lock (_deliveries) _deliveries.Add((Guid.Parse(scope.TerminalId), cursor, envelope, expiresAtUtc));
        return envelope;
    }

    /// <summary>A compact RS256 JWS of the given payload under this backend's key.</summary>
    public string Sign(string payloadJson, string? keyId = null)
    {
        var header = Encode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = keyId ?? KeyId }));
        var unsigned = $"{header}.{Encode(Encoding.UTF8.GetBytes(payloadJson))}";
        return $"{unsigned}.{Encode(_signingKey.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))}";
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var segments = request.RequestUri!.AbsolutePath.Trim('/').Split('/');
        if (segments.Length < 4 || segments[0] != "v1" || segments[1] != "terminal" || !Guid.TryParse(segments[2], out var terminalId))
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        var route = string.Join('/', segments[3..]);
        if (request.Method == HttpMethod.Post && route == "sessions")
        {
            if (!ProofIsValid(request, null)) return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            var token = Encode(RandomNumberGenerator.GetBytes(32));
            lock (_tokens) _tokens[token] = terminalId;
            return JsonResponse(new { terminalId, accessToken = token });
        }
        var bearer = request.Headers.Authorization is { Scheme: "Bearer", Parameter: { } value } ? value : null;
        bool known;
        lock (_tokens) known = bearer is not null && _tokens.TryGetValue(bearer, out var owner) && owner == terminalId;
        if (!known || !ProofIsValid(request, bearer)) return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        if (request.Method == HttpMethod.Get && route == "configuration/latest")
        {
            var query = request.RequestUri.Query.TrimStart('?').Split('&').Select(x => x.Split('=', 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
            if (!query.TryGetValue("afterCursor", out var after) || !long.TryParse(after, out var afterCursor))
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            (Guid TerminalId, long Cursor, string Envelope, DateTimeOffset ExpiresAtUtc)? newest;
            lock (_deliveries) newest = _deliveries.Where(x => x.TerminalId == terminalId && x.Cursor > afterCursor).OrderBy(x => x.Cursor).Select(x => ((Guid, long, string, DateTimeOffset)?)x).LastOrDefault();
            return newest is { } delivery
                ? JsonResponse(new { cursor = delivery.Cursor, envelope = delivery.Envelope, expiresAtUtc = delivery.ExpiresAtUtc, registryVersion = RegistryVersion })
                : new HttpResponseMessage(HttpStatusCode.NoContent);
        }
        if (request.Method == HttpMethod.Post && route == "configuration/receipts")
        {
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            var receipt = body.RootElement;
            lock (Receipts) Receipts.Add(receipt.Clone());
            return JsonResponse(new
            {
                receiptId = receipt.GetProperty("receiptId").GetGuid(), cursor = receipt.GetProperty("cursor").GetInt64(),
                state = receipt.GetProperty("state").GetString(), evidenceLabel = "TerminalReportedDevelopmentPreview"
            });
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    /// <summary>
    /// Checks the DPoP proof: signed RS256 by the jwk in its header, for this method and URL, and
    /// bound to the access token by ath when one is presented.
    /// </summary>
    private static bool ProofIsValid(HttpRequestMessage request, string? accessToken)
    {
        if (!request.Headers.TryGetValues("DPoP", out var values) || values.SingleOrDefault() is not { } proof) return false;
        var parts = proof.Split('.');
        if (parts.Length != 3) return false;
        try
        {
            using var header = JsonDocument.Parse(Decode(parts[0]));
            using var payload = JsonDocument.Parse(Decode(parts[1]));
            var h = header.RootElement;
            var p = payload.RootElement;
            if (h.GetProperty("typ").GetString() != "dpop+jwt" || h.GetProperty("alg").GetString() != "RS256") return false;
            var jwk = h.GetProperty("jwk");
            using var key = RSA.Create(new RSAParameters { Modulus = Decode(jwk.GetProperty("n").GetString()!), Exponent = Decode(jwk.GetProperty("e").GetString()!) });
            if (!key.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return false;
            if (p.GetProperty("htm").GetString() != request.Method.Method || p.GetProperty("htu").GetString() != request.RequestUri!.GetLeftPart(UriPartial.Path)) return false;
            var ath = p.TryGetProperty("ath", out var claim) ? claim.GetString() : null;
            return ath == (accessToken is null ? null : Encode(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken))));
        }
        catch (Exception exception) when (exception is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or CryptographicException)
        {
            return false;
        }
    }

    private static HttpResponseMessage JsonResponse(object value) => new(HttpStatusCode.OK) { Content = JsonContent.Create(value) };

    private static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decode(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
    }
}
