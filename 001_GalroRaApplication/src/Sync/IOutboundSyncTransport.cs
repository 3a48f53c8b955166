/*
 * Declares the transport for a claim: sending it, or looking up its delivery result.
 */
namespace GalroRa.Application.Sync;

public interface IOutboundSyncTransport
{
  Task<OutboundDeliveryResult> SendAsync(OutboundClaim claim, CancellationToken cancellationToken);
  Task<OutboundDeliveryResult> LookupAsync(OutboundClaim claim, CancellationToken cancellationToken);
}
