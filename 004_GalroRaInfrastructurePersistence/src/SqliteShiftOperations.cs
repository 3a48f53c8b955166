/*
 * Tracks the cash side of a till shift in an encrypted database: opening it with a float, logging
 * expenses, summarising expected cash, and closing it against a counted breakdown of
 * denominations. Each write creates its own context and a serializable transaction, then re-reads
 * the stored rows. It commits the change together with an audit row. Replaying a write with an id
 * whose stored row has identical content returns without effect, while reusing an id with
 * different content throws. Expected cash is derived in CalculateAsync from the opening float,
 * finalized cash movements of the shift's sales, and expense events.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;
public sealed record ShiftSummary(Guid ShiftId,long ExpectedMinor,long CashSalesMinor,long ExpensesMinor,int UnresolvedSaleReviews,int UnknownOutbound);
public sealed record ShiftCloseContext(Guid ShiftId,Guid StoreId,Guid ActorId,string CurrencyCode,long ExpectedMinor,long CountedMinor,long VarianceMinor,IReadOnlyList<DenominationCount> Denominations,string Note);
/// <summary>
/// Fallback used when no authorizer is injected; its null result makes Grant throw, so opens and
/// expenses are refused.
/// </summary>
public sealed class UnavailableShiftOperationsAuthorizer:IShiftOperationsAuthorizer{public Task<string?>AuthorizeAsync(string action,Guid storeId,Guid actorId,long amountMinor,CancellationToken ct)=>Task.FromResult<string?>(null);}
/// <summary>
/// Fallback close policy; its null result makes CloseAsync throw before any close state is written.
/// </summary>
public sealed class UnavailableShiftClosePolicy:IShiftClosePolicy{public Task<string?>AuthorizeAsync(ShiftCloseContext context,CancellationToken ct)=>Task.FromResult<string?>(null);}
public sealed class SqliteShiftOperations(EncryptedDbContextFactory factory,IShiftOperationsAuthorizer? authorizer=null,IShiftClosePolicy? closePolicy=null)
{readonly EncryptedDbContextFactory _factory=factory;readonly IShiftOperationsAuthorizer _authorizer=authorizer??new UnavailableShiftOperationsAuthorizer();readonly IShiftClosePolicy _closePolicy=closePolicy??new UnavailableShiftClosePolicy();
 public async Task OpenAsync(OpenShiftRequest request,CancellationToken ct=default){
 // The currency must be exactly three ASCII uppercase letters, such as "EUR". A zero opening float
 // passes; a negative one does not.
 if(request.ShiftId==Guid.Empty||request.StoreId==Guid.Empty||request.TerminalId==Guid.Empty||request.EmployeeId==Guid.Empty||request.CurrencyCode.Length!=3||!request.CurrencyCode.All(char.IsAsciiLetterUpper)||request.OpeningFloatMinor<0)throw new ArgumentException("Shift identity, currency or float is invalid.");
 await using var db=_factory.CreateDbContext();await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
 var existing=await db.Shifts.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==request.ShiftId,ct);
 // Replay path: a stored shift with the same content returns here, before any grant is requested
 // or audit row added.
 if(existing is not null){if(existing.StoreId!=request.StoreId||existing.TerminalId!=request.TerminalId||existing.EmployeeId!=request.EmployeeId||existing.CurrencyCode!=request.CurrencyCode||existing.OpeningFloatMinor!=request.OpeningFloatMinor)throw new InvalidDataException("Shift identity was reused with different content.");return;}
 // The grant reference returned here becomes the note of the "Opened" audit row.
 var reference=await Grant("shift.open",request.StoreId,request.EmployeeId,request.OpeningFloatMinor,ct);var now=DateTime.UtcNow;
 db.Shifts.Add(new ShiftRecord{Id=request.ShiftId,StoreId=request.StoreId,TerminalId=request.TerminalId,EmployeeId=request.EmployeeId,CurrencyCode=request.CurrencyCode,OpeningFloatMinor=request.OpeningFloatMinor,OpenedAtUtc=now});
 AddAudit(db,request.ShiftId,request.EmployeeId,"Opened",reference,now);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
 }
 public async Task RecordExpenseAsync(ShiftExpenseRequest request,CancellationToken ct=default){
 if(request.EventId==Guid.Empty||request.ShiftId==Guid.Empty||request.EmployeeId==Guid.Empty||request.AmountMinor<=0||string.IsNullOrWhiteSpace(request.Reason)||request.Reason.Length>512)throw new ArgumentException("Expense identity, amount or reason is invalid.");
 await using var db=_factory.CreateDbContext();await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
 var existing=await db.ShiftCashEvents.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==request.EventId,ct);
 // The stored row holds the negated amount and the trimmed reason, so the request is compared the
 // same way: a request of 500 with " taxi " matches a stored -500 with "taxi".
 if(existing is not null){if(existing.ShiftId!=request.ShiftId||existing.EmployeeId!=request.EmployeeId||existing.Kind!="Expense"||existing.AmountMinor!=-request.AmountMinor||existing.Reason!=request.Reason.Trim())throw new InvalidDataException("Expense identity was reused with different content.");return;}
 // SingleAsync throws if no shift has this id; a shift with any status other than "Open" refuses
 // new expenses.
 var shift=await db.Shifts.SingleAsync(x=>x.Id==request.ShiftId,ct);if(shift.Status!="Open")throw new InvalidOperationException("Shift is closed.");
 var reference=await Grant("cash.expense",shift.StoreId,request.EmployeeId,request.AmountMinor,ct);var now=DateTime.UtcNow;
 // Expenses are stored as negative amounts, which CalculateAsync requires of every shift cash
 // event.
 db.ShiftCashEvents.Add(new ShiftCashEventRecord{Id=request.EventId,ShiftId=shift.Id,EmployeeId=request.EmployeeId,Kind="Expense",AmountMinor=checked(-request.AmountMinor),CurrencyCode=shift.CurrencyCode,Reason=request.Reason.Trim(),ApprovalReference=reference,OccurredAtUtc=now});
 // Unlike open and close, the audit note here is the trimmed reason rather than the grant
 // reference.
 AddAudit(db,shift.Id,request.EmployeeId,"Expense",request.Reason.Trim(),now);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
 }
 /// <summary>
 /// Read-only summary with no transaction; it works for open and closed shifts alike.
 /// </summary>
 public async Task<ShiftSummary> SummaryAsync(Guid shiftId,CancellationToken ct=default)
 {await using var db=_factory.CreateDbContext();var shift=await db.Shifts.AsNoTracking().SingleAsync(x=>x.Id==shiftId,ct);return await CalculateAsync(db,shift,ct);}
 public async Task<ShiftSummary> CloseAsync(Guid shiftId,Guid actorId,IReadOnlyList<DenominationCount> denominations,string note,CancellationToken ct=default)
 {
 // A close needs 1 to 64 entries with distinct positive denomination values and non-negative
 // quantities, plus a non-blank note of at most 512 characters.
 if(shiftId==Guid.Empty||actorId==Guid.Empty||denominations is null||denominations.Count==0||denominations.Count>64||string.IsNullOrWhiteSpace(note)||note.Length>512||denominations.Any(x=>x.DenominationMinor<=0||x.Quantity<0)||denominations.Select(x=>x.DenominationMinor).Distinct().Count()!=denominations.Count)throw new ArgumentException("Shift close needs actor, note and distinct valid denominations.");
 // Counted cash is the sum of value times quantity, for example 3×2000 + 7×500 = 9500; overflow
 // throws instead of wrapping.
 long counted=0;foreach(var d in denominations)counted=checked(counted+d.DenominationMinor*d.Quantity);
 await using var db=_factory.CreateDbContext();await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
 var shift=await db.Shifts.SingleAsync(x=>x.Id==shiftId,ct);if(shift.Status!="Open")throw new InvalidOperationException("Shift is already closed.");
 // Unknown dispatches are counted for the whole store, so one pending dispatch anywhere in the
 // store blocks this close.
 var summary=await CalculateAsync(db,shift,ct);if(summary.UnresolvedSaleReviews>0||summary.UnknownOutbound>0)throw new InvalidOperationException("Shift has unresolved sale or delivery review.");
 // A shortage gives a negative variance: expected 10000 with counted 9500 gives -500.
 var variance=checked(counted-summary.ExpectedMinor);
 var reference=await _closePolicy.AuthorizeAsync(new ShiftCloseContext(shift.Id,shift.StoreId,actorId,shift.CurrencyCode,summary.ExpectedMinor,counted,variance,denominations.ToArray(),note.Trim()),ct);
 // The policy's reference is stored as the "Closed" audit note, so a blank or overlong one aborts
 // the close.
 if(string.IsNullOrWhiteSpace(reference)||reference.Length>256)throw new UnauthorizedAccessException("Verified shift close policy is unavailable.");
 // Setting the status to "Closed" makes later expense and close calls on this shift throw. The
 // tracked entity is saved by SaveChangesAsync below.
 var now=DateTime.UtcNow;shift.Status="Closed";shift.ExpectedMinor=summary.ExpectedMinor;shift.CountedMinor=counted;shift.VarianceMinor=variance;shift.ClosedAtUtc=now;shift.ClosedByEmployeeId=actorId;shift.CloseNote=note.Trim();
 foreach(var x in denominations)db.ShiftDenominations.Add(new ShiftDenominationRecord{ShiftId=shiftId,DenominationMinor=x.DenominationMinor,Quantity=x.Quantity});
 AddAudit(db,shiftId,actorId,"Closed",reference,now);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return summary;
 }
 /// <summary>
 /// Throws InvalidDataException rather than returning a summary if any sale, movement or event
 /// disagrees with the shift.
 /// </summary>
 async Task<ShiftSummary> CalculateAsync(AppDbContext db,ShiftRecord shift,CancellationToken ct){
 // Sales are matched to the shift by the ShiftId each sale records.
 var sales=await db.Sales.AsNoTracking().Where(x=>x.ShiftId==shift.Id).ToArrayAsync(ct);
 var saleIds=sales.Select(x=>x.Id).ToArray();
 // Only "Finalized" movements count as cash, and they are tied to the shift through its sales'
 // ids.
 var movements=await db.CashMovements.AsNoTracking().Where(x=>saleIds.Contains(x.SaleId)&&x.Kind=="Finalized").ToArrayAsync(ct);
 var events=await db.ShiftCashEvents.AsNoTracking().Where(x=>x.ShiftId==shift.Id).ToArrayAsync(ct);
 // Each movement must match a sale of this shift on employee and net total, and each event must be
 // a negative "Expense" in the shift currency.
 if(sales.Any(x=>x.StoreId!=shift.StoreId||x.TerminalId!=shift.TerminalId||x.CurrencyCode!=shift.CurrencyCode||x.CommittedAtUtc<shift.OpenedAtUtc)||movements.Any(x=>x.CurrencyCode!=shift.CurrencyCode||!sales.Any(s=>s.Id==x.SaleId&&s.EmployeeId==x.EmployeeId&&s.TotalMinor==x.NetMinor))||events.Any(x=>x.CurrencyCode!=shift.CurrencyCode||x.Kind!="Expense"||x.AmountMinor>=0))throw new InvalidDataException("Shift accounting evidence is inconsistent.");
 // Event amounts are negative, so negating their sum gives expenses as a positive total.
 var cash=movements.Sum(x=>x.NetMinor);var expenses=checked(-events.Sum(x=>x.AmountMinor));
 // Only reviews in the "Rejected" or "UnderReview" state count as unresolved.
 var reviews=await db.RejectedSaleReviews.AsNoTracking().CountAsync(x=>saleIds.Contains(x.SaleId)&&(x.Status=="Rejected"||x.Status=="UnderReview"),ct);
 var unknown=await db.OutboundDispatches.AsNoTracking().CountAsync(x=>x.StoreId==shift.StoreId&&x.Status=="OutcomeUnknown",ct);
 // Expected cash is float plus cash minus expenses, for example 10000 + 4500 - 1200 = 13300.
 return new ShiftSummary(shift.Id,checked(shift.OpeningFloatMinor+cash-expenses),cash,expenses,reviews,unknown);
 }
 async Task<string>Grant(string action,Guid storeId,Guid actorId,long amount,CancellationToken ct)
 {var grant=await _authorizer.AuthorizeAsync(action,storeId,actorId,amount,ct);if(string.IsNullOrWhiteSpace(grant)||grant.Length>256)throw new UnauthorizedAccessException("Verified shift operations grant is unavailable.");return grant;}
 /// <summary>
 /// Only stages the audit row; it is persisted by the caller's SaveChangesAsync inside the same
 /// transaction.
 /// </summary>
 static void AddAudit(AppDbContext db,Guid shiftId,Guid actorId,string type,string note,DateTime now)
 =>db.ShiftAudits.Add(new ShiftAuditRecord{Id=Guid.NewGuid(),ShiftId=shiftId,ActorId=actorId,EventType=type,Note=note,OccurredAtUtc=now});
}
