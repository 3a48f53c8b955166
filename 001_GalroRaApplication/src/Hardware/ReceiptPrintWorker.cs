/*
 * Prints queued receipts one job at a time: claim the next job, render it to a raster, send it to
 * the printer, then record the outcome on the queue. Cancellation is rethrown at each stage
 * without finishing the job, while any other failure becomes a recorded result.
 * RecoverInterruptedAsync passes the current UTC time to the queue to mark interrupted jobs and
 * returns the queue's count.
 */
namespace GalroRa.Application.Hardware;

public sealed class ReceiptPrintWorker(
    IReceiptPrintQueue queue,
    IReceiptRasterizer rasterizer,
    IReceiptPrinter printer,
    TimeProvider? timeProvider = null)
{
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public Task<int> RecoverInterruptedAsync(CancellationToken cancellationToken = default) =>
        queue.MarkInterruptedUnknownAsync(_timeProvider.GetUtcNow().UtcDateTime, cancellationToken);

    /// <summary>
    /// Returns false only when no job was claimed. True means one job was finished, whether or not
    /// it printed.
    /// </summary>
    public async Task<bool> ProcessOneAsync(CancellationToken cancellationToken = default)
    {
        var claimed = await queue.ClaimNextAsync(_timeProvider.GetUtcNow().UtcDateTime, cancellationToken);
        if (claimed is null)
        {
            return false;
        }

        byte[] raster;
        try
        {
            raster = await rasterizer.RenderAsync(claimed, cancellationToken);
            if (raster.Length == 0)
            {
                throw new InvalidDataException("Receipt raster is empty.");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A render failure, including an empty raster, is recorded as NotSent because the
            // printer was never called.
            await queue.FinishAsync(
                claimed,
                new ReceiptPrintResult(ReceiptPrintOutcome.NotSent, "RENDER_FAILED"),
                _timeProvider.GetUtcNow().UtcDateTime,
                cancellationToken);
            return true;
        }

        ReceiptPrintResult result;
        try
        {
            result = await printer.SendAsync(raster, claimed.Profile, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // After the printer has been called, a lost connection is not proof
            // of rejection.
            result = new ReceiptPrintResult(ReceiptPrintOutcome.OutcomeUnknown, "PRINT_EXCEPTION");
        }

        await queue.FinishAsync(
            claimed,
            result,
            _timeProvider.GetUtcNow().UtcDateTime,
            cancellationToken);
        return true;
    }
}
