/*
 * Keeps outbound sale deliveries in an Entity Framework Core database: a payload is staged against
 * a pending outbox operation, one due dispatch is claimed at a time, and the send outcome is
 * recorded against that claim. Each method creates its own context from the factory, and each
 * method that writes also opens its own transaction. After staging, every status change on a
 * dispatch row is copied onto the matching outbox row and appended as a dispatch event. Calls run
 * StageAsync, ClaimNextAsync, then FinishAsync with the returned claim.
 * MarkInterruptedUnknownAsync moves InFlight rows to OutcomeUnknown, and ListUnknownAsync returns
 * them so they can be resolved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GalroRa.Application.Sync;

namespace GalroRa.Infrastructure.Persistence;

public sealed class SqliteOutboundDeliveryStore : IOutboundDeliveryStore
{
    private readonly EncryptedDbContextFactory factory;
    public SqliteOutboundDeliveryStore(EncryptedDbContextFactory factory) { this.factory = factory; }
    public async Task<OutboundSource> ReadSourceAsync(Guid operationId, CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext();
        // Joins the outbox row to its sale to get the store and terminal. If either row is
        // missing, this throws KeyNotFoundException.
        return await db.SyncOutbox.AsNoTracking().Join(db.Sales.AsNoTracking(), outbox => outbox.SaleId, sale => sale.Id, (outbox, sale) => new { outbox, sale })
            .Where(x => x.outbox.OperationId == operationId)
            .Select(x => new OutboundSource(x.outbox.OperationId, x.outbox.SaleId, x.sale.StoreId, x.sale.TerminalId, x.outbox.EntitySequence))
            .SingleOrDefaultAsync(cancellationToken) ?? throw new KeyNotFoundException("Committed local operation is unavailable.");
    }
    public async Task StageAsync(OutboundSource source, OutboundPayload payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(payload);
        // The hash is computed once, before the transaction opens. It is both compared with any
        // existing dispatch and stored on a new one.
        var sha = payload.ValidateAndHash();
        if (source.OperationId == Guid.Empty || source.SaleId == Guid.Empty || source.StoreId == Guid.Empty || source.TerminalId == Guid.Empty || source.LocalSequence < 1) throw new InvalidDataException("Outbound source identity is invalid.");
        await using var db = factory.CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // Re-reads the source inside the transaction and requires the outbox row to still be
        // Pending. An operation that was already claimed or finished cannot be staged again
        // through this path.
        var sameSource = await db.SyncOutbox.AsNoTracking().Join(db.Sales.AsNoTracking(), outbox => outbox.SaleId, sale => sale.Id, (outbox, sale) => new { outbox, sale }).Where(x => x.outbox.OperationId == source.OperationId && x.outbox.Status == "Pending")
            .Select(x => new OutboundSource(x.outbox.OperationId, x.outbox.SaleId, x.sale.StoreId, x.sale.TerminalId, x.outbox.EntitySequence)).SingleOrDefaultAsync(cancellationToken) ?? throw new InvalidOperationException("Only a pending committed operation can be staged.");
        // The caller's source is compared with != against the committed data. A caller therefore
        // cannot stage under a sale, store, terminal or sequence that differs from what the outbox
        // and sales tables hold.
        if (sameSource != source) throw new InvalidDataException("Outbound source scope changed.");
        var existing = await db.OutboundDispatches.SingleOrDefaultAsync(x => x.OperationId == source.OperationId, cancellationToken);
        if (existing != null)
        {
            // Staging again is allowed only with identical content: every identity field, the
            // contract, the schema version, the hash and the JSON must all match. A retry with the
            // same payload is a no-op, while a changed payload under the same OperationId throws.
            if (existing.SaleId != source.SaleId || existing.StoreId != source.StoreId || existing.TerminalId != source.TerminalId || existing.LocalSequence != source.LocalSequence || existing.ContractId != payload.ContractId || existing.SchemaVersion != payload.SchemaVersion || existing.PayloadSha256 != sha || existing.PayloadJson != payload.Json) throw new InvalidDataException("Outbound operation identity was reused with different content.");
            // Returns without committing. Nothing was written, so the transaction is simply
            // disposed.
            return;
        }
        // A single timestamp is used for CreatedAtUtc, UpdatedAtUtc and the Pending event, so they
        // always agree.
        var now = DateTime.UtcNow;
        db.OutboundDispatches.Add(new OutboundDispatchRecord { OperationId = source.OperationId, SaleId = source.SaleId, StoreId = source.StoreId, TerminalId = source.TerminalId, LocalSequence = source.LocalSequence, ContractId = payload.ContractId, SchemaVersion = payload.SchemaVersion, PayloadJson = payload.Json, PayloadSha256 = sha, CreatedAtUtc = now, UpdatedAtUtc = now });
        AddEvent(db, source.OperationId, "Pending", null, now);
        await db.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken);
    }
    public async Task<OutboundClaim?> ClaimNextAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext(); await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // A null NextAttemptAtUtc means the row is due at once. Due rows are tried oldest first,
        // and rows created at the same time are tried in local sequence order.
        var rows = await db.OutboundDispatches.Where(x => x.Status == "Pending" && (x.NextAttemptAtUtc == null || x.NextAttemptAtUtc <= nowUtc)).OrderBy(x => x.CreatedAtUtc).ThenBy(x => x.LocalSequence).ToArrayAsync(cancellationToken);
        foreach (var row in rows)
        {
            // Skips a row while any other sale on the same store and terminal has a lower outbox
            // sequence that is not Acknowledged. For example, with sequence 4 Pending and sequence
            // 5 due, 5 waits until 4 is acknowledged. A Rejected or OutcomeUnknown earlier row
            // blocks it too.
            var priorPending = await db.SyncOutbox.AnyAsync(x => x.SaleId != row.SaleId && x.EntitySequence < row.LocalSequence && x.Status != "Acknowledged" && db.Sales.Any(sale => sale.Id == x.SaleId && sale.StoreId == row.StoreId && sale.TerminalId == row.TerminalId), cancellationToken);
            if (priorPending) continue;
            // Each claim gets a fresh ClaimId, which FinishAsync checks later. AttemptCount is
            // raised here, so RetryDelay sees a count that includes this attempt.
            row.Status = "InFlight"; row.ClaimId = Guid.NewGuid(); row.ClaimedAtUtc = nowUtc; row.AttemptCount++; row.UpdatedAtUtc = nowUtc;
            (await db.SyncOutbox.SingleAsync(x => x.OperationId == row.OperationId, cancellationToken)).Status = "InFlight";
            AddEvent(db, row.OperationId, "InFlight", null, nowUtc);
            // At most one row is claimed per call. The claim, its outbox status and its InFlight
            // event commit together.
            await db.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken); return ToClaim(row);
        }
        // Commits an unchanged transaction and returns null when no due row passed the ordering
        // check.
        await tx.CommitAsync(cancellationToken); return null;
    }
    public async Task FinishAsync(OutboundClaim claim, OutboundDeliveryResult result, DateTime nowUtc, CancellationToken cancellationToken)
    {
        // The result is validated before any database work, so malformed evidence never opens a
        // transaction.
        ArgumentNullException.ThrowIfNull(claim); ValidateResult(claim, result);
        await using var db = factory.CreateDbContext(); await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var row = await db.OutboundDispatches.SingleAsync(x => x.OperationId == claim.Source.OperationId, cancellationToken);
        // OutcomeUnknown rows are accepted here so that a later definitive result can settle them.
        // A ClaimId mismatch means the row was released and claimed again since this claim was
        // issued.
        if (row.ClaimId != claim.ClaimId || row.PayloadSha256 != claim.PayloadSha256 || row.Status is not ("InFlight" or "OutcomeUnknown")) throw new InvalidOperationException("Outbound claim is stale or changed.");
        var outbox = await db.SyncOutbox.SingleAsync(x => x.OperationId == row.OperationId, cancellationToken);
        switch (result.Outcome)
        {
            case OutboundOutcome.Accepted:
                row.Status = "Acknowledged"; outbox.Status = "Acknowledged"; row.ServerSequence = result.ServerSequence; row.ServerReceivedAtUtc = result.ServerReceivedAtUtc; row.NextAttemptAtUtc = null; break;
            case OutboundOutcome.Rejected:
                row.Status = "Rejected"; outbox.Status = "Rejected"; row.RejectionCode = result.ReasonCode; row.ServerSequence = result.ServerSequence; row.ServerReceivedAtUtc = result.ServerReceivedAtUtc; row.NextAttemptAtUtc = null;
                // ReasonCode is non-null here because ValidateResult rejects a Rejected outcome
                // without one. The row is recorded for review alongside its first review event.
                db.RejectedSaleReviews.Add(new RejectedSaleReviewRecord { OperationId = row.OperationId, SaleId = row.SaleId, StoreId = row.StoreId, TerminalId = row.TerminalId, ReasonCode = result.ReasonCode!, RecordedAtUtc = nowUtc });
                db.RejectedSaleReviewEvents.Add(new RejectedSaleReviewEventRecord { Id = Guid.NewGuid(), OperationId = row.OperationId, Status = "Rejected", RecordedAtUtc = nowUtc });
                break;
            case OutboundOutcome.Deferred or OutboundOutcome.NotSent:
                // A row in OutcomeUnknown may already have reached the server. Only a row that is
                // still InFlight may be returned to Pending.
                if (row.Status != "InFlight") throw new InvalidOperationException("An uncertain send cannot be replayed without a definitive lookup.");
                // Clearing ClaimId releases the row, and the next ClaimNextAsync issues a new one.
                // The delay grows with the attempt count already raised at claim time.
                row.Status = "Pending"; outbox.Status = "Pending"; row.LastErrorCode = result.ReasonCode; row.NextAttemptAtUtc = nowUtc.Add(RetryDelay(row.AttemptCount)); row.ClaimId = null; row.ClaimedAtUtc = null; break;
            case OutboundOutcome.OutcomeUnknown:
                // ClaimId is kept so that ListUnknownAsync can rebuild the claim. The row is no
                // longer Pending, so ClaimNextAsync ignores it.
                row.Status = "OutcomeUnknown"; outbox.Status = "OutcomeUnknown"; row.LastErrorCode = result.ReasonCode ?? "OUTCOME_UNKNOWN"; row.NextAttemptAtUtc = null; break;
        }
        // The event records the status set by the switch, together with the result's reason code.
        row.UpdatedAtUtc = nowUtc; AddEvent(db, row.OperationId, row.Status, result.ReasonCode, nowUtc);
        await db.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken);
    }
    public async Task<int> MarkInterruptedUnknownAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext(); await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // Every InFlight row is treated as possibly delivered. It keeps its ClaimId and waits for
        // a definitive result instead of being retried. With no rows, the method still commits and
        // returns 0.
        var rows = await db.OutboundDispatches.Where(x => x.Status == "InFlight").ToArrayAsync(cancellationToken);
        foreach (var row in rows) { row.Status = "OutcomeUnknown"; row.LastErrorCode = "INTERRUPTED_SEND"; row.NextAttemptAtUtc = null; row.UpdatedAtUtc = nowUtc; (await db.SyncOutbox.SingleAsync(x => x.OperationId == row.OperationId, cancellationToken)).Status = "OutcomeUnknown"; AddEvent(db, row.OperationId, row.Status, row.LastErrorCode, nowUtc); }
        await db.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken); return rows.Length;
    }
    public async Task<IReadOnlyList<OutboundClaim>> ListUnknownAsync(CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext();
        // ToClaim throws if an OutcomeUnknown row has no ClaimId. The paths in this class that set
        // OutcomeUnknown never clear it.
        return (await db.OutboundDispatches.AsNoTracking().Where(x => x.Status == "OutcomeUnknown").OrderBy(x => x.CreatedAtUtc).ToArrayAsync(cancellationToken)).Select(ToClaim).ToArray();
    }
    /// <summary>
    /// AttemptCount and the stored hash pass through unchanged, so FinishAsync can compare the hash
    /// against the row.
    /// </summary>
    private static OutboundClaim ToClaim(OutboundDispatchRecord row) => new(new OutboundSource(row.OperationId, row.SaleId, row.StoreId, row.TerminalId, row.LocalSequence), row.ClaimId ?? throw new InvalidDataException("Outbound claim identity is missing."), new OutboundPayload(row.ContractId, row.SchemaVersion, row.PayloadJson), row.PayloadSha256, row.AttemptCount);
    private static void ValidateResult(OutboundClaim claim, OutboundDeliveryResult result)
    {
        if (result.OperationId != claim.Source.OperationId) throw new InvalidDataException("Outbound result operation identity does not match.");
        // An Accepted result must carry a server sequence of at least 1 and a receipt time.
        if (result.Outcome == OutboundOutcome.Accepted && (result.ServerSequence is null || result.ServerSequence < 1 || result.ServerReceivedAtUtc is null)) throw new InvalidDataException("Accepted result lacks authoritative evidence.");
        if (result.Outcome == OutboundOutcome.Rejected && string.IsNullOrWhiteSpace(result.ReasonCode)) throw new InvalidDataException("Rejected result lacks a reason code.");
        if (result.Outcome == OutboundOutcome.Deferred && string.IsNullOrWhiteSpace(result.ReasonCode)) throw new InvalidDataException("Deferred result lacks a reason code.");
        // Unsent and unknown outcomes carry no server sequence. The check below also rules
        // out a receipt time for them.
        if (result.Outcome is OutboundOutcome.NotSent or OutboundOutcome.OutcomeUnknown && result.ServerSequence != null) throw new InvalidDataException("An unsent or unknown result cannot claim a server sequence.");
        // Shared rules: a server sequence, if present, is at least 1, and the sequence and receipt
        // time are both present or both absent. The time must be of UTC kind. A reason code has at
        // most 64 characters, all uppercase ASCII letters, digits or underscores, so
        // "NETWORK_TIMEOUT" passes and "timeout" fails.
        if ((result.ServerSequence is { } seq && seq < 1) || (result.ServerSequence.HasValue != result.ServerReceivedAtUtc.HasValue) || (result.ServerReceivedAtUtc is { } time && time.Kind != DateTimeKind.Utc)
            || (result.ReasonCode?.Length > 64) || (result.ReasonCode != null && !Regex.IsMatch(result.ReasonCode, @"\A[A-Z0-9_]+\z", RegexOptions.CultureInvariant))) throw new InvalidDataException("Outbound result evidence is invalid.");
    }
    /// <summary>
    /// Random jitter under an exponential cap. The cap is min(300, 2·2^min(n,8)) seconds and the
    /// result is floored at 1 second. For n=1 the cap is 4, so the delay falls between 1 and 4
    /// seconds. For n=8 the cap is 2·256=512, which is held to 300, and higher counts stay at 300.
    /// </summary>
    private static TimeSpan RetryDelay(int attemptCount) => TimeSpan.FromSeconds(Math.Max(1, Random.Shared.NextDouble() * Math.Min(300, 2 * Math.Pow(2, Math.Min(attemptCount, 8)))));
    /// <summary>
    /// Only adds the event to the context. It is written by the caller's SaveChangesAsync within
    /// the same transaction.
    /// </summary>
    private static void AddEvent(AppDbContext db, Guid operationId, string status, string? reason, DateTime nowUtc) => db.OutboundDispatchEvents.Add(new OutboundDispatchEventRecord { Id = Guid.NewGuid(), OperationId = operationId, Status = status, ReasonCode = reason, RecordedAtUtc = nowUtc });
}
