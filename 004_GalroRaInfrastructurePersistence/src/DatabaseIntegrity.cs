/*
 * Declares the asynchronous extension points used around persistence: authorizing stock
 * adjustments, judging stock shortfalls, verifying inbound pages and applying inbound messages.
 */
namespace GalroRa.Infrastructure.Persistence;

public interface IStockAdjustmentAuthorizer { Task<StockAdjustmentAuthorization> AuthorizeAsync(StockAdjustmentRequest request, CancellationToken cancellationToken); }
public interface IStockShortfallPolicy { Task<StockShortfallDecision> EvaluateAsync(StockShortfallRequest request, CancellationToken cancellationToken); }
public interface IInboundPageVerifier { Task VerifyAsync(InboundPage page, CancellationToken cancellationToken); }
/// <summary>
/// The applier receives the caller's AppDbContext rather than owning one.
/// </summary>
public interface IInboundMessageApplier { Task ApplyAsync(AppDbContext db, InboundMessage message, CancellationToken cancellationToken); }
