/*
 * Declares plain mutable classes with no behavior that carry rows for cart drafts, checkout
 * attempts, committed sales and their lines, cash payments and movements, inventory and stock,
 * sync outbox and inbox, receipts, print jobs and their audit, catalog products and drawer
 * commands. Sale-side money is kept as whole long amounts, while cart drafts keep decimal discount
 * and rate values. Nested data such as cart lines, drafts and event payloads is held as JSON text.
 * Initializers give every non-nullable string a non-null start, and several status fields begin
 * with a state name.
 */
namespace GalroRa.Infrastructure.Persistence;

/// <summary>
/// Cart lines are not child rows here; they are serialized into LinesJson, so reading a draft's
/// items means parsing that text.
/// </summary>
public sealed class CartDraftRecord
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid OwnerId { get; set; }
    public string Status { get; set; } = string.Empty;
    public long Version { get; set; }
    /// <summary>
    /// CartDiscount and TaxRate are decimal, unlike the long amounts on the sale classes, and these
    /// classes do no conversion between the two forms.
    /// </summary>
    public decimal CartDiscount { get; set; }
    public decimal TaxRate { get; set; }
    public string LinesJson { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// Has no Id property of its own; it is identified only by RequestId next to the store, terminal
/// and employee Guids, and the prepared draft is kept as JSON text.
/// </summary>
public sealed class CashCheckoutAttemptRecord
{
    public Guid RequestId { get; set; }
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid EmployeeId { get; set; }
    public string DraftJson { get; set; } = string.Empty;
    public DateTime PreparedAtUtc { get; set; }
}

/// <summary>
/// Holds a LastOrderSequence counter beside the store and terminal Guids, with no Id property; its
/// long type matches SaleRecord.OrderSequence.
/// </summary>
public sealed class TerminalSequenceRecord
{
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public long LastOrderSequence { get; set; }
}

public sealed class SaleRecord
{
    public Guid Id { get; set; }
    public Guid RequestId { get; set; }
    /// <summary>
    /// Defaults to an empty string, so a record that never had the hash set holds "" rather than
    /// null.
    /// </summary>
    public string RequestSha256 { get; set; } = string.Empty;
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid EmployeeId { get; set; }
    public Guid ShiftId { get; set; }
    public long OrderSequence { get; set; }
    public DateTime CommittedAtUtc { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    /// <summary>
    /// These six amounts are independent long fields; this class does not enforce any relation
    /// between them, such as total against subtotal, discount and tax.
    /// </summary>
    public long SubtotalMinor { get; set; }
    public long DiscountMinor { get; set; }
    public long TaxMinor { get; set; }
    public long TotalMinor { get; set; }
    public long CashTenderedMinor { get; set; }
    public long ChangeDueMinor { get; set; }
    public string PolicyVersion { get; set; } = string.Empty;
}

public sealed class SaleLineRecord
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public int Ordinal { get; set; }
    public Guid ProductId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public long UnitPriceMinor { get; set; }
    public long SubtotalMinor { get; set; }
    public long DiscountMinor { get; set; }
    public long TaxMinor { get; set; }
    public long TotalMinor { get; set; }

    /// <summary>
    /// Every field from here down is nullable, so a line can be stored without unit, version, tax
    /// or gross-price data, and readers must handle null for each.
    /// </summary>
    public string? UnitCode { get; set; }
    public string? PriceVersion { get; set; }
    public string? TaxRuleVersion { get; set; }
    public decimal? TaxRate { get; set; }
    public int? TaxBasis { get; set; }
    public long? GrossPriceMinor { get; set; }
    public long? GrossDiscountMinor { get; set; }
}

public sealed class CashPaymentRecord
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public long AmountMinor { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
}

public sealed class CashMovementRecord
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public Guid ShiftId { get; set; }
    public Guid EmployeeId { get; set; }
    public long TenderedMinor { get; set; }
    public long ChangeMinor { get; set; }
    /// <summary>
    /// NetMinor is stored on its own and is not derived here from TenderedMinor and ChangeMinor.
    /// </summary>
    public long NetMinor { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    /// <summary>
    /// A movement created without setting Kind records "Finalized".
    /// </summary>
    public string Kind { get; set; } = "Finalized";
}

public sealed class InventoryMovementRecord
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public Guid SaleLineId { get; set; }
    public Guid StoreId { get; set; }
    public Guid ProductId { get; set; }
    /// <summary>
    /// Decimal, like SaleLineRecord.Quantity, so fractional quantities fit.
    /// </summary>
    public decimal QuantityDelta { get; set; }
    public DateTime OccurredAtUtc { get; set; }
}

public sealed class StockLevelRecord
{
    public Guid StoreId { get; set; }
    public Guid ProductId { get; set; }
    public decimal OnHandQuantity { get; set; }
    public long Version { get; set; }
}

public sealed class SyncOutboxRecord
{
    public Guid OperationId { get; set; }
    public Guid SaleId { get; set; }
    public long EntitySequence { get; set; }
    public string LocalEventJson { get; set; } = string.Empty;
    /// <summary>
    /// A new outbox entry starts as "Pending" unless the caller sets another status.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class ReceiptSnapshotRecord
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public string Language { get; set; } = string.Empty;
    public string LocalReceiptJson { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class PrintJobRecord
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public Guid ReceiptSnapshotId { get; set; }
    /// <summary>
    /// A new job starts as a "Pending" "Original" job with zero attempts, and its claim, retry,
    /// print time and error fields stay null until set.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public string JobType { get; set; } = "Original";
    public int AttemptCount { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string? PrinterProfileSnapshotJson { get; set; }
    public DateTime? NextAttemptAtUtc { get; set; }
    public DateTime? ClaimedAtUtc { get; set; }
    public Guid? ClaimId { get; set; }
    public DateTime? PrintedAtUtc { get; set; }
    public string? LastErrorCode { get; set; }
    public Guid? RequestedByEmployeeId { get; set; }
    public string? RequestReason { get; set; }
}

public sealed class PrintJobAuditRecord
{
    public Guid Id { get; set; }
    public Guid PrintJobId { get; set; }
    public string EventType { get; set; } = string.Empty;
    /// <summary>
    /// Both are nullable, so an audit event may carry no employee and no reason.
    /// </summary>
    public Guid? EmployeeId { get; set; }
    public string? ReasonCode { get; set; }
    public DateTime OccurredAtUtc { get; set; }
}

public sealed class CatalogProductRecord
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    /// <summary>
    /// Every text field defaults to "" except Barcode and SearchBarcode, which may be null; each
    /// display field has a separate Search counterpart that this class does not derive.
    /// </summary>
    public string Sku { get; set; } = "";
    public string SearchSku { get; set; } = "";
    public string Name { get; set; } = "";
    public string SearchName { get; set; } = "";
    public string Category { get; set; } = "";
    public string SearchCategory { get; set; } = "";
    public string? Barcode { get; set; }
    public string? SearchBarcode { get; set; }

    /// <summary>
    /// The price is a whole long amount, while QuantityScale is a separate int.
    /// </summary>
    public long UnitPriceMinor { get; set; }
    public int QuantityScale { get; set; }
    public string UnitCode { get; set; } = "";
    public string CurrencyCode { get; set; } = "";
    public DateTime EffectiveFromUtc { get; set; }
    public bool IsActive { get; set; }
    public string PriceVersion { get; set; } = "";
}

public sealed class DevelopmentSyncOutboxRecord
{
    public Guid OperationId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid EntityId { get; set; }
    public long TerminalSequence { get; set; }
    public long EntitySequence { get; set; }
    public string OperationType { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
    public string? ReasonCode { get; set; }
    /// <summary>
    /// ServerSequence and ServerReceivedAtUtc are nullable here, and the time uses DateTimeOffset,
    /// unlike the DateTime fields on the other records.
    /// </summary>
    public long? ServerSequence { get; set; }
    public DateTimeOffset? ServerReceivedAtUtc { get; set; }
}

public sealed class DevelopmentSyncInboxRecord
{
    public Guid TerminalId { get; set; }
    public long ServerSequence { get; set; }
    public Guid OperationId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string BodyJson { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the outbox copy, the server time is required here.
    /// </summary>
    public DateTimeOffset ServerReceivedAtUtc { get; set; }
}

public sealed class DevelopmentSyncProgressRecord
{
    public Guid TerminalId { get; set; }
    public long LastServerSequence { get; set; }
    public string Checkpoint { get; set; } = string.Empty;
}

public sealed class DrawerCommandRecord
{
    public Guid CommandId { get; set; }
    /// <summary>
    /// SaleId is nullable, so a command can exist without a sale; Outcome starts as "Issued" and
    /// CompletedAtUtc stays null until set.
    /// </summary>
    public Guid? SaleId { get; set; }
    public Guid EmployeeId { get; set; }
    public bool Manual { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string ApprovalReference { get; set; } = string.Empty;
    public string Outcome { get; set; } = "Issued";
    public DateTime IssuedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
}
