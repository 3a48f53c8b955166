/*
 * Saves, parks, resumes, lists, recovers and discards cart drafts held in an ICartDraftStore. A
 * draft changes status by saving a copy made with `with`, and the draft's loaded Version is passed
 * as the expected version. Resume and recover first require store, terminal and owner to match the
 * caller, and throw DraftAccessDeniedException if they do not. Only a parked draft can be resumed,
 * and a discarded draft can be neither recovered nor saved as active work.
 */
namespace GalroRa.Application.Drafts;

public sealed record CartDraftLine(
    string ProductKey,
    string Sku,
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    string UnitCode);

public sealed record CartDraft(
    Guid Id,
    Guid StoreId,
    Guid TerminalId,
    Guid OwnerId,
    long Version,
    CartDraftStatus Status,
    decimal CartDiscount,
    decimal TaxRate,
    IReadOnlyList<CartDraftLine> Lines,
    DateTime UpdatedAtUtc)
{
    /// <summary>
    /// All four ids must be non-empty, Version and CartDiscount non-negative, and TaxRate a
    /// fraction from 0 to 1, so 0.2 passes and 20 fails; at most 500 lines are allowed. Each line
    /// needs a product key, description and unit code, a positive quantity, and a discount percent
    /// from 0 to 100.
    /// </summary>
    public void Validate()
    {
        if (Id == Guid.Empty || StoreId == Guid.Empty || TerminalId == Guid.Empty ||
            OwnerId == Guid.Empty || Version < 0 || CartDiscount < 0 ||
            TaxRate is < 0 or > 1 || Lines.Count > 500)
        {
            throw new ArgumentException("Invalid draft identity or amounts.");
        }
        if (Lines.Any(x =>
                string.IsNullOrWhiteSpace(x.ProductKey) || x.ProductKey.Length > 128 ||
                x.Sku.Length > 128 || string.IsNullOrWhiteSpace(x.Description) ||
                x.Description.Length > 512 || x.Quantity <= 0 || x.UnitPrice < 0 ||
                x.DiscountPercent is < 0 or > 100 || string.IsNullOrWhiteSpace(x.UnitCode) ||
                x.UnitCode.Length > 32))
        {
            throw new ArgumentException("Invalid draft line.");
        }
    }
}

public sealed class DraftVersionConflictException() :
    InvalidOperationException("Draft changed since it was loaded.");

public sealed class DraftAccessDeniedException() :
    UnauthorizedAccessException("Draft is unavailable to this owner and terminal.");

public sealed class CartDraftUseCase(ICartDraftStore store)
{
    public async Task<CartDraft> SaveAsync(
        CartDraft draft,
        long expectedVersion,
        CancellationToken cancellationToken = default)
    {
        draft.Validate();
        // DiscardAsync does not go through this method; it calls the store directly.
        if (draft.Status == CartDraftStatus.Discarded)
        {
            throw new InvalidOperationException(
                "A discarded draft cannot be saved as active work.");
        }
        return await store.SaveAsync(draft, expectedVersion, cancellationToken);
    }

    public async Task<CartDraft> ParkAsync(
        CartDraft draft,
        CancellationToken cancellationToken = default)
    {
        // Parking goes through SaveAsync, so the parked copy is also validated.
        if (draft.Lines.Count == 0 || draft.Status == CartDraftStatus.Discarded)
        {
            throw new InvalidOperationException("Only a nonempty active draft can be parked.");
        }
        return await SaveAsync(draft with { Status = CartDraftStatus.Parked }, draft.Version, cancellationToken);
    }

    public async Task<CartDraft> ResumeAsync(
        Guid id,
        Guid storeId,
        Guid terminalId,
        Guid ownerId,
        CancellationToken cancellationToken = default)
    {
        var draft = await store.ReadAsync(id, cancellationToken) ??
            throw new KeyNotFoundException("Draft was not found.");
        // A mismatch in any of the three fields is refused with the same exception, without saying
        // which field differed.
        if (draft.StoreId != storeId || draft.TerminalId != terminalId || draft.OwnerId != ownerId)
        {
            throw new DraftAccessDeniedException();
        }
        if (draft.Status != CartDraftStatus.Parked)
        {
            throw new InvalidOperationException("Draft is not parked.");
        }
        // Resume skips Validate and saves directly, with the stored version as the expected
        // version.
        return await store.SaveAsync(draft with { Status = CartDraftStatus.Active }, draft.Version, cancellationToken);
    }

    public Task<IReadOnlyList<CartDraft>> ListAsync(
        Guid storeId,
        Guid terminalId,
        Guid ownerId,
        CancellationToken cancellationToken = default) =>
        store.ListAsync(storeId, terminalId, ownerId, cancellationToken);

    public async Task<CartDraft> RecoverAsync(
        Guid id,
        Guid storeId,
        Guid terminalId,
        Guid ownerId,
        CancellationToken cancellationToken = default)
    {
        var draft = await store.ReadAsync(id, cancellationToken) ??
            throw new KeyNotFoundException("Draft was not found.");
        if (draft.StoreId != storeId || draft.TerminalId != terminalId || draft.OwnerId != ownerId)
        {
            throw new DraftAccessDeniedException();
        }
        // Parked and active drafts are returned as read, with no status change and no save.
        if (draft.Status == CartDraftStatus.Discarded)
        {
            throw new InvalidOperationException("Draft was discarded.");
        }
        return draft;
    }

    public async Task DiscardAsync(CartDraft draft, CancellationToken cancellationToken = default)
    {
        // Only the fields are validated, not the status, so an already discarded draft is still
        // passed on to the store.
        draft.Validate();
        await store.SaveAsync(draft with { Status = CartDraftStatus.Discarded }, draft.Version, cancellationToken);
    }
}
