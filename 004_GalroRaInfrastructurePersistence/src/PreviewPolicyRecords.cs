/*
 * Holds two row shapes for preview policies: a policy per tenant, store and terminal with a
 * cursor, raw envelope, settings JSON, expiry and active/rejected flags, and a receipt per
 * terminal and cursor with a text state and optional send time.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

public sealed class PreviewPolicyRecord
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = null!;
    public string StoreId { get; set; } = null!;
    public string TerminalId { get; set; } = null!;
    public long Cursor { get; set; }
    /// <summary>
    /// These null-forgiving defaults are still null at runtime, so they must be assigned before
    /// use.
    /// </summary>
    public byte[] Envelope { get; set; } = null!;
    public string SettingsJson { get; set; } = null!;
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public bool IsActive { get; set; }
    public bool IsRejected { get; set; }
}

public sealed class PreviewPolicyReceiptRecord
{
    public Guid Id { get; set; }
    public string TerminalId { get; set; } = null!;
    public long Cursor { get; set; }
    public string State { get; set; } = null!;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset? SentAtUtc { get; set; }
}
