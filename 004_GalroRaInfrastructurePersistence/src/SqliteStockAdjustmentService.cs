/*
 * Applies one stock quantity change for a store and product inside a serializable transaction. A
 * repeated OperationId with the same content returns false and writes nothing. A new operation
 * needs a grant from the injected authorizer. It also needs the opening balance plus all ledger
 * deltas to equal the current on-hand level. It then writes the adjustment record, a matching
 * ledger entry and the updated level in one save.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

public sealed record StockAdjustmentRequest(Guid OperationId,Guid StoreId,Guid TerminalId,Guid EmployeeId,Guid ProductId,decimal QuantityDelta,string UnitCode,string Reason);
public sealed record StockAdjustmentAuthorization(bool Allowed,string ApprovalReference);
/// <summary>
/// Default when no authorizer is injected: Allowed is false, so ApplyAsync throws
/// UnauthorizedAccessException for every new operation.
/// </summary>
public sealed class DenyAllStockAdjustmentAuthorizer:IStockAdjustmentAuthorizer{
 public Task<StockAdjustmentAuthorization> AuthorizeAsync(StockAdjustmentRequest request,CancellationToken cancellationToken)=>Task.FromResult(new StockAdjustmentAuthorization(false,string.Empty));
}
public sealed class SqliteStockAdjustmentService(EncryptedDbContextFactory factory,IStockAdjustmentAuthorizer? authorizer=null){
 private readonly EncryptedDbContextFactory factory=factory;
 private readonly IStockAdjustmentAuthorizer _authorizer=authorizer??new DenyAllStockAdjustmentAuthorizer();
 public async Task<bool> ApplyAsync(StockAdjustmentRequest request,CancellationToken cancellationToken=default){
  // QuantityDelta may be negative but not zero; Reason length is checked before trimming, while
  // the stored and compared reason is trimmed.
  if(request.OperationId==Guid.Empty||request.StoreId==Guid.Empty||request.TerminalId==Guid.Empty||request.EmployeeId==Guid.Empty||request.ProductId==Guid.Empty||request.QuantityDelta==0m||string.IsNullOrWhiteSpace(request.UnitCode)||request.UnitCode.Length>32||string.IsNullOrWhiteSpace(request.Reason)||request.Reason.Length>512) throw new ArgumentException("Adjustment requires identity, nonzero quantity, unit, and reason.");
  await using var context=factory.CreateDbContext();await using var transaction=await context.Database.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);
  // An identical replay returns false before authorization runs; any differing field throws
  // RequestIdentityConflictException rather than being silently ignored.
  var prior=await context.StockAdjustments.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==request.OperationId,cancellationToken);if(prior is not null){if(prior.StoreId!=request.StoreId||prior.TerminalId!=request.TerminalId||prior.EmployeeId!=request.EmployeeId||prior.ProductId!=request.ProductId||prior.QuantityDelta!=request.QuantityDelta||prior.UnitCode!=request.UnitCode||prior.Reason!=request.Reason.Trim())throw new RequestIdentityConflictException();return false;}
  var approval=await _authorizer.AuthorizeAsync(request,cancellationToken);if(!approval.Allowed||string.IsNullOrWhiteSpace(approval.ApprovalReference)||approval.ApprovalReference.Length>256)throw new UnauthorizedAccessException("Stock adjustment grant is unavailable.");
  // Example: opening 10 with ledger deltas +5 and -3 gives 12, which must equal OnHandQuantity;
  // ledger entries with a null unit are accepted. A delta of -13 against 12 on hand is then
  // rejected as negative stock.
  var opening=await context.StockOpeningBalances.AsNoTracking().SingleOrDefaultAsync(x=>x.StoreId==request.StoreId&&x.ProductId==request.ProductId,cancellationToken);var stock=await context.StockLevels.SingleOrDefaultAsync(x=>x.StoreId==request.StoreId&&x.ProductId==request.ProductId,cancellationToken);if(opening is null||stock is null||opening.UnitCode!=request.UnitCode)throw new InvalidOperationException("Stock opening and unit must be reconciled before adjustment.");var ledger=await context.StockLedgerEntries.AsNoTracking().Where(x=>x.StoreId==request.StoreId&&x.ProductId==request.ProductId).ToListAsync(cancellationToken);if(ledger.Any(x=>x.UnitCode!=null&&x.UnitCode!=request.UnitCode)||opening.Quantity+ledger.Sum(x=>x.QuantityDelta)!=stock.OnHandQuantity)throw new InvalidOperationException("Stock projection must be verified before adjustment.");if(stock.OnHandQuantity+request.QuantityDelta<0m)throw new InvalidOperationException("Adjustment would create negative stock.");
  var now=DateTime.UtcNow;
  context.StockAdjustments.Add(new StockAdjustmentRecord{OperationId=request.OperationId,StoreId=request.StoreId,TerminalId=request.TerminalId,EmployeeId=request.EmployeeId,ProductId=request.ProductId,QuantityDelta=request.QuantityDelta,UnitCode=request.UnitCode,Reason=request.Reason.Trim(),ApprovalReference=approval.ApprovalReference,OccurredAtUtc=now});
  // The ledger entry and the on-hand change use the same delta, so the projection check keeps
  // holding for the next call; checked makes a Version overflow throw instead of wrapping.
  context.StockLedgerEntries.Add(new StockLedgerEntryRecord{Id=Guid.NewGuid(),OperationId=request.OperationId,MovementSequence=1,StoreId=request.StoreId,ProductId=request.ProductId,TerminalId=request.TerminalId,EmployeeId=request.EmployeeId,MovementType="Adjustment",QuantityDelta=request.QuantityDelta,UnitCode=request.UnitCode,ReferenceType="Adjustment",ReferenceId=request.OperationId,OccurredAtUtc=now});stock.OnHandQuantity+=request.QuantityDelta;stock.Version=checked(stock.Version+1L);
  // Nothing is committed until SaveChanges succeeds, so a failure leaves none of the three changes
  // in place.
  await context.SaveChangesAsync(cancellationToken);await transaction.CommitAsync(cancellationToken);return true;
 }
}
