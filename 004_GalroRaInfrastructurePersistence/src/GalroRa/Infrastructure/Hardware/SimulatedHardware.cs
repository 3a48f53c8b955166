using System.Collections.Concurrent;
using GalroRa.Application.Hardware;

namespace GalroRa.Infrastructure.Hardware;

public sealed class SimulatedReceiptPrinter(IEnumerable<ReceiptPrintResult> outcomes) : IReceiptPrinter
{
    /// <summary>
    /// The supplied outcomes are copied into the queue once, at construction.
    /// </summary>
    private readonly ConcurrentQueue<ReceiptPrintResult> _outcomes = new(outcomes);
    public int SendCount { get; private set; }
    public Task<ReceiptPrintResult> SendAsync(byte[] raster, ReceiptPrinterProfile profile, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Validation runs before the counter, so a rejected send leaves SendCount unchanged.
        if (raster.Length == 0 || !profile.Configured) throw new ArgumentException("Simulator requires a rendered receipt and configured profile.");
        SendCount++;
        // With two outcomes queued, the third send returns ProtocolError with "SIMULATOR_EMPTY".
        return Task.FromResult(_outcomes.TryDequeue(out var outcome) ? outcome : new ReceiptPrintResult(ReceiptPrintOutcome.ProtocolError, "SIMULATOR_EMPTY"));
    }
}

public sealed class SimulatedCashDrawer(IEnumerable<DrawerOutcome> outcomes) : ICashDrawer
{
    private readonly ConcurrentQueue<DrawerOutcome> _outcomes = new(outcomes);
    public int OpenCount { get; private set; }
    public Task<DrawerOutcome> OpenAsync(DrawerCommand command, CancellationToken cancellationToken)
    {
        // A cancelled call throws here, before OpenCount is incremented.
        cancellationToken.ThrowIfCancellationRequested();
        OpenCount++;
        return Task.FromResult(_outcomes.TryDequeue(out var outcome) ? outcome : DrawerOutcome.ProtocolError);
    }
}
