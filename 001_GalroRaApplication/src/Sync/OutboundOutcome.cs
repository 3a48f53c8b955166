/*
 * Lists five outbound outcomes; Accepted, being zero, is the enum's default value.
 */
namespace GalroRa.Application.Sync;

public enum OutboundOutcome
{
  Accepted,
  Rejected,
  Deferred,
  NotSent,
  OutcomeUnknown
}
