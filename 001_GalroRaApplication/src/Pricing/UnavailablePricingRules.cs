/*
 * Reports no rules for any store, so every quote through PricingUseCase throws
 * PricingUnavailableException.
 */
using GalroRa.Domain.Pricing;

namespace GalroRa.Application.Pricing;

public sealed class UnavailablePricingRules : IApprovedPricingRules
{
    public Task<PricingRules?> GetCurrentAsync(Guid storeId, CancellationToken cancellationToken = default) =>
        Task.FromResult<PricingRules?>(null);
}
