/*
 * Commit outcome: sale id, order sequence, UTC commit time and prior-commit flag.
 */
namespace GalroRa.Application.Sales;

public sealed record CashSaleCommitResult(
    Guid SaleId,
    long OrderSequence,
    DateTime CommittedAtUtc,
    bool AlreadyCommitted);
