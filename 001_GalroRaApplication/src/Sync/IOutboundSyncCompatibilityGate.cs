/*
 * Declares a cancellable async yes-or-no check on whether outbound sending may proceed.
 */
namespace GalroRa.Application.Sync;

public interface IOutboundSyncCompatibilityGate
{
  Task<bool> CanSendAsync(CancellationToken cancellationToken);
}
