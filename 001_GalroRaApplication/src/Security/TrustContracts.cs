/*
 * Decides whether a terminal may perform an action, from the trust inputs gathered in
 * TrustContext. TrustEvaluator.Evaluate checks terminal status, then the signed snapshot, then
 * online identity. If the terminal is not online it checks local re-authentication and the clock,
 * and picks an offline mode from the grace windows. Grants and features are checked last, and
 * every refusal comes back as an AuthorizationDecision. The Unavailable adapters return a null
 * snapshot, an Unactivated status or a null identity.
 */
using GalroRa.Domain.Sales;

namespace GalroRa.Application.Security;

/// <summary>Immutable runtime trust inputs gathered before any domain action.</summary>
public sealed record TrustContext(
    TerminalStatus TerminalStatus,
    TerminalScope? Scope,
    VerifiedEmployeeIdentity? OnlineIdentity,
    VerifiedAuthorizationSnapshot? Snapshot,
    bool IsOnline,
    bool OfflineEmployeeAuthenticated,
    ClockState Clock,
    DateTimeOffset NowUtc);

/// <summary>Authorization result. Every refusal is represented by mode and reason, never an exception.</summary>
public sealed record AuthorizationDecision(
    bool Allowed,
    OperatingMode Mode,
    string ReasonCode);

/// <summary>
/// Evaluates trusted signed policy under the offline-trust machine.
/// Denials are total: invalid input fails closed instead of becoming SQL/PIN exceptions.
/// </summary>
public sealed class TrustEvaluator
{
    public AuthorizationDecision Evaluate(TrustContext context, string action, string? requiredFeature = null)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (string.IsNullOrWhiteSpace(action))
            return Deny(OperatingMode.RecoveryOnly, "ACTION_MISSING");
        // Revoked is tested before the general not-Active test, so a revoked terminal reports its
        // own reason rather than TERMINAL_NOT_ACTIVATED.
        if (context.TerminalStatus is TerminalStatus.Revoked)
            return Deny(OperatingMode.RecoveryOnly, "TERMINAL_REVOKED");
        if (context.TerminalStatus is not TerminalStatus.Active || context.Scope is not { IsComplete: true })
            return Deny(OperatingMode.RecoveryOnly, "TERMINAL_NOT_ACTIVATED");

        var snapshot = context.Snapshot;
        // The snapshot must match the terminal scope and have a sane time range and non-negative
        // delays. A null HardStopAfterGrace passes this check.
        if (snapshot is null || snapshot.Scope != context.Scope ||
            string.IsNullOrWhiteSpace(snapshot.EmployeeId) ||
            string.IsNullOrWhiteSpace(snapshot.PolicyVersion) ||
            snapshot.IssuedAtUtc > context.NowUtc ||
            snapshot.ExpiresAtUtc <= snapshot.IssuedAtUtc ||
            snapshot.OfflineGrace < TimeSpan.Zero ||
            snapshot.HardStopAfterGrace is { } hardStopDelay && hardStopDelay < TimeSpan.Zero)
            return Deny(OperatingMode.RecoveryOnly, "SIGNED_POLICY_UNAVAILABLE");

        var identity = context.OnlineIdentity;
        // Any failed term here leaves the terminal offline rather than denying it. An expired
        // token or snapshot therefore falls through to the offline checks below.
        var online = context.IsOnline
            && context.Clock == ClockState.Trusted
            && identity is not null
            && identity.Scope == context.Scope
            && identity.EmployeeId == snapshot.EmployeeId
            && !string.IsNullOrWhiteSpace(identity.TokenId)
            && identity.ExpiresAtUtc > context.NowUtc
            && snapshot.ExpiresAtUtc > context.NowUtc;

        var mode = OperatingMode.HardStop;
        if (online)
        {
            mode = OperatingMode.Online;
        }
        else
        {
            // Offline work needs local re-authentication and a Trusted clock. Unknown and
            // Suspicious clocks are refused in RecoveryOnly mode.
            if (!context.OfflineEmployeeAuthenticated)
                return Deny(OperatingMode.RecoveryOnly, "EMPLOYEE_REAUTH_REQUIRED");
            if (context.Clock == ClockState.Unknown)
                return Deny(OperatingMode.RecoveryOnly, "CLOCK_UNVERIFIED");
            if (context.Clock == ClockState.Suspicious)
                return Deny(OperatingMode.RecoveryOnly, "CLOCK_SUSPICIOUS");

            // Bounds are exclusive. For example, with expiry 10:00, grace 2h and
            // HardStopAfterGrace 1h: 11:00 gives OfflineGrace, 12:30 gives RestrictedCash, and
            // 13:00 gives HardStop. With no HardStopAfterGrace, the mode goes straight from
            // OfflineGrace to HardStop at 12:00.
            if (context.NowUtc < snapshot.ExpiresAtUtc + snapshot.OfflineGrace)
                mode = OperatingMode.OfflineGrace;
            else if (snapshot.HardStopAfterGrace is { } after &&
                     context.NowUtc < snapshot.ExpiresAtUtc + snapshot.OfflineGrace + after)
                mode = OperatingMode.RestrictedCash;
            else
                mode = OperatingMode.HardStop;
        }

        if (mode == OperatingMode.HardStop)
            return Deny(mode, "OFFLINE_HARD_STOP");
        if (mode == OperatingMode.RestrictedCash)
        {
            // RestrictedCash permits only "sale.create.cash", and only when the snapshot allows
            // flagged basic cash. The action still needs its grant below.
            if (action != "sale.create.cash" || !snapshot.AllowFlaggedBasicCash)
                return Deny(mode, "RESTRICTED_OPERATION");
        }
        // Denials from here on carry the computed mode, not RecoveryOnly, so callers can see how
        // degraded the terminal is.
        if (!snapshot.Grants.Contains(action))
            return Deny(mode, "GRANT_MISSING");
        // A null requiredFeature skips the feature check entirely.
        if (requiredFeature is not null && !snapshot.EnabledFeatures.Contains(requiredFeature))
            return Deny(mode, "FEATURE_DISABLED");

        return new AuthorizationDecision(true, mode, "ALLOWED");
    }

    private static AuthorizationDecision Deny(OperatingMode mode, string reason)
        => new(false, mode, reason);
}

/// <summary>No-op defaults that verify nothing until real security adapters are supplied.</summary>
public sealed class UnavailableTrustContracts : ISignedSnapshotVerifier, ITerminalActivationClient
{
    /// <summary>
    /// Every envelope yields a null snapshot, which Evaluate denies as SIGNED_POLICY_UNAVAILABLE.
    /// </summary>
    public VerifiedAuthorizationSnapshot? Validate(ReadOnlyMemory<byte> envelope, TerminalScope expectedScope, DateTimeOffset nowUtc)
        => null;

    public Task<TerminalStatus> GetStatusAsync(TerminalScope scope, CancellationToken cancellationToken)
        => Task.FromResult(TerminalStatus.Unactivated);
}

public sealed class UnavailableTokenValidator : ITokenValidator
{
    public VerifiedEmployeeIdentity? Validate(string token, TerminalScope expectedScope, DateTimeOffset nowUtc)
        => null;
}
