/*
 * Integration tests for receipt printing, reprints, receipt confirmation, the cash drawer journal
 * and keyboard-wedge scan capture. Each database test starts from a fresh TestDatabase. Most
 * complete a sale through test.SaleAsync, which leaves a print job for that sale. They then drive
 * ReceiptPrintWorker or DrawerUseCase with simulated devices whose scripted outcomes are used up
 * in order. JobAsync reads back the newest stored job for a sale. The private doubles let a test
 * move time forward, force an empty render and make the drawer throw.
 */
using GalroRa.Application.Hardware;
using GalroRa.Infrastructure.Hardware;
using GalroRa.Infrastructure.Persistence;
using GalroRa.Stubs;
using Microsoft.EntityFrameworkCore;
using static GalroRa.Tests.TestDatabase;

namespace GalroRa.Tests;

public class ReceiptAndDeviceTests
{
    /// <summary>
    /// Time the test moves forward by hand. The retry test advances Now to make a failed job due
    /// again instead of waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class EmptyRender : IReceiptRasterizer
    {
        /// <summary>
        /// Always yields zero bytes; the retry test shows the worker records this as RENDER_FAILED.
        /// </summary>
        public Task<byte[]> RenderAsync(ClaimedReceiptPrintJob job, CancellationToken cancellationToken) => Task.FromResult(Array.Empty<byte>());
    }

    private sealed class BrokenDrawer : ICashDrawer
    {
        /// <summary>
        /// Throws on every open; the drawer test expects DrawerUseCase to report OutcomeUnknown
        /// rather than pass the exception on.
        /// </summary>
        public Task<DrawerOutcome> OpenAsync(DrawerCommand command, CancellationToken cancellationToken) => throw new IOException("Port lost.");
    }

    private static async Task<PrintJobRecord> JobAsync(TestDatabase test, Guid saleId)
    {
        await using var db = test.Factory.CreateDbContext();
        // Picks the newest job by CreatedAtUtc, so after a reprint it returns the reprint. It
        // reads without tracking, so each call sees what is stored, and it throws when the sale
        // has no job.
        return await db.PrintJobs.AsNoTracking().OrderBy(x => x.CreatedAtUtc).LastAsync(x => x.SaleId == saleId);
    }

    [Fact]
    public async Task Print_worker_prints_the_sale_receipt()
    {
        using var test = await CreateAsync();
        var (_, _, _, sale) = await test.SaleAsync();
        var printer = new SimulatedReceiptPrinter([new ReceiptPrintResult(ReceiptPrintOutcome.Printed)]);
        var worker = new ReceiptPrintWorker(new SqliteReceiptPrintQueue(test.Factory), new TextReceiptRasterizer(), printer);

        // The first call handles the sale's job. The second returns false because nothing is left
        // to do.
        Assert.True(await worker.ProcessOneAsync());
        Assert.Equal("Printed", (await JobAsync(test, sale.SaleId)).Status);
        Assert.False(await worker.ProcessOneAsync());
    }

    [Fact]
    public async Task Print_worker_retries_unsent_and_never_repeats_uncertain_receipts()
    {
        using var test = await CreateAsync();
        var clock = new Clock();
        var queue = new SqliteReceiptPrintQueue(test.Factory);
        // The three scripted results are used in order across the sales below: NotSent, then
        // OutcomeUnknown, then ProtocolError.
        var printer = new SimulatedReceiptPrinter([new ReceiptPrintResult(ReceiptPrintOutcome.NotSent, "PAPER_OUT"),
            new ReceiptPrintResult(ReceiptPrintOutcome.OutcomeUnknown, "TIMEOUT"), new ReceiptPrintResult(ReceiptPrintOutcome.ProtocolError, "BAD_REPLY")]);
        var worker = new ReceiptPrintWorker(queue, new TextReceiptRasterizer(), printer, clock);

        var unsent = (await test.SaleAsync()).Sale;
        Assert.True(await worker.ProcessOneAsync());
        var failed = await JobAsync(test, unsent.SaleId);
        Assert.Equal(("Failed", "PAPER_OUT"), (failed.Status, failed.LastErrorCode));
        Assert.NotNull(failed.NextAttemptAtUtc);
        // The failed job's next attempt time is still in the future, so nothing is due yet.
        Assert.False(await worker.ProcessOneAsync());
        // Moving the clock forward 10 seconds makes the failed job due, and it takes the second
        // scripted result.
        clock.Now += TimeSpan.FromSeconds(10);
        Assert.True(await worker.ProcessOneAsync());
        Assert.Equal("OutcomeUnknown", (await JobAsync(test, unsent.SaleId)).Status);
        clock.Now += TimeSpan.FromMinutes(10);
        // Even ten minutes later an OutcomeUnknown job is not picked again, so a receipt that may
        // have printed is never sent twice.
        Assert.False(await worker.ProcessOneAsync());

        var protocol = (await test.SaleAsync()).Sale;
        Assert.True(await worker.ProcessOneAsync());
        // A protocol error is also stored as OutcomeUnknown, since the printer may have acted on
        // the job.
        Assert.Equal("OutcomeUnknown", (await JobAsync(test, protocol.SaleId)).Status);

        var productId = Guid.NewGuid();
        await test.AddStockAsync(productId, 1);
        // The repository here is built from the factory alone. The sale's job lands in
        // NeedsConfiguration, and the worker leaves it alone.
        var unconfigured = await new GalroRa.Application.Sales.CashSaleUseCase(new Caller(), new SqliteCashSaleRepository(test.Factory))
            .CompleteAsync(ToDraft(Quote(productId), await test.OpenShiftAsync()));
        Assert.False(await worker.ProcessOneAsync());
        Assert.Equal("NeedsConfiguration", (await JobAsync(test, unconfigured.SaleId)).Status);

        var empty = (await test.SaleAsync()).Sale;
        Assert.True(await new ReceiptPrintWorker(queue, new EmptyRender(), printer, clock).ProcessOneAsync());
        var renderFailed = await JobAsync(test, empty.SaleId);
        // SendCount is still 3, so the empty render failed before the printer was called.
        Assert.Equal(("Failed", "RENDER_FAILED", 3), (renderFailed.Status, renderFailed.LastErrorCode, printer.SendCount));

        var interrupted = (await test.SaleAsync()).Sale;
        // Claiming the job directly, without printing, leaves it as a crash mid-print would.
        // Recovery then turns exactly that one claimed job into OutcomeUnknown.
        Assert.Equal(interrupted.SaleId, (await queue.ClaimNextAsync(clock.Now.UtcDateTime, default))!.SaleId);
        Assert.Equal(1, await worker.RecoverInterruptedAsync());
        Assert.Equal("OutcomeUnknown", (await JobAsync(test, interrupted.SaleId)).Status);
    }

    [Fact]
    public async Task Reprint_is_authorized_queued_for_the_same_receipt_and_printed()
    {
        using var test = await CreateAsync();
        var (_, _, _, sale) = await test.SaleAsync();
        var original = await JobAsync(test, sale.SaleId);

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new SqliteReceiptPrintQueue(test.Factory, new DenyReprintAuthorization(), new Caller()).RequestReprintAsync(sale.SaleId, EmployeeId, "Customer copy", default));
        var queue = new SqliteReceiptPrintQueue(test.Factory, new Caller(), new Caller());
        // A reason made only of whitespace is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => queue.RequestReprintAsync(sale.SaleId, EmployeeId, " ", default));
        var jobId = await queue.RequestReprintAsync(sale.SaleId, EmployeeId, "Customer copy", default);

        var reprint = await JobAsync(test, sale.SaleId);
        // The reprint is a new job of type Reprint that points at the original receipt snapshot
        // rather than a new one.
        Assert.Equal((jobId, "Reprint", original.ReceiptSnapshotId), (reprint.Id, reprint.JobType, reprint.ReceiptSnapshotId));
        var worker = new ReceiptPrintWorker(queue, new TextReceiptRasterizer(),
            new SimulatedReceiptPrinter([new ReceiptPrintResult(ReceiptPrintOutcome.Printed), new ReceiptPrintResult(ReceiptPrintOutcome.Printed)]));
        Assert.True(await worker.ProcessOneAsync());
        // Two jobs are pending, the original and the reprint, and each takes one scripted Printed.
        Assert.True(await worker.ProcessOneAsync());
        Assert.Equal("Printed", (await JobAsync(test, sale.SaleId)).Status);
    }

    [Fact]
    public async Task Receipt_confirmation_reads_the_receipt_and_newest_print_status_in_scope()
    {
        using var test = await CreateAsync();
        var (_, _, _, sale) = await test.SaleAsync();
        var reader = new SqliteReceiptConfirmationReader(test.Factory);

        var confirmation = await reader.ReadAsync(sale.SaleId, StoreId, TerminalId, EmployeeId, default);
        Assert.Contains(sale.SaleId.ToString(), confirmation.ImmutableReceiptJson);
        // No worker has run, so the newest print status is still Pending.
        Assert.Equal("Pending", confirmation.LatestPrintStatus);
        // A wrong terminal or a wrong employee is refused, while an unknown sale gives
        // KeyNotFoundException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => reader.ReadAsync(sale.SaleId, StoreId, Guid.NewGuid(), EmployeeId, default));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => reader.ReadAsync(sale.SaleId, StoreId, TerminalId, Guid.NewGuid(), default));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => reader.ReadAsync(Guid.NewGuid(), StoreId, TerminalId, EmployeeId, default));
    }

    [Fact]
    public async Task Drawer_opening_is_authorized_and_journaled()
    {
        using var test = await CreateAsync();
        var (_, _, _, sale) = await test.SaleAsync();
        var journal = new SqliteDrawerCommandJournal(test.Factory);
        var drawer = new SimulatedCashDrawer([DrawerOutcome.Opened]);
        var command = new DrawerCommand(Guid.NewGuid(), sale.SaleId, EmployeeId, "Cash sale", false, "");

        Assert.Equal(DrawerOutcome.Opened, await new DrawerUseCase(new Caller(), drawer, journal).OpenAsync(command));
        await using var db = test.Factory.CreateDbContext();
        // The outcome is journaled as its name, under the command's id.
        Assert.Equal("Opened", (await db.DrawerCommands.SingleAsync(x => x.CommandId == command.CommandId)).Outcome);
    }

    [Fact]
    public async Task Drawer_refuses_bad_commands_and_settles_uncertain_ones()
    {
        using var test = await CreateAsync();
        var (_, _, _, sale) = await test.SaleAsync();
        var journal = new SqliteDrawerCommandJournal(test.Factory);
        // The simulated drawer has no scripted outcomes; the manual command below shows it then
        // answers ProtocolError.
        var drawers = new DrawerUseCase(new Caller(), new SimulatedCashDrawer([]), journal);
        DrawerCommand Command(Guid saleId, bool manual = false, string approval = "") => new(Guid.NewGuid(), saleId, EmployeeId, "No sale", manual, approval);

        // A manual opening without an approval code is rejected before authorization.
        await Assert.ThrowsAsync<ArgumentException>(() => drawers.OpenAsync(Command(Guid.Empty, manual: true)));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new DrawerUseCase(new DenyDrawerAuthorization(), new SimulatedCashDrawer([]), journal).OpenAsync(Command(sale.SaleId)));
        // A command for a sale that does not exist is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => drawers.OpenAsync(Command(Guid.NewGuid())));
        var manual = Command(Guid.Empty, manual: true, approval: "MGR-7");
        Assert.Equal(DrawerOutcome.ProtocolError, await drawers.OpenAsync(manual));
        // Reusing a command id that is already journaled is refused rather than opening again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => drawers.OpenAsync(manual));
        Assert.Equal(DrawerOutcome.OutcomeUnknown, await new DrawerUseCase(new Caller(), new BrokenDrawer(), journal).OpenAsync(Command(sale.SaleId)));

        // Begun but never finished, as after a crash. MarkInterruptedUnknownAsync settles exactly
        // this one command as OutcomeUnknown.
        await journal.BeginAsync(Command(sale.SaleId), default);
        Assert.Equal(1, await journal.MarkInterruptedUnknownAsync(default));
        await using var db = test.Factory.CreateDbContext();
        // Only three rows exist: the manual ProtocolError, the thrown open and the interrupted
        // command. The rejected commands left no row.
        Assert.Equal(["OutcomeUnknown", "OutcomeUnknown", "ProtocolError"], (await db.DrawerCommands.Select(x => x.Outcome).ToListAsync()).Order());
    }

    [Fact]
    public void Scanner_yields_a_framed_scan_and_drops_broken_ones()
    {
        // Scans start with "]", end with a carriage return and hold at most 13 characters
        // (MaxLength, as the with expression below shows). Keys may be at most 100 ms apart.
        var profile = new ScannerInputProfile("]", '\r', 13, TimeSpan.FromMilliseconds(100));
        var start = DateTimeOffset.UtcNow;
        string? Feed(KeyboardWedgeCapture capture, string keys, int gapMilliseconds = 10)
        {
            string? result = null;
            // Each key moves the shared start time on by the gap, so time carries across Feed
            // calls. Only the result of the last key is returned.
            for (var i = 0; i < keys.Length; i++) result = capture.Accept(keys[i], start += TimeSpan.FromMilliseconds(gapMilliseconds));
            return result;
        }
        var scanner = new KeyboardWedgeCapture(profile);

        // A framed 13-digit scan comes back without its prefix and terminator.
        Assert.Equal("4006381333931", Feed(scanner, "]4006381333931\r"));
        Assert.Null(Feed(scanner, "[4006381333931\r"));
        // The 150 ms gaps exceed the 100 ms limit, so the split scan is dropped. The second Feed
        // runs only because the first returns null.
        Assert.Null(Feed(scanner, "]40063") ?? Feed(scanner, "81333931\r", gapMilliseconds: 150));
        // A tab inside the scan drops it.
        Assert.Null(Feed(scanner, "]4006\t381333931\r"));
        // Fourteen digits exceed MaxLength 13, so the scan is dropped.
        Assert.Null(Feed(scanner, "]40063813339312\r"));
        // After the dropped scans, capture accepts a short scan again.
        Assert.Equal("12", Feed(scanner, "]12\r"));
        // A profile with MaxLength 0 is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => new KeyboardWedgeCapture(profile with { MaxLength = 0 }).Accept('1', start));
    }
}
