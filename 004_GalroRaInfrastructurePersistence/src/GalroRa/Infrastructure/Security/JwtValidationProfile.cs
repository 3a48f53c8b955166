/*
 * Immutable settings for JWT validation: issuer, audience, claim names, allowed clock skew, and a
 * token type that defaults to "JWT".
 */
namespace GalroRa.Infrastructure.Security;

public sealed record JwtValidationProfile(
    string Issuer, string Audience, string TenantClaim, string StoreClaim, string TerminalClaim,
    string EmployeeClaim, TimeSpan ClockSkew, string TokenType = "JWT");
