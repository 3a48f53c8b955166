/*
 * Declares the cash checkout contracts. A proposed draft is re-quoted into an approved one and
 * committed. An attempt store prepares attempts, reads one by request id within a store, terminal
 * and employee scope, finds a committed result by request id, and lists recent recovery entries.
 */
using GalroRa.Domain.Pricing;
using GalroRa.Domain.Sales;

namespace GalroRa.Application.Sales;

public interface ICashSaleRepository
{
    Task<CashSaleCommitResult> CommitAsync(
        CashSaleDraft draft,
        CancellationToken cancellationToken);
}

public interface IApprovedCashCheckoutQuoteProvider
{
    Task<CashSaleDraft> RequoteAsync(
        CashSaleDraft proposed,
        CancellationToken cancellationToken);
}

public interface ICashCheckoutAttemptStore
{
    Task<CashCheckoutAttempt> PrepareAsync(
        CashSaleDraft draft,
        CancellationToken cancellationToken);
    Task<CashCheckoutAttempt?> ReadAsync(
        Guid requestId,
        Guid storeId,
        Guid terminalId,
        Guid employeeId,
        CancellationToken cancellationToken);
    Task<CashSaleCommitResult?> FindCommittedAsync(
        Guid requestId,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<CashCheckoutRecovery>> ListRecentAsync(
        Guid storeId,
        Guid terminalId,
        Guid employeeId,
        CancellationToken cancellationToken);
}
