/*
 * Holds receipt data for confirmation, plus a reprint authorizer that refuses every request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalroRa.Application.Hardware;

public sealed record ReceiptConfirmationData(Guid SaleId, string ImmutableReceiptJson, string LatestPrintStatus);

public sealed class DenyReprintAuthorization : IReprintAuthorization
{
    /// <summary>
    /// Returns false for every sale, employee and reason.
    /// </summary>
    public Task<bool> AuthorizeAsync(Guid saleId, Guid employeeId, string reason, CancellationToken cancellationToken)
        => Task.FromResult(false);
}
