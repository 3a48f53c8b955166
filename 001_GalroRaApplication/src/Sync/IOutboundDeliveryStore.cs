/*
 * Declares async storage for outbound deliveries, from staging a source with its payload through
 * claiming and finishing it at caller-supplied UTC times.
 */
namespace GalroRa.Application.Sync;

public interface IOutboundDeliveryStore
{
  Task<OutboundSource> ReadSourceAsync(Guid operationId, CancellationToken cancellationToken);
  Task StageAsync(OutboundSource source, OutboundPayload payload, CancellationToken cancellationToken);
  /// <summary>
  /// The claim is nullable, so callers must handle getting no claim back.
  /// </summary>
  Task<OutboundClaim?> ClaimNextAsync(DateTime nowUtc, CancellationToken cancellationToken);
  Task FinishAsync(OutboundClaim claim, OutboundDeliveryResult result, DateTime nowUtc, CancellationToken cancellationToken);
  Task<int> MarkInterruptedUnknownAsync(DateTime nowUtc, CancellationToken cancellationToken);
  Task<IReadOnlyList<OutboundClaim>> ListUnknownAsync(CancellationToken cancellationToken);
}
