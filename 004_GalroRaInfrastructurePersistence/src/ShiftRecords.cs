/*
 * Persistence shapes for a cash shift, its cash movements, its counted denominations and its audit
 * entries, with each child row pointing back through ShiftId. Amounts are held as 64-bit integers
 * next to a currency code. On ShiftRecord the close time, close figures, closing employee and note
 * are nullable, and Status starts as "Open".
 */
namespace GalroRa.Infrastructure.Persistence;

public sealed class ShiftRecord
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid EmployeeId { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public long OpeningFloatMinor { get; set; }
    public string Status { get; set; } = "Open";
    public DateTime OpenedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public long? ExpectedMinor { get; set; }
    public long? CountedMinor { get; set; }
    public long? VarianceMinor { get; set; }
    public Guid? ClosedByEmployeeId { get; set; }
    public string? CloseNote { get; set; }
}

public sealed class ShiftCashEventRecord
{
    public Guid Id { get; set; }
    public Guid ShiftId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = string.Empty;
    public long AmountMinor { get; set; }
    public Guid EmployeeId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string ApprovalReference { get; set; } = string.Empty;
}

/// <summary>
/// Has no Id property and carries only the shift reference, a denomination amount and its quantity.
/// </summary>
public sealed class ShiftDenominationRecord
{
    public Guid ShiftId { get; set; }
    public long DenominationMinor { get; set; }
    public long Quantity { get; set; }
}

public sealed class ShiftAuditRecord
{
    public Guid Id { get; set; }
    public Guid ShiftId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public Guid ActorId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public string? Note { get; set; }
}
