/*
 * Keeps verified preview-policy envelopes per terminal in the database, together with a log of
 * receipts that records what happened to each cursor. A policy is stored by StageAsync, which
 * writes a Downloaded receipt. ActivateAtSafePointAsync then defers it, rejects it or applies it,
 * and RejectAsync can reject a cursor directly. ActiveAsync reads the applied policy back. Every
 * write path recomputes the acceptance floor inside its own transaction and refuses cursors that
 * fall below it. Envelopes are checked again through the verifier, and settings are compared as
 * canonical JSON.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using GalroRa.Application.Security;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>
/// Each public method opens its own context from the factory, so no tracked entities carry over
/// from one call to the next.
/// </summary>
public sealed class EncryptedPreviewPolicyStore(
    EncryptedDbContextFactory factory,
    ISignedConfigurationVerifier verifier)
{
    public async Task<long> AcceptedCursorAsync(
        TerminalScope scope,
        CancellationToken ct = default)
    {
        await using var db = factory.CreateDbContext();
        return await AcceptedCursorAsync(db, scope, ct);
    }

    private static async Task<long> AcceptedCursorAsync(
        AppDbContext db,
        TerminalScope scope,
        CancellationToken ct)
    {
        if (!scope.IsComplete) throw new InvalidDataException(
            "Complete policy scope required.");
        // A terminal's stored rows must all belong to one tenant and store, so a scope change for
        // an existing terminal fails here instead of mixing histories.
        if (await db.PreviewPolicies.AnyAsync(x =>
            x.TerminalId == scope.TerminalId &&
            (x.TenantId != scope.TenantId || x.StoreId != scope.StoreId), ct))
            throw new InvalidDataException(
                "Stored preview policy scope changed.");
        // Rejected records count as well, so rejecting a cursor does not lower the floor.
        var records = await db.PreviewPolicies.Where(x =>
                x.TerminalId == scope.TerminalId)
            .MaxAsync(x => (long?)x.Cursor, ct) ?? 0;
        var receipts = await db.PreviewPolicyReceipts.Where(x =>
                x.TerminalId == scope.TerminalId &&
                x.State == "Downloaded")
            .MaxAsync(x => (long?)x.Cursor, ct) ?? 0;
        // Example: the highest stored record is 4 and the highest Downloaded receipt is 6, so the
        // floor is 6. With neither present the floor is 0.
        return Math.Max(records, receipts);
    }

    public async Task<long> ActiveCursorAsync(
        TerminalScope scope,
        CancellationToken ct = default)
    {
        await using var db = factory.CreateDbContext();
        // SingleOrDefaultAsync throws if more than one active row matches. When nothing is active,
        // the method returns 0.
        return await db.PreviewPolicies.AsNoTracking().Where(x =>
                x.TerminalId == scope.TerminalId &&
                x.TenantId == scope.TenantId &&
                x.StoreId == scope.StoreId && x.IsActive)
            .Select(x => (long?)x.Cursor)
            .SingleOrDefaultAsync(ct) ?? 0;
    }

    public async Task<VerifiedTerminalConfiguration?> ActiveAsync(
        TerminalScope scope,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        await using var db = factory.CreateDbContext();
        var record = await db.PreviewPolicies.AsNoTracking().SingleOrDefaultAsync(x =>
            x.TerminalId == scope.TerminalId &&
            x.TenantId == scope.TenantId && x.StoreId == scope.StoreId &&
            x.IsActive, ct);
        // The stored envelope is validated again at nowUtc, so an active policy that has since
        // expired or failed verification is not returned.
        var verified = record == null ? null : verifier.Validate(
            record.Envelope, scope, record.Cursor, nowUtc);
        // The verified result is returned only if its cursor and canonical settings still equal
        // what was stored. A missing record leaves verified null, so the method returns null.
        return verified?.Cursor == record?.Cursor &&
               verified != null && Settings(verified) == record?.SettingsJson
            ? verified
            : null;
    }

    public async Task StageAsync(
        TerminalScope scope,
        byte[] envelope,
        VerifiedTerminalConfiguration verified,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        // Envelopes larger than 32768 bytes are refused, as is any result whose scope differs,
        // whose cursor is below 1 or whose expiry is not after nowUtc.
        if (!scope.IsComplete || verified.Scope != scope || verified.Cursor < 1 ||
            verified.ExpiresAtUtc <= nowUtc || envelope.Length > 32768)
            throw new InvalidDataException(
                "Only a currently verified preview policy can be staged.");
        // The caller's verified object is not taken on trust. The raw envelope is verified again,
        // and every compared field must agree.
        var native = verifier.Validate(envelope, scope, verified.Cursor, nowUtc);
        if (native == null || native.Cursor != verified.Cursor ||
            native.ExpiresAtUtc != verified.ExpiresAtUtc ||
            native.IssuedAtUtc != verified.IssuedAtUtc ||
            Settings(native) != Settings(verified))
            throw new InvalidDataException(
                "Only a currently verified preview policy can be staged.");
        await using var db = factory.CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var cursor = verified.Cursor;
        var floor = await AcceptedCursorAsync(db, scope, ct);
        // A cursor equal to the floor is allowed, so the same cursor can be staged again. Example:
        // with a floor of 5, cursor 4 throws, while cursor 5 continues.
        if (cursor < floor) throw new InvalidDataException(
            "Preview policy is below the durable verified acceptance floor.");
        var rejected = await db.PreviewPolicyReceipts.AnyAsync(x =>
            x.TerminalId == scope.TerminalId && x.Cursor == cursor &&
            x.State == "Rejected", ct);
        // A rejected cursor is skipped without an error. The transaction is disposed uncommitted,
        // and nothing was written before this point.
        if (rejected)
        {
            return;
        }
        var active = await db.PreviewPolicies.SingleOrDefaultAsync(x =>
            x.TerminalId == scope.TerminalId && x.IsActive, ct);
        // The active row is looked up by terminal only, so a differing tenant or store fails here
        // as well.
        if (active != null && (active.TenantId != scope.TenantId ||
            active.StoreId != scope.StoreId || cursor < active.Cursor))
            throw new InvalidDataException(
                "Preview policy scope or cursor rolled back.");
        var existing = await db.PreviewPolicies.SingleOrDefaultAsync(x =>
            x.TerminalId == scope.TerminalId && x.Cursor == cursor, ct);
        var settings = Settings(verified);
        // Staging the same cursor again only refreshes the envelope and expiry. It adds no second
        // Downloaded receipt and changes no settings.
        if (existing != null)
        {
            if (existing.TenantId != scope.TenantId ||
                existing.StoreId != scope.StoreId ||
                existing.SettingsJson != settings || existing.IsRejected)
                throw new InvalidDataException(
                    "The same cursor resolved to different preview values.");
            existing.Envelope = envelope;
            existing.ExpiresAtUtc = verified.ExpiresAtUtc;
        }
        else
        {
            db.PreviewPolicies.Add(new PreviewPolicyRecord
            {
                Id = Guid.NewGuid(),
                TenantId = scope.TenantId,
                StoreId = scope.StoreId,
                TerminalId = scope.TerminalId,
                Cursor = cursor,
                Envelope = envelope,
                SettingsJson = settings,
                ExpiresAtUtc = verified.ExpiresAtUtc
            });
            // This Downloaded receipt raises the floor that AcceptedCursorAsync returns on later
            // calls.
            Queue(db, scope.TerminalId, cursor, "Downloaded", nowUtc);
        }
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    public async Task<bool> ActivateAtSafePointAsync(
        TerminalScope scope,
        bool safePoint,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        await using var db = factory.CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var floor = await AcceptedCursorAsync(db, scope, ct);
        var active = await db.PreviewPolicies.SingleOrDefaultAsync(x =>
            x.TerminalId == scope.TerminalId && x.IsActive, ct);
        // Only the cursor equal to the floor can be activated, and it must also be above the
        // active one. Example: with a floor of 7 and an active cursor of 5, cursor 7 is chosen. If
        // cursor 7 is rejected, no older cursor is tried.
        var candidate = await db.PreviewPolicies.Where(x =>
                x.TerminalId == scope.TerminalId && x.TenantId == scope.TenantId &&
                x.StoreId == scope.StoreId && x.IsRejected == false &&
                !db.PreviewPolicyReceipts.Any(receipt =>
                    receipt.TerminalId == x.TerminalId &&
                    receipt.Cursor == x.Cursor && receipt.State == "Rejected") &&
                x.Cursor == floor &&
                x.Cursor > (active == null ? 0 : active.Cursor))
            .OrderByDescending(x => x.Cursor)
            .FirstOrDefaultAsync(ct);
        if (candidate == null) return false;
        // Outside a safe point the candidate stays inactive, and a single Deferred receipt records
        // the wait.
        if (!safePoint)
        {
            QueueIfAbsent(db, scope.TerminalId, candidate.Cursor,
                "Deferred", nowUtc);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return false;
        }
        // Validating at nowUtc means a policy that expired after staging is rejected here instead
        // of being applied.
        var native = verifier.Validate(candidate.Envelope, scope,
            candidate.Cursor, nowUtc);
        if (native == null || Settings(native) != candidate.SettingsJson)
        {
            candidate.IsRejected = true;
            QueueIfAbsent(db, scope.TerminalId, candidate.Cursor,
                "Rejected", nowUtc);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return false;
        }
        // The old row's deactivation is saved before the candidate is flagged, so both updates
        // reach the database in that order within the transaction.
        if (active != null)
        {
            active.IsActive = false;
            await db.SaveChangesAsync(ct);
        }
        candidate.IsActive = true;
        QueueIfAbsent(db, scope.TerminalId, candidate.Cursor, "Applied", nowUtc);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return true;
    }

    public async Task RejectAsync(
        TerminalScope scope,
        long cursor,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        // Incomplete scopes and cursors below 1 are ignored without an error.
        if (!scope.IsComplete || cursor < 1) return;
        await using var db = factory.CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var existing = await db.PreviewPolicies.SingleOrDefaultAsync(x =>
            x.TerminalId == scope.TerminalId && x.Cursor == cursor, ct);
        // The active policy cannot be rejected through this path.
        if (existing?.IsActive == true) return;
        // A cursor already rejected, or stored under another scope, is left as it is.
        if (await db.PreviewPolicyReceipts.AnyAsync(x =>
            x.TerminalId == scope.TerminalId && x.Cursor == cursor &&
            x.State == "Rejected", ct) || existing is { IsRejected: true } ||
            existing != null && (existing.TenantId != scope.TenantId ||
            existing.StoreId != scope.StoreId))
        {
            return;
        }
        if (existing != null) existing.IsRejected = true;
        // A Rejected receipt is written even when no record exists yet, so StageAsync will later
        // skip that cursor without an error.
        QueueIfAbsent(db, scope.TerminalId, cursor, "Rejected", nowUtc);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    public async Task<IReadOnlyList<PreviewPolicyReceiptRecord>>
        PendingReceiptsAsync(string terminalId, CancellationToken ct = default)
    {
        await using var db = factory.CreateDbContext();
        // Returns unsent receipts by cursor and, within one cursor, in the order Downloaded,
        // Deferred, Applied, then any other state.
        return await db.PreviewPolicyReceipts.AsNoTracking().Where(x =>
                x.TerminalId == terminalId && x.SentAtUtc == null)
            .OrderBy(x => x.Cursor)
            .ThenBy(x => x.State == "Downloaded" ? 0 :
                x.State == "Deferred" ? 1 : x.State == "Applied" ? 2 : 3)
            .ToArrayAsync(ct);
    }

    public async Task MarkReceiptSentAsync(
        Guid receiptId,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        await using var db = factory.CreateDbContext();
        // The update runs directly in the database. The SentAtUtc null filter keeps the first send
        // time on repeated calls, and an unknown id updates nothing.
        await db.PreviewPolicyReceipts.Where(x => x.Id == receiptId &&
            x.SentAtUtc == null)
            .ExecuteUpdateAsync(setters => setters.SetProperty(
                x => x.SentAtUtc, nowUtc), ct);
    }

    /// <summary>
    /// Keys are sorted ordinally before serialization, so the same settings give the same string
    /// whatever order they were enumerated in.
    /// </summary>
    private static string Settings(VerifiedTerminalConfiguration verified)
        => JsonSerializer.Serialize(verified.PreviewSettings.OrderBy(x =>
            x.Key, StringComparer.Ordinal).ToDictionary(
            x => x.Key, x => x.Value, StringComparer.Ordinal));

    private static void QueueIfAbsent(
        AppDbContext db,
        string terminalId,
        long cursor,
        string state,
        DateTimeOffset nowUtc)
    {
        // This check queries saved rows only. A receipt added to the same context but not yet
        // saved is not seen.
        if (!db.PreviewPolicyReceipts.Any(x => x.TerminalId == terminalId &&
            x.Cursor == cursor && x.State == state))
            Queue(db, terminalId, cursor, state, nowUtc);
    }

    /// <summary>
    /// SentAtUtc is left unset, so the receipt counts as pending. The row is persisted only when
    /// the caller saves.
    /// </summary>
    private static void Queue(
        AppDbContext db,
        string terminalId,
        long cursor,
        string state,
        DateTimeOffset nowUtc)
        => db.PreviewPolicyReceipts.Add(new PreviewPolicyReceiptRecord
        {
            Id = Guid.NewGuid(),
            TerminalId = terminalId,
            Cursor = cursor,
            State = state,
            CreatedAtUtc = nowUtc
        });
}
