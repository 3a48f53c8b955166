/*
 * Declares the cart draft states and a store that reads drafts by id, lists them by store,
 * terminal and owner, and saves them against an expected version.
 */
namespace GalroRa.Application.Drafts;

public enum CartDraftStatus { Active, Parked, Discarded }

public interface ICartDraftStore
{
    Task<CartDraft?> ReadAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CartDraft>> ListAsync(
        Guid storeId,
        Guid terminalId,
        Guid ownerId,
        CancellationToken cancellationToken = default);

    Task<CartDraft> SaveAsync(
        CartDraft draft,
        long expectedVersion,
        CancellationToken cancellationToken = default);
}
