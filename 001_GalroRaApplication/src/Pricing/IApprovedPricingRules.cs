/*
 * Contract that supplies the current pricing rules for a store.
 */
using GalroRa.Domain.Pricing;

namespace GalroRa.Application.Pricing;

public interface IApprovedPricingRules
{
    Task<PricingRules> GetCurrentAsync(Guid storeId, CancellationToken cancellationToken = default);
}
