/*
 * Immutable records for verified security data tied to a tenant, store and terminal scope: an
 * employee identity, an authorization snapshot with grants, features and offline limits, and a
 * terminal configuration with a cursor and preview settings.
 */
namespace GalroRa.Application.Security;

public sealed record TerminalScope(string TenantId, string StoreId, string TerminalId)
{
    /// <summary>
    /// Requires all three identifiers to be non-null and not whitespace-only.
    /// </summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(TenantId) && !string.IsNullOrWhiteSpace(StoreId) && !string.IsNullOrWhiteSpace(TerminalId);
}

public sealed record VerifiedEmployeeIdentity(TerminalScope Scope, string EmployeeId, string TokenId, DateTimeOffset ExpiresAtUtc);

public sealed record VerifiedAuthorizationSnapshot(
    TerminalScope Scope,
    string EmployeeId,
    string PolicyVersion,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlySet<string> Grants,
    IReadOnlySet<string> EnabledFeatures,
    TimeSpan OfflineGrace,
    TimeSpan? HardStopAfterGrace,
    bool AllowFlaggedBasicCash);

public sealed record VerifiedTerminalConfiguration(
    TerminalScope Scope,
    long Cursor,
    string RegistryVersion,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    System.Collections.Generic.IReadOnlyDictionary<string, object?> PreviewSettings);
