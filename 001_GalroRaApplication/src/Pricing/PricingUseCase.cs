/*
 * Produces a price quote for a store by loading its current approved pricing rules and handing
 * them, with the lines and order discount, to the domain calculator. An empty store id is rejected
 * before any lookup, and missing rules raise PricingUnavailableException instead of a quote.
 */
using GalroRa.Domain.Pricing;

namespace GalroRa.Application.Pricing;

public sealed class PricingUnavailableException : InvalidOperationException
{
    public PricingUnavailableException()
        : base("Approved pricing policy is unavailable.")
    {
    }
}

public sealed class PricingUseCase
{
    private readonly IApprovedPricingRules _rules;

    public PricingUseCase(IApprovedPricingRules rules)
    {
        _rules = rules;
    }

    public async Task<PriceQuoteSnapshot> QuoteAsync(
        Guid storeId,
        IReadOnlyList<PriceLineInput> lines,
        long orderDiscountMinor = 0,
        CancellationToken cancellationToken = default
    )
    {
        if (storeId == Guid.Empty)
        {
            throw new ArgumentException("Store identity is required.", nameof(storeId));
        }

        var rules = await _rules.GetCurrentAsync(storeId, cancellationToken)
            ?? throw new PricingUnavailableException();
        return PriceQuoteCalculator.Calculate(rules, lines, orderDiscountMinor);
    }
}
