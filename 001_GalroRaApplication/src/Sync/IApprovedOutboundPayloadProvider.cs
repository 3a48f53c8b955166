/*
 * Declares an async, cancellable step that turns an outbound source into a payload.
 */
namespace GalroRa.Application.Sync;

public interface IApprovedOutboundPayloadProvider
{
  Task<OutboundPayload> BuildAsync(OutboundSource source, CancellationToken cancellationToken);
}
