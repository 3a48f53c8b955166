/*
 * Contract that evaluates a cash sale draft into a policy decision.
 */
using GalroRa.Domain.Sales;

namespace GalroRa.Application.Sales;

public interface ICashSalePolicy
{
    Task<CashSalePolicyDecision> EvaluateAsync(
        CashSaleDraft draft,
        CancellationToken cancellationToken);
}
