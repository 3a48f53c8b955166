/*
 * Access outcome with a reason code; only the Available state allows opening.
 */
namespace GalroRa.Application.Navigation;

public sealed record ScreenAccessDecision(
    ScreenAccessState State,
    string ReasonCode,
    string? VerifiedReason = null)
{
    public bool CanOpen => State == ScreenAccessState.Available;
}
