/*
 * Immutable operation record carrying operation and entity ids, terminal and entity sequence
 * numbers, and a schema-versioned JSON payload.
 */
namespace GalroRa.Contracts.Sync;

public sealed record DevelopmentSyncOperation(
    Guid OperationId,
    Guid EntityId,
    long TerminalSequence,
    long EntitySequence,
    string OperationType,
    int SchemaVersion,
    string PayloadJson);
