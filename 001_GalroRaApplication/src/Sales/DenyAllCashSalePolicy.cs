/*
 * Refuses every sale with TRUST_NOT_CONFIGURED, so CashSaleUseCase throws before any repository
 * commit.
 */
using GalroRa.Domain.Sales;

namespace GalroRa.Application.Sales;

public sealed class DenyAllCashSalePolicy : ICashSalePolicy
{
    public Task<CashSalePolicyDecision> EvaluateAsync(CashSaleDraft draft, CancellationToken cancellationToken) =>
        Task.FromResult(new CashSalePolicyDecision(false, "TRUST_NOT_CONFIGURED"));
}
