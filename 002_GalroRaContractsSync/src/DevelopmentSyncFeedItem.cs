/*
 * Immutable feed entry linking an operation id to its server sequence number, kind, JSON body and
 * server-received timestamp.
 */
namespace GalroRa.Contracts.Sync;

public sealed record DevelopmentSyncFeedItem(
    long ServerSequence,
    string Kind,
    Guid OperationId,
    string BodyJson,
    DateTimeOffset ServerReceivedAtUtc);
