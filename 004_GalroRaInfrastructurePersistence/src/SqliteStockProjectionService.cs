/*
 * Keeps each store and product's stock projection consistent with an opening balance plus the
 * summed ledger deltas. RegisterOpeningAsync stores the opening balance only when it reconciles
 * with the current projection and ledger. CheckAsync recomputes the expected quantity and backs
 * both VerifyAsync and RebuildAsync. RebuildAsync overwrites a mismatched projection and then
 * verifies again. Each call uses its own context, and the writing calls run in serializable
 * transactions.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>
/// Expected is null when there is no opening balance or units conflict; Actual is null when no
/// projection row exists.
/// </summary>
public sealed record StockProjectionCheck(StockProjectionState State, decimal? Expected, decimal? Actual);

public sealed class SqliteStockProjectionService(EncryptedDbContextFactory factory)
{
    public async Task RegisterOpeningAsync(Guid storeId, Guid productId, decimal quantity, string unitCode, string provenance, CancellationToken cancellationToken = default)
    {
        // The length limits apply to the raw provenance, before it is trimmed for storage.
        if (storeId == Guid.Empty || productId == Guid.Empty || string.IsNullOrWhiteSpace(unitCode) || string.IsNullOrWhiteSpace(provenance) || unitCode.Length > 32 || provenance.Length > 256) throw new ArgumentException("A store, product, unit, and explicit opening provenance are required.");
        await using var context = factory.CreateDbContext();
        // Serializable isolation keeps the duplicate check and the reconciliation reads consistent
        // with the insert until commit.
        await using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        if (await context.StockOpeningBalances.AnyAsync(x => x.StoreId == storeId && x.ProductId == productId, cancellationToken)) throw new InvalidOperationException("An opening balance already exists.");
        // Example: with an opening of 10 and ledger deltas of +5 and -3, the projection must read
        // 12. Ledger entries with a null unit pass the unit check whatever unitCode is.
        var stock = await context.StockLevels.SingleOrDefaultAsync(x => x.StoreId == storeId && x.ProductId == productId, cancellationToken) ?? throw new InvalidOperationException("No local stock projection exists to reconcile."); var entries = await context.StockLedgerEntries.AsNoTracking().Where(x => x.StoreId == storeId && x.ProductId == productId).ToListAsync(cancellationToken); if (entries.Any(x => x.UnitCode is not null && x.UnitCode != unitCode) || quantity + entries.Sum(x => x.QuantityDelta) != stock.OnHandQuantity) throw new InvalidOperationException("Opening balance does not reconcile with the local projection and ledger.");
        context.StockOpeningBalances.Add(new StockOpeningBalanceRecord { StoreId = storeId, ProductId = productId, Quantity = quantity, UnitCode = unitCode, Provenance = provenance.Trim(), CapturedAtUtc = DateTime.UtcNow });
        await context.SaveChangesAsync(cancellationToken); await transaction.CommitAsync(cancellationToken);
    }
    public async Task<StockProjectionCheck> VerifyAsync(Guid storeId, Guid productId, CancellationToken cancellationToken = default)
    {
        await using var context = factory.CreateDbContext(); return await CheckAsync(context, storeId, productId, cancellationToken);
    }
    public async Task<StockProjectionCheck> RebuildAsync(Guid storeId, Guid productId, CancellationToken cancellationToken = default)
    {
        await using var context = factory.CreateDbContext(); await using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        var check = await CheckAsync(context, storeId, productId, cancellationToken); if (check.State is StockProjectionState.MissingOpeningBalance or StockProjectionState.UnitConflict) throw new InvalidOperationException("Stock cannot be rebuilt without a reconciled opening balance and consistent units.");
        // Only the Mismatch state writes. A Verified row is left unchanged. The checked increment
        // throws on overflow rather than wrapping the version.
        var projection = await context.StockLevels.SingleOrDefaultAsync(x => x.StoreId == storeId && x.ProductId == productId, cancellationToken); if (projection is null || check.Expected is null) throw new InvalidOperationException("Stock projection is missing."); if (check.State == StockProjectionState.Mismatch) { projection.OnHandQuantity = check.Expected.Value; projection.Version = checked(projection.Version + 1); await context.SaveChangesAsync(cancellationToken); }
        // Verification runs after the commit on a fresh context, so the returned result reflects
        // the committed row.
        await transaction.CommitAsync(cancellationToken); return await VerifyAsync(storeId, productId, cancellationToken);
    }
    private static async Task<StockProjectionCheck> CheckAsync(AppDbContext context, Guid storeId, Guid productId, CancellationToken cancellationToken)
    {
        var opening = await context.StockOpeningBalances.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == storeId && x.ProductId == productId, cancellationToken);
        var projection = await context.StockLevels.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == storeId && x.ProductId == productId, cancellationToken);
        // With no opening balance the ledger is not read, so any unit conflict goes unreported in
        // this state.
        if (opening is null) return new(StockProjectionState.MissingOpeningBalance, null, projection?.OnHandQuantity);
        var entries = await context.StockLedgerEntries.AsNoTracking().Where(x => x.StoreId == storeId && x.ProductId == productId).ToListAsync(cancellationToken);
        // All entries are matched against the opening's unit; null units are skipped.
        if (entries.Any(x => x.UnitCode is not null && x.UnitCode != opening.UnitCode)) return new(StockProjectionState.UnitConflict, null, projection?.OnHandQuantity);
        var expected = opening.Quantity + entries.Sum(x => x.QuantityDelta);
        // A missing projection compares null with expected and yields Mismatch, which RebuildAsync
        // then rejects as a missing projection.
        return new(projection?.OnHandQuantity == expected ? StockProjectionState.Verified : StockProjectionState.Mismatch, expected, projection?.OnHandQuantity);
    }
}
