/*
 * Stores cart drafts in the encrypted database with optimistic versioning. Each call opens its own
 * context from EncryptedDbContextFactory, and the reads use no tracking. SaveAsync runs inside a
 * serializable transaction that checks the expected version, the draft's store, terminal and
 * owner, and the status transition. Only then does it bump the version and serialize the lines to
 * JSON. Map turns stored rows back into CartDraft values for every method.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using GalroRa.Application.Drafts;

namespace GalroRa.Infrastructure.Persistence;

public sealed class SqliteCartDraftStore : ICartDraftStore
{
    private readonly EncryptedDbContextFactory factory;
    public SqliteCartDraftStore(EncryptedDbContextFactory factory) => this.factory = factory;

    public async Task<CartDraft?> ReadAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = factory.CreateDbContext();
        var record = await db.CartDrafts.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, cancellationToken);
        return record is null ? null : Map(record);
    }

    public async Task<IReadOnlyList<CartDraft>> ListAsync(Guid storeId, Guid terminalId, Guid ownerId, CancellationToken cancellationToken = default)
    {
        await using var db = factory.CreateDbContext();
        // Returns at most the 100 most recently updated non-discarded drafts for this store,
        // terminal and owner.
        var records = await db.CartDrafts.AsNoTracking()
            .Where(x => x.StoreId == storeId && x.TerminalId == terminalId &&
                x.OwnerId == ownerId && x.Status != nameof(CartDraftStatus.Discarded))
            .OrderByDescending(x => x.UpdatedAtUtc).Take(100).ToListAsync(cancellationToken);
        return records.Select(Map).ToArray();
    }

    public async Task<CartDraft> SaveAsync(CartDraft draft, long expectedVersion,
        CancellationToken cancellationToken = default)
    {
        draft.Validate();
        // The draft's own Version must equal expectedVersion, so a caller cannot pass one version
        // while holding a draft of another.
        if (expectedVersion < 0 || draft.Version != expectedVersion) throw new DraftVersionConflictException();
        await using var db = factory.CreateDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        var record = await db.CartDrafts.SingleOrDefaultAsync(x => x.Id == draft.Id, cancellationToken);
        if (record is null)
        {
            // A missing row can be created only from version 0, and never directly as Discarded.
            if (expectedVersion != 0 || draft.Status == CartDraftStatus.Discarded)
                throw new DraftVersionConflictException();
            record = new CartDraftRecord { Id = draft.Id, StoreId = draft.StoreId, TerminalId = draft.TerminalId, OwnerId = draft.OwnerId };
            db.CartDrafts.Add(record);
        }
        else
        {
            // An existing id that belongs to another store, terminal or owner is an access
            // failure, not a version conflict.
            if (record.StoreId != draft.StoreId || record.TerminalId != draft.TerminalId || record.OwnerId != draft.OwnerId)
                throw new DraftAccessDeniedException();
            // A stale version or an already discarded draft is a conflict, so Discarded cannot be
            // left.
            if (record.Version != expectedVersion || record.Status == nameof(CartDraftStatus.Discarded))
                throw new DraftVersionConflictException();
            if (!AllowedTransition(Enum.Parse<CartDraftStatus>(record.Status), draft.Status))
                throw new InvalidOperationException("Invalid draft status transition.");
        }
        // Saving at expected version 3 stores and returns 4; checked makes an overflow of long
        // throw instead of wrapping.
        record.Version = checked(expectedVersion + 1);
        record.Status = draft.Status.ToString();
        record.CartDiscount = draft.CartDiscount;
        record.TaxRate = draft.TaxRate;
        record.LinesJson = System.Text.Json.JsonSerializer.Serialize(draft.Lines);
        record.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return Map(record);
    }

    /// <summary>
    /// Active and Parked may move to Active, Parked or Discarded, and any other stored status is
    /// refused.
    /// </summary>
    private static bool AllowedTransition(CartDraftStatus oldStatus, CartDraftStatus nextStatus) => oldStatus switch
    {
        CartDraftStatus.Active => nextStatus is CartDraftStatus.Active or CartDraftStatus.Parked or CartDraftStatus.Discarded,
        CartDraftStatus.Parked => nextStatus is CartDraftStatus.Active or CartDraftStatus.Parked or CartDraftStatus.Discarded,
        _ => false
    };

    /// <summary>
    /// A LinesJson of "null" maps to an empty line array, and an unknown Status string makes
    /// Enum.Parse throw.
    /// </summary>
    private static CartDraft Map(CartDraftRecord record) => new(record.Id, record.StoreId,
        record.TerminalId, record.OwnerId, record.Version,
        Enum.Parse<CartDraftStatus>(record.Status),
        record.CartDiscount, record.TaxRate,
        System.Text.Json.JsonSerializer.Deserialize<CartDraftLine[]>(record.LinesJson) ??
            Array.Empty<CartDraftLine>(), record.UpdatedAtUtc);
}
