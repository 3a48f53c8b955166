/*
 * Immutable record of a versioned pricing policy: currency, minor-unit digits, tax basis, midpoint
 * rounding mode and cash rounding increment.
 */
namespace GalroRa.Domain.Pricing;

public sealed record PricingRules(
    string PolicyVersion,
    string CurrencyCode,
    int MinorUnitDigits,
    TaxBasis TaxBasis,
    MidpointRounding RoundingMode,
    long CashRoundingIncrementMinor);
