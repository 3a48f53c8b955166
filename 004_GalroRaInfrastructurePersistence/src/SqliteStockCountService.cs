/*
 * Records a physical stock count for one store and product as a new row inside a serializable
 * transaction, without changing the stock level or the ledger. The caller passes the stock Version
 * it counted against. The count is refused if that version has moved, or if opening balance plus
 * ledger deltas no longer equals on-hand. Reusing a CountId with identical content returns the
 * stored row, and any difference throws. The approval string comes from an injected authorizer
 * whose default grants nothing.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

public sealed record StockCountRequest(Guid CountId,Guid StoreId,Guid TerminalId,Guid EmployeeId,Guid ProductId,string UnitCode,long ExpectedStockVersion,decimal CountedQuantity,string Reason);

// Least-privilege adapter default: no stock-count permission exists until a real policy authorizer is injected.
public sealed class UnavailableStockCountAuthorizer:IStockCountAuthorizer{public Task<string?> AuthorizeAsync(StockCountRequest request,CancellationToken ct)=>Task.FromResult<string?>(null);}

public sealed class SqliteStockCountService
{
    private readonly EncryptedDbContextFactory _factory;
    private readonly IStockCountAuthorizer _authorizer;
    public SqliteStockCountService(EncryptedDbContextFactory factory, IStockCountAuthorizer? authorizer = null) { _factory = factory; _authorizer = authorizer ?? new UnavailableStockCountAuthorizer(); }
    public async Task<StockCountRecord> CaptureAsync(StockCountRequest request, CancellationToken ct = default)
    {
        // Zero is allowed for both ExpectedStockVersion and CountedQuantity; only negatives are
        // rejected.
        if (request.CountId == Guid.Empty || request.StoreId == Guid.Empty || request.TerminalId == Guid.Empty || request.EmployeeId == Guid.Empty || request.ProductId == Guid.Empty || request.ExpectedStockVersion < 0 || request.CountedQuantity < 0 || string.IsNullOrWhiteSpace(request.UnitCode) || request.UnitCode.Length > 32 || string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Length > 512) throw new ArgumentException("Stock count identity, quantity, unit or reason is invalid.");
        await using var db = _factory.CreateDbContext(); await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var existing = await db.StockCounts.AsNoTracking().SingleOrDefaultAsync(x => x.Id == request.CountId, ct);
        if (existing is not null)
        {
            // A replay is matched against the stored BaselineVersion, not the current stock, so
            // retrying the same request still succeeds after the level has moved.
            if (existing.StoreId != request.StoreId || existing.TerminalId != request.TerminalId || existing.EmployeeId != request.EmployeeId || existing.ProductId != request.ProductId || existing.UnitCode != request.UnitCode || existing.BaselineVersion != request.ExpectedStockVersion || existing.CountedQuantity != request.CountedQuantity || existing.Reason != request.Reason.Trim()) throw new InvalidDataException("Stock count identity was reused with different content.");
            return existing;
        }
        var approval = await _authorizer.AuthorizeAsync(request, ct);
        // The default authorizer returns null, so without an injected one every new count throws
        // here.
        if (string.IsNullOrWhiteSpace(approval) || approval.Length > 256) throw new UnauthorizedAccessException("Verified stock-count permission is unavailable.");
        var opening = await db.StockOpeningBalances.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == request.StoreId && x.ProductId == request.ProductId, ct);
        var stock = await db.StockLevels.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == request.StoreId && x.ProductId == request.ProductId, ct);
        // Version must equal ExpectedStockVersion exactly; any adjustment since the caller read
        // the level makes this count stale.
        if (opening is null || stock is null || opening.UnitCode != request.UnitCode || stock.Version != request.ExpectedStockVersion) throw new InvalidOperationException("Stock count baseline is unavailable or changed.");
        var entries = await db.StockLedgerEntries.AsNoTracking().Where(x => x.StoreId == request.StoreId && x.ProductId == request.ProductId).ToArrayAsync(ct);
        if (entries.Any(x => x.UnitCode is not null && x.UnitCode != request.UnitCode) || opening.Quantity + entries.Sum(x => x.QuantityDelta) != stock.OnHandQuantity) throw new InvalidOperationException("Stock projection must be reconciled before count.");
        // Example: counted 8 against on-hand 10 stores Difference -2, with BaselineQuantity 10 and
        // BaselineVersion copied from the level that was checked.
        var count = new StockCountRecord { Id = request.CountId, StoreId = request.StoreId, TerminalId = request.TerminalId, EmployeeId = request.EmployeeId, ProductId = request.ProductId, UnitCode = request.UnitCode, BaselineVersion = stock.Version, BaselineQuantity = stock.OnHandQuantity, CountedQuantity = request.CountedQuantity, Difference = request.CountedQuantity - stock.OnHandQuantity, Reason = request.Reason.Trim(), ApprovalReference = approval, CountedAtUtc = DateTime.UtcNow };
        db.StockCounts.Add(count); await db.SaveChangesAsync(ct); await tx.CommitAsync(ct); return count;
    }
}
