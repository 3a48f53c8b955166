/*
 * Immutable record of one line's pricing inputs: product, quantity and scale, long-integer price
 * and discount, tax rate, and version tags.
 */
namespace GalroRa.Domain.Pricing;

public sealed record PriceLineInput(
    Guid ProductId,
    string Sku,
    string Description,
    string UnitCode,
    int QuantityScale,
    decimal Quantity,
    long UnitPriceMinor,
    string PriceVersion,
    decimal TaxRate,
    string TaxRuleVersion,
    long LineDiscountMinor);
