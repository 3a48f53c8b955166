/*
 * Defines the stored shapes for stock counts, signed ledger movements, opening balances and manual
 * adjustments, all using decimal quantities with a unit code. It also defines the request and
 * decision passed to a stock shortfall policy, and one policy that never allows a shortfall.
 */
namespace GalroRa.Infrastructure.Persistence;
/// <summary>
/// A new count starts as "PendingReview"; nothing here computes Difference from the baseline and
/// counted quantities.
/// </summary>
public sealed class StockCountRecord{public Guid Id{get;set;}public Guid StoreId{get;set;}public Guid TerminalId{get;set;}public Guid EmployeeId{get;set;}public Guid ProductId{get;set;}public string UnitCode{get;set;}=string.Empty;public long BaselineVersion{get;set;}public decimal BaselineQuantity{get;set;}public decimal CountedQuantity{get;set;}public decimal Difference{get;set;}public string Reason{get;set;}=string.Empty;public string ApprovalReference{get;set;}=string.Empty;public DateTime CountedAtUtc{get;set;}public string Status{get;set;}="PendingReview";}
public sealed class StockLedgerEntryRecord
{
    public Guid Id { get; set; }

    public string MovementType { get; set; } = string.Empty;

    public Guid StoreId { get; set; }

    public Guid ProductId { get; set; }

    /// <summary>
    /// Terminal and employee are optional on a ledger entry, unlike on counts and adjustments,
    /// where they are always set.
    /// </summary>
    public Guid? TerminalId { get; set; }

    public Guid? EmployeeId { get; set; }

    /// <summary>
    /// Signed change, so one record type carries both increases and decreases.
    /// </summary>
    public decimal QuantityDelta { get; set; }

    public string? UnitCode { get; set; }

    public string ReferenceType { get; set; } = string.Empty;

    public Guid ReferenceId { get; set; }

    public DateTime OccurredAtUtc { get; set; }

    /// <summary>
    /// Nothing here assigns or checks these two values.
    /// </summary>
    public Guid OperationId { get; set; }
    public int MovementSequence { get; set; }

    public string? StockExceptionReason { get; set; }
    public string? StockApprovalReference { get; set; }

}
public sealed class StockOpeningBalanceRecord
{
    public Guid StoreId { get; set; }

    public Guid ProductId { get; set; }

    public decimal Quantity { get; set; }
    public DateTime CapturedAtUtc { get; set; }
    public string UnitCode { get; set; } = string.Empty;

    public string Provenance { get; set; } = string.Empty;

}
public sealed record StockShortfallRequest(Guid StoreId,Guid TerminalId,Guid EmployeeId,Guid ProductId,decimal RequestedQuantity,decimal AvailableQuantity,string SalePolicyVersion);
public sealed record StockShortfallDecision(bool AllowWithWarning,string Reason,string ApprovalReference);
/// <summary>
/// Ignores the request and always returns a denied decision with empty reason and approval, already
/// completed and without awaiting anything.
/// </summary>
public sealed class BlockStockShortfallPolicy:IStockShortfallPolicy{public Task<StockShortfallDecision> EvaluateAsync(StockShortfallRequest request,CancellationToken cancellationToken)=>Task.FromResult(new StockShortfallDecision(false,string.Empty,string.Empty));}
/// <summary>
/// Carries a signed delta with a reason and an approval reference, keyed by operation id rather
/// than its own id.
/// </summary>
public sealed class StockAdjustmentRecord{public Guid OperationId{get;set;}public Guid StoreId{get;set;}public Guid TerminalId{get;set;}public Guid EmployeeId{get;set;}public Guid ProductId{get;set;}public decimal QuantityDelta{get;set;}public string UnitCode{get;set;}=string.Empty;public string Reason{get;set;}=string.Empty;public string ApprovalReference{get;set;}=string.Empty;public DateTime OccurredAtUtc{get;set;}}
