/*
 * Entity classes for reviewing rejected sales: one current-status row per operation and a log of
 * review events linked by OperationId.
 */
namespace GalroRa.Infrastructure.Persistence;

public sealed class RejectedSaleReviewRecord
{
    public Guid OperationId { get; set; }
    public Guid SaleId { get; set; }
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public string ReasonCode { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "Rejected" until a review changes it.
    /// </summary>
    public string Status { get; set; } = "Rejected";
    public DateTime RecordedAtUtc { get; set; }
}

public sealed class RejectedSaleReviewEventRecord
{
    public Guid Id { get; set; }
    public Guid OperationId { get; set; }
    /// <summary>
    /// Null when no actor is recorded for the event.
    /// </summary>
    public Guid? ActorId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Note { get; set; }
    public DateTime RecordedAtUtc { get; set; }
}
