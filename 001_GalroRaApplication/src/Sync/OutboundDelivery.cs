using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalroRa.Application.Sync;

/// <summary>
/// The committed local operation a delivery is staged for; compared as a record.
/// </summary>
public sealed record OutboundSource(Guid OperationId, Guid SaleId, Guid StoreId, Guid TerminalId, long LocalSequence);

public sealed record OutboundPayload(string ContractId, int SchemaVersion, string Json)
{
  /// <summary>
  /// Refuses a blank contract, a schema version below 1 or Json that is not an object; returns the
  /// upper-case hex SHA-256 of the UTF-8 Json.
  /// </summary>
  public string ValidateAndHash()
  {
    if (string.IsNullOrWhiteSpace(ContractId) || SchemaVersion < 1 || Json is null)
      throw new InvalidDataException("Outbound payload contract or schema is invalid.");
    try
    {
      using var document = JsonDocument.Parse(Json);
      if (document.RootElement.ValueKind != JsonValueKind.Object)
        throw new InvalidDataException("Outbound payload must be a JSON object.");
    }
    catch (JsonException exception) { throw new InvalidDataException("Outbound payload is not valid JSON.", exception); }
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Json)));
  }
}

public sealed record OutboundClaim(OutboundSource Source, Guid ClaimId, OutboundPayload Payload, string PayloadSha256, int AttemptCount);

public sealed record OutboundDeliveryResult(
  Guid OperationId,
  OutboundOutcome Outcome,
  long? ServerSequence,
  DateTime? ServerReceivedAtUtc,
  string? ReasonCode);
