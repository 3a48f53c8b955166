/*
 * Defines two row shapes for outbound sync dispatch. The first holds one operation's sale, store
 * and terminal identity, local sequence, contract and schema version, JSON payload with its
 * SHA-256 text, and mutable delivery state: attempts, next attempt, claim, last error, server
 * sequence and receipt, and rejection. The second records one status change, tied back by
 * OperationId, with an optional reason code.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

public sealed class OutboundDispatchRecord
{
    public Guid OperationId { get; set; }
    public Guid SaleId { get; set; }
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public long LocalSequence { get; set; }
    public int SchemaVersion { get; set; }
    public string ContractId { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public string PayloadSha256 { get; set; } = string.Empty;
    /// <summary>
    /// New records start as Pending unless the caller assigns another status.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public int AttemptCount { get; set; }
    public DateTime? NextAttemptAtUtc { get; set; }
    public Guid? ClaimId { get; set; }
    public DateTime? ClaimedAtUtc { get; set; }
    public string? LastErrorCode { get; set; }
    public long? ServerSequence { get; set; }
    public DateTime? ServerReceivedAtUtc { get; set; }
    public string? RejectionCode { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public sealed class OutboundDispatchEventRecord
{
    public Guid Id { get; set; }
    public Guid OperationId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ReasonCode { get; set; }
    public DateTime RecordedAtUtc { get; set; }
}
