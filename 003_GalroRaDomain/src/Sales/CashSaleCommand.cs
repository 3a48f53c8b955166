/*
 * Checks a cash sale draft before it is accepted, throwing on the first rule that fails instead of
 * returning a result. SaleAmounts checks that one set of minor-unit amounts balances.
 * CashSaleDraft.Validate applies that check to the sale and to every line, and compares any line
 * price snapshot with the line's own amounts. It then requires the line sums to equal the sale
 * totals and the cash tendered to balance against the change due.
 */
using GalroRa.Domain.Pricing;

namespace GalroRa.Domain.Sales;

public sealed record SaleAmounts(long SubtotalMinor, long DiscountMinor, long TaxMinor, long TotalMinor)
{
    public void Validate()
    {
        // The discount may equal the subtotal but not exceed it, so the discounted base is never
        // negative.
        if (SubtotalMinor < 0 || DiscountMinor < 0 || DiscountMinor > SubtotalMinor || TaxMinor < 0 || TotalMinor < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(TotalMinor), "Sale amounts cannot be negative.");
        }
        checked
        {
            // Example: subtotal 1000, discount 100 and tax 90 balance only with total 990; checked
            // makes an overflowing sum throw OverflowException instead of wrapping.
            if ((SubtotalMinor - DiscountMinor) + TaxMinor != TotalMinor)
            {
                throw new ArgumentException("Sale amounts do not balance.");
            }
        }
    }
}

public sealed record CashSaleLineDraft(
    Guid ProductId,
    string Sku,
    string Description,
    decimal Quantity,
    long UnitPriceMinor,
    SaleAmounts Amounts,
    PricedLineSnapshot? PriceSnapshot = null);

public sealed record CashSaleDraft(
    Guid RequestId,
    Guid StoreId,
    Guid TerminalId,
    Guid EmployeeId,
    Guid ShiftId,
    string CurrencyCode,
    string PolicyVersion,
    string ReceiptLanguage,
    IReadOnlyList<CashSaleLineDraft> Lines,
    SaleAmounts Amounts,
    long CashTenderedMinor,
    long ChangeDueMinor)
{
    public void Validate()
    {
        if (RequestId == Guid.Empty || StoreId == Guid.Empty || TerminalId == Guid.Empty || EmployeeId == Guid.Empty || ShiftId == Guid.Empty)
        {
            throw new ArgumentException("All sale and actor identifiers are required.");
        }
        // Only the ASCII letters A to Z pass, so "usd" or "US" is rejected.
        if (CurrencyCode.Length != 3 || CurrencyCode.Any(c => c is < 'A' or > 'Z'))
        {
            throw new ArgumentException("Currency must be a three-letter uppercase code.");
        }
        if (string.IsNullOrWhiteSpace(PolicyVersion) || PolicyVersion.Length > 128
            || string.IsNullOrWhiteSpace(ReceiptLanguage) || ReceiptLanguage.Length > 32)
        {
            throw new ArgumentException("A policy version and receipt language are required.");
        }
        if (Lines.Count == 0)
        {
            throw new ArgumentException("A cash sale needs at least one line.");
        }
        // The sale totals must balance on their own before they are compared with the line sums.
        Amounts.Validate();

        long subtotal = 0;
        long discount = 0;
        long tax = 0;
        long total = 0;
        foreach (var line in Lines)
        {
            if (line.ProductId == Guid.Empty || string.IsNullOrWhiteSpace(line.Sku) || line.Sku.Length > 128
                || string.IsNullOrWhiteSpace(line.Description) || line.Description.Length > 512
                || line.Quantity <= 0 || line.UnitPriceMinor < 0)
            {
                throw new ArgumentException("A sale line has invalid product, quantity or price data.");
            }
            line.Amounts.Validate();

            // The snapshot is optional, but when present every copied field must match the line
            // exactly and both version strings must be non-blank.
            if (line.PriceSnapshot is { } snap)
            {
                if (snap.ProductId != line.ProductId || snap.Sku != line.Sku
                    || snap.Description != line.Description || snap.Quantity != line.Quantity
                    || snap.UnitPriceMinor != line.UnitPriceMinor
                    || snap.SubtotalMinor != line.Amounts.SubtotalMinor
                    || snap.DiscountMinor != line.Amounts.DiscountMinor
                    || snap.TaxMinor != line.Amounts.TaxMinor
                    || snap.TotalMinor != line.Amounts.TotalMinor
                    || string.IsNullOrWhiteSpace(snap.PriceVersion)
                    || string.IsNullOrWhiteSpace(snap.TaxRuleVersion))
                {
                    throw new ArgumentException("Sale line pricing snapshot does not match its frozen amounts.");
                }
            }

            // Running sums use checked arithmetic, so a very large order throws OverflowException
            // rather than producing a wrapped total.
            subtotal = checked(subtotal + line.Amounts.SubtotalMinor);
            discount = checked(discount + line.Amounts.DiscountMinor);
            tax = checked(tax + line.Amounts.TaxMinor);
            total = checked(total + line.Amounts.TotalMinor);
        }

        // All four sale totals must equal the sums of the line amounts exactly.
        if (subtotal != Amounts.SubtotalMinor || discount != Amounts.DiscountMinor || tax != Amounts.TaxMinor || total != Amounts.TotalMinor)
        {
            throw new ArgumentException("Line amounts do not match the sale totals.");
        }
        // The total must be positive, so a zero sale is rejected; for a total of 990, a tender of
        // 1000 needs change 10, and a tender of 900 fails.
        if (Amounts.TotalMinor <= 0 || CashTenderedMinor < Amounts.TotalMinor || checked(CashTenderedMinor - Amounts.TotalMinor) != ChangeDueMinor)
        {
            throw new ArgumentException("Cash tender and change do not balance.");
        }
    }
}
