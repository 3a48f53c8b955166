/*
 * Immutable record pairing a read-only list of per-operation outcomes with one evidence label
 * string.
 */
namespace GalroRa.Contracts.Sync;

public sealed record DevelopmentSyncBatchResult(
    IReadOnlyList<DevelopmentSyncOutcome> Results,
    string EvidenceLabel);
