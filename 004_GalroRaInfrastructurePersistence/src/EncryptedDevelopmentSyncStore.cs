/*
 * Keeps a per-terminal sync outbox and inbox for operations marked as synthetic, in the encrypted
 * database. Callers queue validated operations and read them back in batches of pending work by
 * terminal sequence. They then record the server's per-operation outcomes, and finally store
 * recovery feed pages that advance a per-terminal checkpoint. ApplyPageAsync and RebootstrapAsync
 * compare the stored checkpoint with the caller's expected value inside a transaction, so a caller
 * working from a stale checkpoint is refused. Every method opens its own context from the factory,
 * and no state is shared between calls.
 */
using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GalroRa.Contracts.Sync;

namespace GalroRa.Infrastructure.Persistence;

public sealed partial class EncryptedDevelopmentSyncStore(EncryptedDbContextFactory factory)
{
    /// <summary>
    /// Label that every result batch and recovery page must carry before it is applied.
    /// </summary>
    private const string Evidence = "DevelopmentSyntheticSyncOnly";
    public async Task QueueAsync(Guid terminalId, DevelopmentSyncOperation operation, CancellationToken ct = default)
    {
        // Both sequences start at 1 and only schema version 1 is accepted. The payload must also
        // pass IsSynthetic for the operation's entity id.
        if (terminalId == Guid.Empty || operation.OperationId == Guid.Empty || operation.EntityId == Guid.Empty ||
            operation.TerminalSequence < 1 || operation.EntitySequence < 1 || operation.SchemaVersion != 1 ||
            operation.OperationType is not ("SyntheticSaleRecorded" or "SyntheticSaleAnnotation") ||
            !IsSynthetic(operation.PayloadJson, operation.EntityId))
        {
            throw new ArgumentException("Only explicit synthetic operations can be queued.");
        }
        await using var db = factory.CreateDbContext();
        // OperationId is the idempotency key, so queuing the same operation twice is handled here
        // rather than by a failed insert.
        DevelopmentSyncOutboxRecord? existing = await db.DevelopmentSyncOutbox.AsNoTracking()
            .SingleOrDefaultAsync(x => x.OperationId == operation.OperationId, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            // The same id with any different field is refused. The stored Status is not compared,
            // so a replay is accepted even after the server has answered.
            if (existing.TerminalId != terminalId || existing.EntityId != operation.EntityId ||
                existing.TerminalSequence != operation.TerminalSequence || existing.EntitySequence != operation.EntitySequence ||
                existing.OperationType != operation.OperationType || existing.PayloadJson != operation.PayloadJson)
            {
                throw new InvalidDataException("The synthetic operation identity was reused.");
            }
            // An exact repeat is a no-op.
            return;
        }
        db.DevelopmentSyncOutbox.Add(new()
        {
            OperationId = operation.OperationId, TerminalId = terminalId, EntityId = operation.EntityId,
            TerminalSequence = operation.TerminalSequence, EntitySequence = operation.EntitySequence,
            OperationType = operation.OperationType, PayloadJson = operation.PayloadJson
        });
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Returns at most 25 pending rows per call in ascending terminal sequence, so the oldest local
    /// work is sent first. The schema version is rebuilt as the constant 1.
    /// </summary>
    public async Task<IReadOnlyList<DevelopmentSyncOperation>> PendingAsync(Guid terminalId, CancellationToken ct = default)
    {
        await using var db = factory.CreateDbContext();
        DevelopmentSyncOutboxRecord[] rows = await db.DevelopmentSyncOutbox.AsNoTracking()
            .Where(x => x.TerminalId == terminalId && x.Status == "Pending")
            .OrderBy(x => x.TerminalSequence).Take(25).ToArrayAsync(ct).ConfigureAwait(false);
        return rows.Select(x => new DevelopmentSyncOperation(
            x.OperationId, x.EntityId, x.TerminalSequence, x.EntitySequence, x.OperationType, 1, x.PayloadJson)).ToArray();
    }
    /// <summary>
    /// Every outcome must match an outbox row of this terminal. Any exception thrown before
    /// SaveChangesAsync leaves the whole batch unsaved, because tracked changes are only written at
    /// the end.
    /// </summary>
    public async Task ApplyResultsAsync(Guid terminalId, DevelopmentSyncBatchResult batch, CancellationToken ct = default)
    {
        if (batch.EvidenceLabel != Evidence) throw new InvalidDataException("Wrong sync authority.");
        await using var db = factory.CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        foreach (DevelopmentSyncOutcome result in batch.Results)
        {
            DevelopmentSyncOutboxRecord row = await db.DevelopmentSyncOutbox
                .SingleOrDefaultAsync(x => x.OperationId == result.OperationId && x.TerminalId == terminalId, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("Unknown synthetic operation result.");
            // A deferred outcome leaves the row Pending, so PendingAsync returns it again.
            if (result.State is "Deferred") continue;
            // Identity conflicts come without a server sequence. The `or` pattern applies only to
            // ReasonCode, so both reason codes qualify.
            if (result.State is "Rejected" && result.ServerSequence is null &&
                result.ReasonCode is "OPERATION_ID_CONFLICT" or "TERMINAL_SEQUENCE_CONFLICT")
            {
                // Receiving the same conflict again changes nothing. A Pending row becomes
                // Conflict, and a row already settled any other way throws.
                if (row.Status != "Conflict" || row.ReasonCode != result.ReasonCode)
                {
                    if (row.Status != "Pending") throw new InvalidDataException("Conflicting synthetic operation outcome.");
                    row.Status = "Conflict"; row.ReasonCode = result.ReasonCode;
                }
                continue;
            }
            // Every other outcome must be Accepted or Rejected and carry a server sequence above 0
            // and a receipt time.
            if (result.State is not ("Accepted" or "Rejected") || result.ServerSequence is not > 0 || result.ServerReceivedAtUtc is null)
            {
                throw new InvalidDataException("Invalid synthetic operation outcome.");
            }
            // A replayed result must equal what was recorded. For example, Accepted with sequence
            // 7 again is skipped, but Accepted with 8 throws.
            if (row.Status != "Pending")
            {
                if (row.Status != result.State || row.ServerSequence != result.ServerSequence || row.ReasonCode != result.ReasonCode)
                    throw new InvalidDataException("Conflicting synthetic operation outcome.");
                continue;
            }
            row.Status = result.State; row.ReasonCode = result.ReasonCode;
            row.ServerSequence = result.ServerSequence; row.ServerReceivedAtUtc = result.ServerReceivedAtUtc;
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// expectedCheckpoint is null before any page has been stored. Afterwards it is the checkpoint
    /// of the last applied page.
    /// </summary>
    public async Task ApplyPageAsync(Guid terminalId, string? expectedCheckpoint, DevelopmentSyncPage page, CancellationToken ct = default)
    {
        // Recovery pages must be strict synthetic proof pages.
        if (terminalId == Guid.Empty || page.TerminalId != terminalId || page.EvidenceLabel != Evidence ||
            page.PageKind is not ("Snapshot" or "Change") || !Guid.TryParseExact(page.Checkpoint, "N", out _) ||
            page.Items.Any(x => x.ServerSequence < 1 || x.OperationId == Guid.Empty || x.Kind is not ("SyntheticAccepted" or "SyntheticRejected" or "ReviewStarted") ||
                x.BodyJson is null || x.BodyJson.Length > 16_384 || !IsJson(x.BodyJson)))
            throw new InvalidDataException("Invalid synthetic recovery page.");
        await using var db = factory.CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        DevelopmentSyncProgressRecord? progress = await db.DevelopmentSyncProgress.SingleOrDefaultAsync(x => x.TerminalId == terminalId, ct).ConfigureAwait(false);
        // With no progress row, only a null expected checkpoint passes.
        if (progress?.Checkpoint != expectedCheckpoint) throw new InvalidDataException("The recovery checkpoint changed.");
        // The first page stored must be the first page of a snapshot. After that, a page flagged
        // as first is refused, and Snapshot and Change pages may follow.
        if (progress is null && (page.PageKind != "Snapshot" || !page.IsFirstPage) || progress is not null && page.IsFirstPage)
            throw new InvalidDataException("Synthetic recovery must start at the first snapshot page.");
        // Sequences must rise strictly, across pages and within a page. With 40 stored, items 41
        // and 43 pass, while 40 or a 43 followed by 42 throws.
        long last = progress?.LastServerSequence ?? 0;
        foreach (DevelopmentSyncFeedItem item in page.Items)
        {
            if (item.ServerSequence <= last) throw new InvalidDataException("Recovery order regressed.");
            db.DevelopmentSyncInbox.Add(new()
            {
                TerminalId = terminalId, ServerSequence = item.ServerSequence, OperationId = item.OperationId,
                Kind = item.Kind, BodyJson = item.BodyJson, ServerReceivedAtUtc = item.ServerReceivedAtUtc
            });
            last = item.ServerSequence;
        }
        // The checkpoint and last sequence are saved in the same transaction as the inbox rows.
        if (progress is null) db.DevelopmentSyncProgress.Add(new() { TerminalId = terminalId, Checkpoint = page.Checkpoint, LastServerSequence = last });
        else { progress.Checkpoint = page.Checkpoint; progress.LastServerSequence = last; }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Replaces the whole inbox of a terminal with a fresh first snapshot page. It works only when
    /// progress already exists at the expected checkpoint.
    /// </summary>
    public async Task RebootstrapAsync(
        Guid terminalId,
        string expectedCheckpoint,
        DevelopmentSyncPage firstSnapshotPage,
        CancellationToken ct = default)
    {
        // Applies the same item rules as ApplyPageAsync, but the page must be the first snapshot
        // page and the expected checkpoint must not be blank.
        if (terminalId == Guid.Empty || string.IsNullOrWhiteSpace(expectedCheckpoint) ||
            firstSnapshotPage.TerminalId != terminalId || firstSnapshotPage.PageKind != "Snapshot" ||
            !firstSnapshotPage.IsFirstPage || firstSnapshotPage.EvidenceLabel != Evidence ||
            !Guid.TryParseExact(firstSnapshotPage.Checkpoint, "N", out _) ||
            firstSnapshotPage.Items.Any(x => x.ServerSequence < 1 || x.OperationId == Guid.Empty ||
                x.Kind is not ("SyntheticAccepted" or "SyntheticRejected" or "ReviewStarted") ||
                x.BodyJson is null || x.BodyJson.Length > 16_384 || !IsJson(x.BodyJson)))
        {
            throw new InvalidDataException("Invalid synthetic rebootstrap page.");
        }
        await using AppDbContext db = factory.CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        DevelopmentSyncProgressRecord? progress = await db.DevelopmentSyncProgress
            .SingleOrDefaultAsync(x => x.TerminalId == terminalId, ct).ConfigureAwait(false);
        if (progress is null || progress.Checkpoint != expectedCheckpoint)
            throw new InvalidDataException("The recovery checkpoint changed.");
        // Removing the old rows lets the snapshot reuse server sequences already stored for this
        // terminal.
        DevelopmentSyncInboxRecord[] obsolete = await db.DevelopmentSyncInbox
            .Where(x => x.TerminalId == terminalId).ToArrayAsync(ct).ConfigureAwait(false);
        db.DevelopmentSyncInbox.RemoveRange(obsolete);
        // Ordering restarts from 0 rather than from the stored last sequence, because the inbox is
        // rebuilt from scratch.
        long last = 0;
        foreach (DevelopmentSyncFeedItem item in firstSnapshotPage.Items)
        {
            if (item.ServerSequence <= last) throw new InvalidDataException("Rebootstrap order regressed.");
            db.DevelopmentSyncInbox.Add(new()
            {
                TerminalId = terminalId, ServerSequence = item.ServerSequence,
                OperationId = item.OperationId, Kind = item.Kind,
                BodyJson = item.BodyJson, ServerReceivedAtUtc = item.ServerReceivedAtUtc
            });
            last = item.ServerSequence;
        }
        progress.Checkpoint = firstSnapshotPage.Checkpoint;
        progress.LastServerSequence = last;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// A terminal with no progress row yields (null, 0), which matches the expected checkpoint for
    /// a first ApplyPageAsync call.
    /// </summary>
    public async Task<(string? Checkpoint, long LastServerSequence)> ProgressAsync(Guid terminalId, CancellationToken ct = default)
    {
        await using var db = factory.CreateDbContext();
        var progress = await db.DevelopmentSyncProgress.AsNoTracking().SingleOrDefaultAsync(x => x.TerminalId == terminalId, ct).ConfigureAwait(false);
        return (progress?.Checkpoint, progress?.LastServerSequence ?? 0);
    }
    /// <summary>
    /// Only a JSON object counts. Arrays and scalars return false, and text that fails to parse
    /// returns false through the caught JsonException.
    /// </summary>
    private static bool IsJson(string value)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(value);
            JsonElement root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException) { return false; }
    }
}
