/*
 * Immutable per-operation result with a state string, where the reason code, server sequence and
 * timestamp may each be null.
 */
namespace GalroRa.Contracts.Sync;

public sealed record DevelopmentSyncOutcome(
    Guid OperationId,
    string State,
    string? ReasonCode,
    long? ServerSequence,
    DateTimeOffset? ServerReceivedAtUtc);
