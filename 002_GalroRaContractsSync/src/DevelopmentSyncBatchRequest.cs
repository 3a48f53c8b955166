/*
 * Immutable record wrapping a read-only list of operations as one batch.
 */
namespace GalroRa.Contracts.Sync;

public sealed record DevelopmentSyncBatchRequest(
    IReadOnlyList<DevelopmentSyncOperation> Operations);
