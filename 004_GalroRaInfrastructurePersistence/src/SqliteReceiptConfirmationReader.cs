/*
 * Loads one sale's receipt confirmation from a short-lived read-only context. It finds the sale
 * and rejects callers whose store, terminal or employee differ from the sale's. Only then does it
 * read the receipt snapshot and the newest print job for that sale.
 */
using Microsoft.EntityFrameworkCore;
using GalroRa.Application.Hardware;

namespace GalroRa.Infrastructure.Persistence;

public sealed class SqliteReceiptConfirmationReader : IReceiptConfirmationReader
{
    private readonly EncryptedDbContextFactory _factory;

    public SqliteReceiptConfirmationReader(EncryptedDbContextFactory factory) =>
        _factory = factory;

    public async Task<ReceiptConfirmationData> ReadAsync(
        Guid saleId, Guid storeId, Guid terminalId, Guid employeeId,
        CancellationToken cancellationToken)
    {
        await using var db = _factory.CreateDbContext();
        var sale = await db.Sales.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == saleId, cancellationToken)
            ?? throw new KeyNotFoundException("Sale was not found.");

        // All three ids must match. A mismatch in any one throws before the snapshot is read.
        if (sale.StoreId != storeId ||
            sale.TerminalId != terminalId ||
            sale.EmployeeId != employeeId)
        {
            throw new UnauthorizedAccessException("Receipt belongs to another sale scope.");
        }

        var snapshot = await db.ReceiptSnapshots.AsNoTracking()
            .SingleAsync(x => x.SaleId == saleId, cancellationToken);

        var job = await db.PrintJobs.AsNoTracking()
            .Where(x => x.SaleId == saleId)
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);

        // With no print job the status is the literal MissingPrintJob, so callers always get a
        // status string.
        return new ReceiptConfirmationData(
            saleId, snapshot.LocalReceiptJson, job?.Status ?? "MissingPrintJob");
    }
}
