/*
 * Prices a quote from a set of pricing rules and input lines, and returns an immutable snapshot
 * with per-line and order totals. Calculate checks the rules and lines, then rounds each line's
 * gross. It subtracts line discounts and spreads the order discount over the lines through
 * Allocate, in proportion to what each line still owes. It then derives each line's tax and total
 * by tax basis, sums them, checks that the sums reconcile, and rounds the total to the cash
 * increment. Every amount is a whole number of minor units held in a long.
 */
using System.Collections.Immutable;

namespace GalroRa.Domain.Pricing;

public enum TaxBasis
{
    Exclusive = 0,
    Inclusive = 1
}

/// <summary>
/// CashRoundingAdjustmentMinor is CashTotalMinor minus TotalMinor, so a negative value means the
/// cash total was rounded down.
/// </summary>
public sealed record PriceQuoteSnapshot(
    string PolicyVersion,
    string CurrencyCode,
    int MinorUnitDigits,
    TaxBasis TaxBasis,
    MidpointRounding RoundingMode,
    long CashRoundingIncrementMinor,
    ImmutableArray<PricedLineSnapshot> Lines,
    long SubtotalMinor,
    long DiscountMinor,
    long TaxMinor,
    long TotalMinor,
    long CashRoundingAdjustmentMinor,
    long CashTotalMinor);

public static class PriceQuoteCalculator
{
    public static PriceQuoteSnapshot Calculate(
        PricingRules rules,
        IReadOnlyList<PriceLineInput> lines,
        long orderDiscountMinor = 0)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(lines);
        // A failure of any rule check, including an empty line list, throws the same
        // ArgumentException, so callers cannot tell which condition failed.
        if (
            string.IsNullOrWhiteSpace(rules.PolicyVersion)
            || rules.PolicyVersion.Length > 128
            || rules.CurrencyCode.Length != 3
            || rules.CurrencyCode.Any(c => c is < 'A' or > 'Z')
            || rules.MinorUnitDigits is < 0 or > 3
            || !Enum.IsDefined(rules.TaxBasis)
            || !Enum.IsDefined(rules.RoundingMode)
            || rules.CashRoundingIncrementMinor < 1
            || lines.Count == 0
        )
        {
            throw new ArgumentException("Pricing rules are incomplete or invalid.");
        }
        if (orderDiscountMinor < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(orderDiscountMinor));
        }

        var gross = new long[lines.Count];
        var remaining = new long[lines.Count];
        long remainingSum = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (
                l.ProductId == Guid.Empty
                || string.IsNullOrWhiteSpace(l.Sku)
                || string.IsNullOrWhiteSpace(l.Description)
                || string.IsNullOrWhiteSpace(l.UnitCode)
                || string.IsNullOrWhiteSpace(l.PriceVersion)
                || string.IsNullOrWhiteSpace(l.TaxRuleVersion)
                || l.QuantityScale is < 0 or > 6
                || l.Quantity <= 0
                || decimal.Round(l.Quantity, l.QuantityScale) != l.Quantity
                || l.UnitPriceMinor < 0
                || l.TaxRate < 0
                || l.TaxRate > 1
                || l.LineDiscountMinor < 0
            )
            {
                throw new ArgumentException("Price line is incomplete or invalid.");
            }
            // The gross is unit price times quantity, rounded to a whole minor unit with the
            // policy mode: 199 × 1.5 = 298.5 gives 298 under ToEven and 299 under AwayFromZero.
            gross[i] = RoundMinor(l.UnitPriceMinor * l.Quantity, rules.RoundingMode);
            if (l.LineDiscountMinor > gross[i])
            {
                throw new ArgumentException("Line discount exceeds the price.");
            }
            remaining[i] = gross[i] - l.LineDiscountMinor;
            // remainingSum is the weight total that Allocate divides by, and the checked addition
            // throws OverflowException instead of wrapping.
            remainingSum = checked(remainingSum + remaining[i]);
        }
        // Allocate caps each share at its line's remaining amount, so the order discount can only
        // be placed in full when it does not exceed remainingSum.
        if (orderDiscountMinor > remainingSum)
        {
            throw new ArgumentException("Order discount exceeds the remaining price.");
        }
        long[] orderShares = Allocate(orderDiscountMinor, remaining, remainingSum);
        var priced = ImmutableArray.CreateBuilder<PricedLineSnapshot>(lines.Count);
        long subtotal = 0,
            discount = 0,
            tax = 0,
            total = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            long allocated = checked(l.LineDiscountMinor + orderShares[i]);
            // discountedGross is never negative, because the line discount is at most gross and
            // the order share is at most the remaining amount.
            long discountedGross = gross[i] - allocated;
            long net,
                discountSummary,
                lineTax,
                lineTotal;
            // Under Exclusive, net is the undiscounted gross and tax applies after the discount:
            // gross 1000, allocated 100 and rate 0.2 give tax 180 and total 1080.
            if (rules.TaxBasis == TaxBasis.Exclusive)
            {
                net = gross[i];
                discountSummary = allocated;
                lineTax = RoundMinor(discountedGross * l.TaxRate, rules.RoundingMode);
                lineTotal = checked(discountedGross + lineTax);
            }
            else
            {
                // Under Inclusive, prices already contain tax. Both the gross and the discounted
                // gross are stripped of tax, and tax is taken as the remainder so that net −
                // discount + tax equals discountedGross exactly: gross 1200, allocated 120 and
                // rate 0.2 give net 1000, noTax 900, discount 100, tax 180 and total 1080.
                net = RoundMinor(gross[i] / (1 + l.TaxRate), rules.RoundingMode);
                long noTax = RoundMinor(discountedGross / (1 + l.TaxRate), rules.RoundingMode);
                discountSummary = net - noTax;
                lineTax = discountedGross - noTax;
                lineTotal = discountedGross;
            }
            priced.Add(
                new PricedLineSnapshot(
                    l.ProductId,
                    l.Sku,
                    l.Description,
                    l.UnitCode,
                    l.Quantity,
                    l.UnitPriceMinor,
                    l.PriceVersion,
                    l.TaxRate,
                    l.TaxRuleVersion,
                    rules.TaxBasis,
                    gross[i],
                    allocated,
                    net,
                    discountSummary,
                    lineTax,
                    lineTotal
                )
            );
            subtotal = checked(subtotal + net);
            discount = checked(discount + discountSummary);
            tax = checked(tax + lineTax);
            total = checked(total + lineTotal);
        }
        // Each line already satisfies net − discount + tax = total under both bases, so this check
        // only fails if that per-line identity stops holding.
        if (checked(subtotal - discount + tax) != total)
        {
            throw new InvalidOperationException("Pricing totals failed to reconcile.");
        }
        // A total of 1047 with an increment of 5 gives 209.4, which rounds to 209, so the cash
        // total is 1045 and the adjustment is −2.
        long cash = RoundToIncrement(
            total,
            rules.CashRoundingIncrementMinor,
            rules.RoundingMode
        );
        return new PriceQuoteSnapshot(
            rules.PolicyVersion,
            rules.CurrencyCode,
            rules.MinorUnitDigits,
            rules.TaxBasis,
            rules.RoundingMode,
            rules.CashRoundingIncrementMinor,
            priced.MoveToImmutable(),
            subtotal,
            discount,
            tax,
            total,
            checked(cash - total),
            cash
        );
    }

    private static long RoundMinor(decimal value, MidpointRounding mode) =>
        (long)decimal.Round(value, 0, mode);

    private static long RoundToIncrement(long value, long increment, MidpointRounding mode) =>
        checked(
            RoundMinor((decimal)value / increment, mode)
            * increment
        );

    /// <summary>
    /// Splits amount by weight into whole units that add up exactly to amount. Each line first gets
    /// the floor of its exact share, then leftover units go one at a time to the largest fractional
    /// parts. For example, 10 over weights 1, 1, 1 gives 3, 3, 3 and then one extra unit to index
    /// 0, for 4, 3, 3.
    /// </summary>
    private static long[] Allocate(long amount, long[] weights, long sum)
    {
        var result = new long[weights.Length];
        // A zero amount returns all zeros early, which also avoids dividing by a zero sum when
        // every line is fully discounted.
        if (amount == 0)
        {
            return result;
        }
        var fractions = new decimal[weights.Length];
        long assigned = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            decimal exact = (decimal)amount * weights[i] / sum;
            result[i] = (long)decimal.Floor(exact);
            fractions[i] = exact - result[i];
            assigned += result[i];
        }
        // Ties on the fraction go to the lower index, so results are deterministic, and each line
        // gains at most one extra unit and never more than its weight.
        foreach (int i in Enumerable.Range(0, weights.Length).OrderByDescending(i => fractions[i]).ThenBy(i => i))
        {
            if (assigned == amount)
            {
                break;
            }
            if (result[i] < weights[i])
            {
                result[i]++;
                assigned++;
            }
        }
        // This guard fails only if the capped extra units could not cover the leftover amount.
        if (assigned != amount)
        {
            throw new InvalidOperationException("Discount allocation failed.");
        }
        return result;
    }
}
