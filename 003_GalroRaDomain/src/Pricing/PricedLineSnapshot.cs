/*
 * Immutable record of one priced line: the input's product, quantity, price and tax data, plus tax
 * basis and gross, subtotal, discount, tax and total amounts as long integers.
 */
namespace GalroRa.Domain.Pricing;

public sealed record PricedLineSnapshot(
    Guid ProductId,
    string Sku,
    string Description,
    string UnitCode,
    decimal Quantity,
    long UnitPriceMinor,
    string PriceVersion,
    decimal TaxRate,
    string TaxRuleVersion,
    TaxBasis TaxBasis,
    long GrossPriceMinor,
    long GrossDiscountMinor,
    long SubtotalMinor,
    long DiscountMinor,
    long TaxMinor,
    long TotalMinor);
