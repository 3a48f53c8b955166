/*
 * Lists a store's sales that are rejected or under review, and moves one rejected sale into review
 * after an authorizer check, recording an audit event. The store gets its authorizer through the
 * constructor. With the unavailable authorizer, starting a review on an existing sale always fails
 * at the permission check.
 */
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;
/// <summary>
/// Returns false for every actor and store, so any permission check using it is denied.
/// </summary>
public sealed class UnavailableRejectedSaleReviewAuthorizer:IRejectedSaleReviewAuthorizer{
 public Task<bool> CanStartReviewAsync(Guid actorId, Guid storeId, CancellationToken cancellationToken)=>Task.FromResult(false);
}
public sealed record RejectedSaleReview(Guid OperationId, Guid SaleId, Guid StoreId, Guid TerminalId, string ReasonCode, string Status, DateTime RecordedAtUtc);
public sealed class SqliteRejectedSaleReviewStore {
 private readonly EncryptedDbContextFactory factory; private readonly IRejectedSaleReviewAuthorizer authorizer;
 public SqliteRejectedSaleReviewStore(EncryptedDbContextFactory factory, IRejectedSaleReviewAuthorizer authorizer){this.factory=factory;this.authorizer=authorizer;}
 /// <summary>
 /// Returns only rows with status Rejected or UnderReview, oldest first. Rows are read untracked
 /// and copied into records, so callers can't change stored data through them.
 /// </summary>
 public async Task<IReadOnlyList<RejectedSaleReview>> PendingAsync(Guid storeId, CancellationToken cancellationToken=default){if(storeId==Guid.Empty)throw new ArgumentException("Store is required.");await using var context=factory.CreateDbContext();var rows=await context.RejectedSaleReviews.AsNoTracking().Where(x=>x.StoreId==storeId&&(x.Status=="Rejected"||x.Status=="UnderReview")).OrderBy(x=>x.RecordedAtUtc).ToArrayAsync(cancellationToken);return rows.Select(x=>new RejectedSaleReview(x.OperationId,x.SaleId,x.StoreId,x.TerminalId,x.ReasonCode,x.Status,x.RecordedAtUtc)).ToArray();}
 public async Task BeginReviewAsync(Guid operationId, Guid actorId, string note, DateTime nowUtc, CancellationToken cancellationToken=default){
  // Checks happen before any database work. The note must be non-blank and at most 1024 characters
  // before trimming, and nowUtc must have Utc kind, so DateTime.Now is rejected.
  if(operationId==Guid.Empty||actorId==Guid.Empty||string.IsNullOrWhiteSpace(note)||note.Length>1024||nowUtc.Kind!=DateTimeKind.Utc) throw new ArgumentException("Review requires an actor, UTC time and note.");
  await using var context=factory.CreateDbContext(); await using var tx=await context.Database.BeginTransactionAsync(cancellationToken);
  // The sale is loaded before authorization because the store id passed to the permission check
  // comes from this row.
  var row=await context.RejectedSaleReviews.SingleOrDefaultAsync(x=>x.OperationId==operationId,cancellationToken)??throw new KeyNotFoundException("Rejected sale is unavailable.");
  if(!await authorizer.CanStartReviewAsync(actorId,row.StoreId,cancellationToken))throw new UnauthorizedAccessException("Verified review permission is unavailable.");
  // Only a Rejected sale can move to UnderReview, so a second call for the same sale throws here.
  if(row.Status!="Rejected")throw new InvalidOperationException("Sale is already under review.");
  // The status change and the event are saved by one SaveChanges inside the transaction, so both
  // persist or neither does.
  row.Status="UnderReview";context.RejectedSaleReviewEvents.Add(new RejectedSaleReviewEventRecord{Id=Guid.NewGuid(),OperationId=operationId,Status="UnderReview",ActorId=actorId,Note=note.Trim(),RecordedAtUtc=nowUtc});
  await context.SaveChangesAsync(cancellationToken);await tx.CommitAsync(cancellationToken);
 }
}
