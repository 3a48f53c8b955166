/*
 * Records cash checkout attempts keyed by request id. PrepareAsync inserts the serialized draft
 * once and, on repeats, accepts only identical content and scope. ReadAsync and ListRecentAsync
 * deserialize, revalidate and scope-check the stored drafts. FindCommittedAsync and
 * ListRecentAsync look up Sales rows with the same request id to report whether an attempt was
 * committed. Stored timestamps come back marked as UTC.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using GalroRa.Application.Sales;
using GalroRa.Domain.Sales;

namespace GalroRa.Infrastructure.Persistence;

public sealed class SqliteCashCheckoutAttemptStore : ICashCheckoutAttemptStore
{
    private readonly EncryptedDbContextFactory factory;
    public SqliteCashCheckoutAttemptStore(EncryptedDbContextFactory factory) => this.factory = factory;

    public async Task<CashCheckoutAttempt> PrepareAsync(CashSaleDraft draft, CancellationToken cancellationToken)
    {
        draft.Validate();
        // The draft is serialized up front so a repeat call can compare it as a string with the
        // stored DraftJson.
        var json = System.Text.Json.JsonSerializer.Serialize(draft);
        await using var db = factory.CreateDbContext();
        // Serializable isolation keeps the lookup and the insert for one request id inside a
        // single transaction.
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        var record = await db.CashCheckoutAttempts.SingleOrDefaultAsync(x => x.RequestId == draft.RequestId, cancellationToken);
        // The first use of a request id inserts the row; a repeat with the same scope and
        // identical JSON falls through and returns the original PreparedAtUtc.
        if (record is null)
        {
            record = new CashCheckoutAttemptRecord
            {
                RequestId = draft.RequestId, StoreId = draft.StoreId, TerminalId = draft.TerminalId, EmployeeId = draft.EmployeeId,
                DraftJson = json, PreparedAtUtc = DateTime.UtcNow
            };
            db.CashCheckoutAttempts.Add(record);
            await db.SaveChangesAsync(cancellationToken);
        }
        else if (record.StoreId != draft.StoreId || record.TerminalId != draft.TerminalId ||
                 record.EmployeeId != draft.EmployeeId || record.DraftJson != json)
            throw new RequestIdentityConflictException();
        await transaction.CommitAsync(cancellationToken);
        // SpecifyKind labels the stored value as UTC without shifting its clock time.
        return new CashCheckoutAttempt(draft, DateTime.SpecifyKind(record.PreparedAtUtc, DateTimeKind.Utc));
    }

    public async Task<CashCheckoutAttempt?> ReadAsync(Guid requestId, Guid storeId, Guid terminalId,
        Guid employeeId, CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext();
        // A missing attempt throws KeyNotFoundException rather than returning null.
        var record = await db.CashCheckoutAttempts.AsNoTracking()
                         .SingleOrDefaultAsync(x => x.RequestId == requestId, cancellationToken) ??
                     throw new KeyNotFoundException("Checkout attempt was not found.");
        // Scope is checked against the row columns before the draft JSON is parsed.
        if (record.StoreId != storeId || record.TerminalId != terminalId || record.EmployeeId != employeeId)
            throw new UnauthorizedAccessException("Checkout attempt belongs to another actor or terminal.");
        var draft = System.Text.Json.JsonSerializer.Deserialize<CashSaleDraft>(record.DraftJson) ??
                    throw new InvalidDataException("Checkout attempt is unreadable.");
        // The stored draft is revalidated and its ids must agree with the row, so JSON that
        // disagrees with its columns is rejected as unreadable data.
        draft.Validate();
        if (draft.RequestId != record.RequestId || draft.StoreId != record.StoreId ||
            draft.TerminalId != record.TerminalId || draft.EmployeeId != record.EmployeeId)
            throw new InvalidDataException("Checkout attempt scope is inconsistent.");
        return new CashCheckoutAttempt(draft, DateTime.SpecifyKind(record.PreparedAtUtc, DateTimeKind.Utc));
    }

    public async Task<CashSaleCommitResult?> FindCommittedAsync(Guid requestId, CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext();
        // The committed sale is matched on request id alone, with no store, terminal or employee
        // filter.
        var sale = await db.Sales.AsNoTracking().SingleOrDefaultAsync(x => x.RequestId == requestId, cancellationToken);
        return sale is null ? null : new CashSaleCommitResult(sale.Id, sale.OrderSequence,
            DateTime.SpecifyKind(sale.CommittedAtUtc, DateTimeKind.Utc), true);
    }

    public async Task<IReadOnlyList<CashCheckoutRecovery>> ListRecentAsync(Guid storeId, Guid terminalId,
        Guid employeeId, CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext();
        // Takes the 50 most recently prepared attempts for this exact store, terminal and
        // employee.
        var records = await db.CashCheckoutAttempts.AsNoTracking()
            .Where(x => x.StoreId == storeId && x.TerminalId == terminalId && x.EmployeeId == employeeId)
            .OrderByDescending(x => x.PreparedAtUtc).Take(50).ToArrayAsync(cancellationToken);
        if (records.Length == 0) return Array.Empty<CashCheckoutRecovery>();

        var requestIds = records.Select(record => record.RequestId).ToArray();
        // A single query fetches the sales for every listed request id and keys them by request
        // id; ToDictionaryAsync throws if two sales share one.
        var sales = await db.Sales.AsNoTracking()
            .Where(sale => requestIds.Contains(sale.RequestId))
            .ToDictionaryAsync(sale => sale.RequestId, cancellationToken);
        var recoveries = new List<CashCheckoutRecovery>(records.Length);

        foreach (var record in records)
        {
            var draft = System.Text.Json.JsonSerializer.Deserialize<CashSaleDraft>(record.DraftJson) ??
                throw new InvalidDataException("Checkout attempt is unreadable.");
            draft.Validate();
            // One unreadable or out-of-scope draft throws and fails the whole list.
            if (draft.RequestId != record.RequestId || draft.StoreId != storeId || draft.TerminalId != terminalId ||
                draft.EmployeeId != employeeId)
                throw new InvalidDataException("Checkout attempt scope is inconsistent.");

            // When no sale matches, committed stays null, which marks a prepared attempt that has
            // no sale row.
            sales.TryGetValue(record.RequestId, out var sale);
            var committed = sale is null ? null : new CashSaleCommitResult(sale.Id, sale.OrderSequence,
                DateTime.SpecifyKind(sale.CommittedAtUtc, DateTimeKind.Utc), true);
            recoveries.Add(new CashCheckoutRecovery(new CashCheckoutAttempt(draft,
                DateTime.SpecifyKind(record.PreparedAtUtc, DateTimeKind.Utc)), committed));
        }

        return recoveries;
    }
}

/// <summary>
/// Raised by PrepareAsync when a request id is reused with a different scope or different draft
/// content.
/// </summary>
public sealed class RequestIdentityConflictException : InvalidOperationException
{
    public RequestIdentityConflictException() : base("The completion identity was already used for different sale content.") { }
}
