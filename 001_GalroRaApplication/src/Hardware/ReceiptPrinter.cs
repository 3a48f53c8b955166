/*
 * Declares the receipt printing contracts. The queue hands out a claimed job, the rasterizer
 * renders it to bytes, and the printer sends those bytes with a captured profile and returns a
 * result, which the queue's FinishAsync takes with the job. Reprints use a separate authorization
 * and queue request, and both take a reason.
 */
namespace GalroRa.Application.Hardware;

public enum ReceiptPrintOutcome { Printed, NotSent, OutcomeUnknown, ProtocolError }

public interface IReceiptRasterizer
{
    Task<byte[]> RenderAsync(ClaimedReceiptPrintJob job, CancellationToken cancellationToken);
}

public interface IReceiptPrinter
{
    Task<ReceiptPrintResult> SendAsync(
        byte[] raster,
        ReceiptPrinterProfile profile,
        CancellationToken cancellationToken);
}

public interface IReceiptPrinterProfileProvider
{
    ReceiptPrinterProfile Capture();
}

public interface IReceiptConfirmationReader
{
    /// <summary>
    /// The lookup is scoped by sale, store, terminal and employee together, and the result may be
    /// null.
    /// </summary>
    Task<ReceiptConfirmationData?> ReadAsync(
        Guid saleId,
        Guid storeId,
        Guid terminalId,
        Guid employeeId,
        CancellationToken cancellationToken);
}

public interface IReceiptPrintQueue
{
    Task<Guid> RequestReprintAsync(
        Guid saleId,
        Guid employeeId,
        string reason,
        CancellationToken cancellationToken);
    Task<ClaimedReceiptPrintJob?> ClaimNextAsync(DateTime nowUtc, CancellationToken cancellationToken);
    Task FinishAsync(
        ClaimedReceiptPrintJob job,
        ReceiptPrintResult result,
        DateTime nowUtc,
        CancellationToken cancellationToken);
    Task<int> MarkInterruptedUnknownAsync(DateTime nowUtc, CancellationToken cancellationToken);
}

public interface IReprintAuthorization
{
    Task<bool> AuthorizeAsync(
        Guid saleId,
        Guid employeeId,
        string reason,
        CancellationToken cancellationToken);
}
