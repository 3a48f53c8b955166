/*
 * Grades the device clock after a restart from a saved checkpoint, or at runtime from monotonic
 * elapsed time.
 */
using GalroRa.Domain;

namespace GalroRa.Application.Security;

public static class ClockIntegrity
{
    /// <summary>
    /// Never returns Trusted: the result is Suspicious only if now plus tolerance falls before
    /// either checkpoint time, and Unknown otherwise.
    /// </summary>
    public static ClockState EvaluateAfterRestart(
        ClockCheckpoint checkpoint,
        DateTimeOffset nowUtc,
        TimeSpan tolerance) =>
        checkpoint is not null && tolerance >= TimeSpan.Zero && tolerance <= TimeSpan.FromMinutes(5) && (nowUtc + tolerance < checkpoint.LastObservedUtc || nowUtc + tolerance < checkpoint.LastTrustedServerUtc) ? ClockState.Suspicious : ClockState.Unknown;

    /// <summary>
    /// Trusted when now lies within tolerance of observedAt plus elapsed; negative elapsed or a
    /// tolerance outside zero to five minutes gives Unknown, and any other case is Suspicious.
    /// </summary>
    public static ClockState EvaluateRuntime(DateTimeOffset observedAtUtc, TimeSpan monotonicElapsed, DateTimeOffset nowUtc, TimeSpan tolerance) =>
        monotonicElapsed >= TimeSpan.Zero && tolerance >= TimeSpan.Zero && tolerance <= TimeSpan.FromMinutes(5) && (nowUtc - (observedAtUtc + monotonicElapsed)).Duration() <= tolerance ? ClockState.Trusted : monotonicElapsed < TimeSpan.Zero || tolerance < TimeSpan.Zero || tolerance > TimeSpan.FromMinutes(5) ? ClockState.Unknown : ClockState.Suspicious;
}
