/*
 * Plain entity classes for inbound replication: a per-terminal progress checkpoint and the inbox
 * of accepted messages. They carry no behaviour; both are scoped by tenant, store and terminal
 * identifiers.
 */
namespace GalroRa.Infrastructure.Persistence;

/// <summary>Replication checkpoint for one scoped terminal.</summary>
public sealed class InboundProgressRecord
{
    public Guid TenantId { get; set; }
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public string SnapshotId { get; set; } = string.Empty;
    /// <summary>
    /// A new progress record begins in the "Snapshot" state unless set.
    /// </summary>
    public string State { get; set; } = "Snapshot";
    public string Checkpoint { get; set; } = string.Empty;
    /// <summary>
    /// Highest server sequence recorded for this terminal's inbound stream.
    /// </summary>
    public long LastServerSequence { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>One accepted inbound message, stored with its scope.</summary>
public sealed class InboundInboxRecord
{
    public Guid MessageId { get; set; }
    public Guid TenantId { get; set; }
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid? OperationId { get; set; }
    /// <summary>
    /// The message's position in the server sequence, which LastServerSequence on the progress
    /// record tracks.
    /// </summary>
    public long ServerSequence { get; set; }
    public int SchemaVersion { get; set; }
    public string SnapshotId { get; set; } = string.Empty;
    public string MessageType { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    /// <summary>
    /// Hash text stored next to PayloadJson for the payload.
    /// </summary>
    public string PayloadSha256 { get; set; } = string.Empty;
    public bool IsTombstone { get; set; }
    /// <summary>
    /// New inbox records default to "Processed".
    /// </summary>
    public string Status { get; set; } = "Processed";
    public DateTime ReceivedAtUtc { get; set; }
}
