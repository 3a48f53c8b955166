/*
 * Tests shift cash handling, stock projection, adjustments and counts, outbound sale delivery,
 * rejected-sale reviews, inbound catch-up and the development sync store, each against its own
 * database from TestDatabase.CreateAsync. Each test seeds data through helpers such as SaleAsync,
 * AddStockAsync and OpenShiftAsync, drives the Sqlite services, then opens a fresh DbContext from
 * the same factory to check what was actually stored. Grants come in through constructor
 * arguments: Caller instances let an operation through, while omitted arguments or the Unavailable
 * and Deny variants make it throw. The static Count and Tenant are shared by several tests but
 * only read.
 */
using GalroRa.Application.Sync;
using GalroRa.Contracts.Sync;
using GalroRa.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using static GalroRa.Tests.TestDatabase;

namespace GalroRa.Tests;

public class ShiftStockAndSyncTests
{
    /// <summary>
    /// Counted cash at close: 5000 × 2 + 100 × 3 = 10,300 minor units, which the first test expects
    /// as CountedMinor.
    /// </summary>
    private static readonly DenominationCount[] Count = [new(5000, 2), new(100, 3)];

    [Fact]
    public async Task Shift_opens_takes_expenses_and_closes_with_variance()
    {
        using var test = await CreateAsync();
        // The shift from SaleAsync opens with a 10,000 float, as the expected-cash assertion below
        // relies on.
        var (shiftId, productId, draft, _) = await test.SaleAsync();
        // With no Caller arguments OpenAsync throws, and with only one CloseAsync throws, so both
        // are needed for a full open-to-close run.
        var shifts = new SqliteShiftOperations(test.Factory, new Caller(), new Caller());
        // A sale under another shift on the same till stays out of this one.
        await test.SellAsync(ToDraft(Quote(productId), await test.OpenShiftAsync(openingFloatMinor: 3000)));

        await shifts.RecordExpenseAsync(new ShiftExpenseRequest(Guid.NewGuid(), shiftId, EmployeeId, 700, "Milk"));
        var summary = await shifts.SummaryAsync(shiftId);
        // Expected cash is float plus this shift's cash sales minus expenses: 10,000 + T − 700 for
        // a sale totalling T. The second shift's sale must not be counted.
        Assert.Equal((draft.Amounts.TotalMinor, 700L, 10_000 + draft.Amounts.TotalMinor - 700), (summary.CashSalesMinor, summary.ExpensesMinor, summary.ExpectedMinor));
        await shifts.CloseAsync(shiftId, EmployeeId, Count, "End of day");

        await using var db = test.Factory.CreateDbContext();
        var shift = await db.Shifts.SingleAsync(x => x.Id == shiftId);
        // Variance is counted minus expected, 10,300 − (10,000 + T − 700), so it is positive when
        // the drawer holds more than expected.
        Assert.Equal(("Closed", 10_300L, 10_300 - summary.ExpectedMinor), (shift.Status, shift.CountedMinor, shift.VarianceMinor));
        // One denomination row is stored for each entry in Count.
        Assert.Equal(2, await db.ShiftDenominations.CountAsync(x => x.ShiftId == shiftId));
    }

    [Fact]
    public async Task Shift_rules_hold_in_code_and_in_the_database()
    {
        using var test = await CreateAsync();
        var (shiftId, _, _, sale) = await test.SaleAsync();
        var shifts = new SqliteShiftOperations(test.Factory, new Caller(), new Caller());
        // The same OperationId is reused below to test replay and identity checks.
        var request = new OpenShiftRequest(Guid.NewGuid(), StoreId, TerminalId, EmployeeId, "EUR", 500);

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new SqliteShiftOperations(test.Factory).OpenAsync(request));
        await shifts.OpenAsync(request);
        // A second identical open request is accepted as a replay rather than opening a second
        // shift.
        await shifts.OpenAsync(request);
        // Reusing the OperationId with a different float is refused as conflicting data.
        await Assert.ThrowsAsync<InvalidDataException>(() => shifts.OpenAsync(request with { OpeningFloatMinor = 600 }));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new SqliteShiftOperations(test.Factory, new Caller()).CloseAsync(shiftId, EmployeeId, Count, "End"));

        // This context stays open across the close attempts below. Each change is saved before the
        // next attempt, so the service, which uses its own context, can see it.
        await using (var db = test.Factory.CreateDbContext())
        {
            db.RejectedSaleReviews.Add(new RejectedSaleReviewRecord { OperationId = Guid.NewGuid(), SaleId = sale.SaleId, StoreId = StoreId, TerminalId = TerminalId, ReasonCode = "TAX", RecordedAtUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
            // An unresolved rejected-sale review on the store blocks the close.
            await Assert.ThrowsAsync<InvalidOperationException>(() => shifts.CloseAsync(shiftId, EmployeeId, Count, "End"));
            db.RejectedSaleReviews.Single().Status = "Resolved";
            db.OutboundDispatches.Add(new OutboundDispatchRecord { OperationId = Guid.NewGuid(), StoreId = StoreId, Status = "OutcomeUnknown" });
            await db.SaveChangesAsync();
            // Once the review is resolved, an outbound dispatch in OutcomeUnknown still blocks the
            // close until it is acknowledged.
            await Assert.ThrowsAsync<InvalidOperationException>(() => shifts.CloseAsync(shiftId, EmployeeId, Count, "End"));
            db.OutboundDispatches.Single().Status = "Acknowledged";
            await db.SaveChangesAsync();
        }
        await shifts.CloseAsync(shiftId, EmployeeId, Count, "End");

        // A closed shift accepts no more expenses.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shifts.RecordExpenseAsync(new ShiftExpenseRequest(Guid.NewGuid(), shiftId, EmployeeId, 1, "Late")));
        await using var context = test.Factory.CreateDbContext();
        context.CashMovements.Add(new CashMovementRecord { Id = Guid.NewGuid(), SaleId = sale.SaleId, ShiftId = shiftId, EmployeeId = EmployeeId, CurrencyCode = "EUR" });
        // The database itself refuses a cash movement on a closed shift at SaveChanges, without
        // any service code involved.
        await Assert.ThrowsAsync<DbUpdateException>(() => context.SaveChangesAsync());
        // These raw SQL statements bypass the services and are refused by SQLite: shift audits
        // cannot be edited or deleted, and a shift's opening float cannot be changed.
        await Assert.ThrowsAsync<SqliteException>(() => context.Database.ExecuteSqlRawAsync("UPDATE ShiftAudits SET Note = 'changed'"));
        await Assert.ThrowsAsync<SqliteException>(() => context.Database.ExecuteSqlRawAsync("DELETE FROM ShiftAudits"));
        await Assert.ThrowsAsync<SqliteException>(() => context.Database.ExecuteSqlRawAsync("UPDATE Shifts SET OpeningFloatMinor = 0"));
    }

    [Fact]
    public async Task Stock_projection_registers_openings_verifies_and_rebuilds()
    {
        using var test = await CreateAsync();
        var projection = new SqliteStockProjectionService(test.Factory);
        var productId = Guid.NewGuid();
        // AddStockAsync registers an opening balance of 12 for the product.
        await test.AddStockAsync(productId, 12);

        // Only one opening balance is allowed per store and product.
        await Assert.ThrowsAsync<InvalidOperationException>(() => projection.RegisterOpeningAsync(StoreId, productId, 12, "EA", "again"));
        Assert.Equal(StockProjectionState.Verified, (await projection.VerifyAsync(StoreId, productId)).State);
        await using (var db = test.Factory.CreateDbContext())
        {
            // This level row is inserted directly, with no opening balance behind it.
            var stranger = new StockLevelRecord { StoreId = StoreId, ProductId = Guid.NewGuid(), OnHandQuantity = 3 };
            db.StockLevels.Add(stranger);
            (await db.StockLevels.SingleAsync(x => x.ProductId == productId)).OnHandQuantity = 7;
            await db.SaveChangesAsync();
            // A product that already has a level row cannot take an opening balance afterwards.
            await Assert.ThrowsAsync<InvalidOperationException>(() => projection.RegisterOpeningAsync(StoreId, stranger.ProductId, 2, "EA", "guess"));
            Assert.Equal(StockProjectionState.MissingOpeningBalance, (await projection.VerifyAsync(StoreId, stranger.ProductId)).State);
        }
        var check = await projection.VerifyAsync(StoreId, productId);
        // Expected stays at the registered 12 while the stored level reads the altered 7.
        Assert.Equal((StockProjectionState.Mismatch, 12m, 7m), (check.State, check.Expected, check.Actual));

        // Rebuild resets the level to the expected value, and the assertion below expects it back
        // at 12 with version 1.
        Assert.Equal(StockProjectionState.Verified, (await projection.RebuildAsync(StoreId, productId)).State);
        await using var context = test.Factory.CreateDbContext();
        var level = await context.StockLevels.SingleAsync(x => x.ProductId == productId);
        Assert.Equal((12m, 1L), (level.OnHandQuantity, level.Version));
    }

    [Fact]
    public async Task Stock_adjustment_applies_once_with_a_grant()
    {
        using var test = await CreateAsync();
        var productId = Guid.NewGuid();
        // Starts with 5 on hand, so −2 leaves 3 and a later −4 cannot fit.
        await test.AddStockAsync(productId, 5);
        var adjustments = new SqliteStockAdjustmentService(test.Factory, new Caller());
        var request = new StockAdjustmentRequest(Guid.NewGuid(), StoreId, TerminalId, EmployeeId, productId, -2, "EA", "Broken jar");

        // The first apply returns true. Replaying the identical request returns false and changes
        // nothing.
        Assert.True(await adjustments.ApplyAsync(request));
        Assert.False(await adjustments.ApplyAsync(request));
        // The same OperationId with a different delta raises an identity conflict instead of being
        // treated as a replay.
        await Assert.ThrowsAsync<RequestIdentityConflictException>(() => adjustments.ApplyAsync(request with { QuantityDelta = -1 }));
        // A new operation for −4 against 3 on hand would go negative and is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => adjustments.ApplyAsync(request with { OperationId = Guid.NewGuid(), QuantityDelta = -4 }));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new SqliteStockAdjustmentService(test.Factory, new DenyAllStockAdjustmentAuthorizer()).ApplyAsync(request with { OperationId = Guid.NewGuid() }));

        await using var db = test.Factory.CreateDbContext();
        Assert.Equal(3, (await db.StockLevels.SingleAsync()).OnHandQuantity);
        // With Caller as the authorizer, the stored approval reference is ADJ-OK, and only the one
        // accepted adjustment and ledger entry exist.
        Assert.Equal("ADJ-OK", (await db.StockAdjustments.SingleAsync()).ApprovalReference);
        Assert.Equal(-2, (await db.StockLedgerEntries.SingleAsync()).QuantityDelta);
    }

    [Fact]
    public async Task Stock_count_records_the_difference_against_the_expected_version()
    {
        using var test = await CreateAsync();
        var productId = Guid.NewGuid();
        await test.AddStockAsync(productId, 12);
        var counts = new SqliteStockCountService(test.Factory, new Caller());
        // The 0 is the expected stock version and 9 is the counted quantity, compared with the 12
        // on hand.
        var request = new StockCountRequest(Guid.NewGuid(), StoreId, TerminalId, EmployeeId, productId, "EA", 0, 9, "Shelf count");

        var count = await counts.CaptureAsync(request);
        // Difference is counted minus on hand: 9 − 12 = −3.
        Assert.Equal((-3m, "COUNT-OK"), (count.Difference, count.ApprovalReference));
        // A replayed count returns the stored capture with the same timestamp instead of recording
        // a new one.
        Assert.Equal(count.CountedAtUtc, (await counts.CaptureAsync(request)).CountedAtUtc);
        // A new count naming stock version 4 does not match the stored version and is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => counts.CaptureAsync(request with { CountId = Guid.NewGuid(), ExpectedStockVersion = 4 }));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new SqliteStockCountService(test.Factory).CaptureAsync(request with { CountId = Guid.NewGuid() }));
    }

    /// <summary>
    /// Reads the outbound source for a completed sale and stages a version-1 "sale.cash" payload
    /// carrying its sale id, returning the source for later comparisons.
    /// </summary>
    private static async Task<OutboundSource> StageAsync(SqliteOutboundDeliveryStore outbound, Guid operationId)
    {
        var source = await outbound.ReadSourceAsync(operationId, default);
        await outbound.StageAsync(source, new OutboundPayload("sale.cash", 1, $"{{\"saleId\":\"{source.SaleId}\"}}"), default);
        return source;
    }

    /// <summary>
    /// Builds an Accepted result for the claim's own operation, stamped with the current UTC time.
    /// </summary>
    private static OutboundDeliveryResult Accepted(OutboundClaim claim) => new(claim.Source.OperationId, OutboundOutcome.Accepted, 41, DateTime.UtcNow, null);

    [Fact]
    public async Task Outbound_delivery_sends_a_till_in_order_and_opens_reviews_for_rejections()
    {
        using var test = await CreateAsync();
        var (shiftId, productId, first, _) = await test.SaleAsync();
        var second = ToDraft(Quote(productId), shiftId);
        await test.SellAsync(second);
        var outbound = new SqliteOutboundDeliveryStore(test.Factory);
        // The second sale is staged before the first, so the claim order below comes from the
        // till's local sequence, not from staging order.
        await StageAsync(outbound, second.RequestId);
        await StageAsync(outbound, first.RequestId);
        var now = DateTime.UtcNow;

        var claim = await outbound.ClaimNextAsync(now, default);
        // The first sale, local sequence 1, is claimed first.
        Assert.Equal((first.RequestId, 1L), (claim!.Source.OperationId, claim.Source.LocalSequence));
        // While one item from a till is in flight, nothing else from that till can be claimed.
        Assert.Null(await outbound.ClaimNextAsync(now, default));
        await outbound.FinishAsync(claim, Accepted(claim), now, default);
        var next = await outbound.ClaimNextAsync(now, default);
        Assert.Equal(second.RequestId, next!.Source.OperationId);
        // A rejected delivery opens a rejected-sale review carrying the reason code.
        await outbound.FinishAsync(next, new OutboundDeliveryResult(second.RequestId, OutboundOutcome.Rejected, null, null, "PRICE_MISMATCH"), now, default);

        await using var db = test.Factory.CreateDbContext();
        Assert.Equal("Acknowledged", (await db.SyncOutbox.SingleAsync(x => x.OperationId == first.RequestId)).Status);
        Assert.Equal("PRICE_MISMATCH", (await db.RejectedSaleReviews.SingleAsync(x => x.OperationId == second.RequestId)).ReasonCode);
    }

    [Fact]
    public async Task Outbound_delivery_defers_parks_uncertain_sends_and_refuses_stale_claims()
    {
        using var test = await CreateAsync();
        var (_, productId, draft, _) = await test.SaleAsync();
        var outbound = new SqliteOutboundDeliveryStore(test.Factory);
        var source = await StageAsync(outbound, draft.RequestId);
        // Staging the same payload again is a replay. A different payload version for the same
        // operation is refused.
        await StageAsync(outbound, draft.RequestId);
        await Assert.ThrowsAsync<InvalidDataException>(() => outbound.StageAsync(source, new OutboundPayload("sale.cash", 2, "{}"), default));
        var now = DateTime.UtcNow;

        var claim = (await outbound.ClaimNextAsync(now, default))!;
        await using (var db = test.Factory.CreateDbContext())
            Assert.Equal("InFlight", (await db.SyncOutbox.SingleAsync()).Status);
        await outbound.FinishAsync(claim, new OutboundDeliveryResult(source.OperationId, OutboundOutcome.Deferred, null, null, "BUSY"), now, default);
        // A deferred item is not claimable at once. Ten minutes later it is claimable again with
        // attempt count 2.
        Assert.Null(await outbound.ClaimNextAsync(now, default));
        var retry = (await outbound.ClaimNextAsync(now.AddMinutes(10), default))!;
        Assert.Equal(2, retry.AttemptCount);
        // The first claim is stale once the item has been claimed again, so finishing it is
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => outbound.FinishAsync(claim, Accepted(claim), now, default));
        await outbound.FinishAsync(retry, new OutboundDeliveryResult(source.OperationId, OutboundOutcome.OutcomeUnknown, null, null, null), now, default);
        // An OutcomeUnknown item is parked: even an hour later it is not offered again.
        Assert.Null(await outbound.ClaimNextAsync(now.AddHours(1), default));

        var otherTerminal = Guid.NewGuid();
        var other = ToDraft(Quote(productId), await test.OpenShiftAsync(otherTerminal), terminalId: otherTerminal);
        await test.SellAsync(other);
        await StageAsync(outbound, other.RequestId);
        // A sale from a different till can still be claimed while this till's item is parked.
        Assert.NotNull(await outbound.ClaimNextAsync(now, default));
        // The still-open claim from the other till is marked unknown, and the call returns 1.
        Assert.Equal(1, await outbound.MarkInterruptedUnknownAsync(now, default));
        // Both parked items are listed, the first till's before the other's.
        Assert.Equal([draft.RequestId, other.RequestId], (await outbound.ListUnknownAsync(default)).Select(x => x.Source.OperationId));
    }

    [Fact]
    public async Task Rejected_sale_review_starts_once_with_a_grant()
    {
        using var test = await CreateAsync();
        var (_, _, draft, sale) = await test.SaleAsync();
        var outbound = new SqliteOutboundDeliveryStore(test.Factory);
        await StageAsync(outbound, draft.RequestId);
        var claim = (await outbound.ClaimNextAsync(DateTime.UtcNow, default))!;
        // A Rejected outcome opens the review that this test then works on.
        await outbound.FinishAsync(claim, new OutboundDeliveryResult(draft.RequestId, OutboundOutcome.Rejected, null, null, "TAX_RULE"), DateTime.UtcNow, default);
        var reviews = new SqliteRejectedSaleReviewStore(test.Factory, new Caller());

        // The new review is pending with status Rejected for the sale that was sold.
        var pending = Assert.Single(await reviews.PendingAsync(StoreId));
        Assert.Equal((sale.SaleId, "Rejected"), (pending.SaleId, pending.Status));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new SqliteRejectedSaleReviewStore(test.Factory, new UnavailableRejectedSaleReviewAuthorizer()).BeginReviewAsync(draft.RequestId, EmployeeId, "Checking", DateTime.UtcNow));
        await reviews.BeginReviewAsync(draft.RequestId, EmployeeId, "Checking", DateTime.UtcNow);
        // A review can be started only once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reviews.BeginReviewAsync(draft.RequestId, EmployeeId, "Again", DateTime.UtcNow));

        Assert.Equal("UnderReview", Assert.Single(await reviews.PendingAsync(StoreId)).Status);
        await using var db = test.Factory.CreateDbContext();
        // Each status change is kept as its own event, so the history reads Rejected and then
        // UnderReview.
        Assert.Equal(["Rejected", "UnderReview"], await db.RejectedSaleReviewEvents.OrderBy(x => x.RecordedAtUtc).Select(x => x.Status).ToListAsync());
    }

    /// <summary>The caller's verifier and projection: every page passes, each message becomes a probe row.</summary>
    private sealed class Inbound : IInboundPageVerifier, IInboundMessageApplier
    {
        /// <summary>
        /// Lets every page through, so only the store's own feed checks are tested.
        /// </summary>
        public Task VerifyAsync(InboundPage page, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task ApplyAsync(AppDbContext db, InboundMessage message, CancellationToken cancellationToken)
        {
            // Keys the probe row by message id, so the probe count equals the number of messages
            // actually applied.
            db.StorageProbes.Add(new StorageProbe { Id = message.MessageId, Payload = message.PayloadJson });
            return Task.CompletedTask;
        }
    }

    private static readonly Guid Tenant = Guid.NewGuid();
    /// <summary>
    /// Each call makes a new message id. Tests reuse a returned message to model a replay.
    /// </summary>
    private static InboundMessage Message(long sequence, string payload = "{\"price\":1}") => new(Guid.NewGuid(), null, sequence, "PriceChanged", 1, payload, false);
    /// <summary>
    /// Every page uses the same tenant, store and terminal, so progress is tracked on one feed.
    /// </summary>
    private static InboundPage Page(string kind, bool first, bool last, string checkpoint, string snapshot, params InboundMessage[] messages) =>
        new(Tenant, StoreId, TerminalId, snapshot, kind, first, last, checkpoint, messages);

    [Fact]
    public async Task Inbound_catchup_applies_snapshot_and_change_pages_once()
    {
        using var test = await CreateAsync();
        var inbound = new SqliteInboundCatchupStore(test.Factory, new Inbound(), new Inbound());
        var replayed = Message(3);

        // The snapshot starts from no checkpoint and continues from c1 until a page marked last
        // ends it.
        await inbound.ApplyPageAsync(Page("Snapshot", true, false, "c1", "S1", Message(1), Message(2)), null);
        await inbound.ApplyPageAsync(Page("Snapshot", false, true, "c2", "S1", replayed), "c1");
        // The change page carries message 3 again with the same id and payload. It is skipped and
        // only message 4 is applied, so four probes exist.
        await inbound.ApplyPageAsync(Page("Change", false, false, "c3", "S1", replayed, Message(4)), "c2");

        // After the change page, progress is checkpoint c3 in Incremental mode at sequence 4.
        Assert.Equal(("c3", "Incremental", 4L), await inbound.ProgressAsync(Tenant, StoreId, TerminalId));
        await using var db = test.Factory.CreateDbContext();
        Assert.Equal(4, await db.StorageProbes.CountAsync());
    }

    [Fact]
    public async Task Inbound_catchup_refuses_pages_that_break_the_feed_and_writes_nothing()
    {
        using var test = await CreateAsync();
        var inbound = new SqliteInboundCatchupStore(test.Factory, new Inbound(), new Inbound());
        var known = Message(2);

        // A change page cannot come before any snapshot has been applied.
        await Assert.ThrowsAsync<InvalidDataException>(() => inbound.ApplyPageAsync(Page("Change", false, false, "c1", "S1", Message(1)), null));
        await inbound.ApplyPageAsync(Page("Snapshot", true, true, "c1", "S1", Message(1), known), null);
        // The previous checkpoint must equal the stored one. c0 does not.
        await Assert.ThrowsAsync<InvalidDataException>(() => inbound.ApplyPageAsync(Page("Change", false, false, "c2", "S1", Message(3)), "c0"));
        // A known message id arriving with a different payload is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => inbound.ApplyPageAsync(Page("Change", false, false, "c2", "S1", Message(3), known with { PayloadJson = "{}" }), "c1"));
        // A new message whose sequence is not past the last applied one, 2, is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => inbound.ApplyPageAsync(Page("Change", false, false, "c2", "S1", Message(2)), "c1"));
        // A controlled rebootstrap must use a new snapshot id. S1 is already applied.
        await Assert.ThrowsAsync<InvalidDataException>(() => inbound.ApplyPageAsync(Page("Snapshot", true, true, "c2", "S1", Message(1)), "c1", controlledRebootstrap: true));
        // A verifier that cannot run stops the page with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new SqliteInboundCatchupStore(test.Factory, new UnavailableInboundPageVerifier(), new Inbound()).ApplyPageAsync(Page("Change", false, false, "c2", "S1", Message(3)), "c1"));
        // None of the refused pages moved the stored progress.
        Assert.Equal(("c1", "Incremental", 2L), await inbound.ProgressAsync(Tenant, StoreId, TerminalId));

        // The rebootstrap to snapshot S2 may restart at sequence 1. Its message has a new id, so
        // probes reach 3.
        await inbound.ApplyPageAsync(Page("Snapshot", true, false, "c2", "S2", Message(1)), "c1", controlledRebootstrap: true);
        Assert.Equal(("c2", "Snapshot", 1L), await inbound.ProgressAsync(Tenant, StoreId, TerminalId));
        await using var db = test.Factory.CreateDbContext();
        Assert.Equal(3, await db.StorageProbes.CountAsync());
    }

    /// <summary>
    /// Marker string sent with every page and result batch. A batch marked "Production" is refused.
    /// </summary>
    private const string Evidence = "DevelopmentSyntheticSyncOnly";
    private static DevelopmentSyncOperation Synthetic(long terminalSequence)
    {
        var entityId = Guid.NewGuid();
        // The payload flags itself as synthetic. The store refuses queued operations marked
        // synthetic false.
        return new(Guid.NewGuid(), entityId, terminalSequence, 1, "SyntheticSaleRecorded", 1, $"{{\"synthetic\":true,\"entityId\":\"{entityId}\"}}");
    }

    /// <summary>
    /// Builds a snapshot page whose items carry the given sequences, stamped with the evidence
    /// marker.
    /// </summary>
    private static DevelopmentSyncPage SyncPage(bool first, string checkpoint, params long[] sequences) =>
        new(TerminalId, "Snapshot", first, sequences.Select(x => new DevelopmentSyncFeedItem(x, "SyntheticAccepted", Guid.NewGuid(), "{}", DateTimeOffset.UtcNow)).ToArray(), checkpoint, false, Evidence);

    [Fact]
    public async Task Development_sync_queues_settles_and_recovers_synthetic_operations()
    {
        using var test = await CreateAsync();
        var sync = new EncryptedDevelopmentSyncStore(test.Factory);
        // Queued out of order so the pending list has to sort by terminal sequence.
        DevelopmentSyncOperation[] operations = [Synthetic(2), Synthetic(1), Synthetic(3), Synthetic(4)];
        foreach (var operation in operations) await sync.QueueAsync(TerminalId, operation);

        Assert.Equal([1L, 2, 3, 4], (await sync.PendingAsync(TerminalId)).Select(x => x.TerminalSequence));
        // A null server sequence also leaves out the timestamp.
        DevelopmentSyncOutcome Outcome(int index, string state, string? reason = null, long? sequence = 7) =>
            new(operations[index].OperationId, state, reason, sequence, sequence is null ? null : DateTimeOffset.UtcNow);
        // Accepted and Rejected settle their operations. Deferred stays pending.
        // OPERATION_ID_CONFLICT with no sequence becomes status Conflict.
        await sync.ApplyResultsAsync(TerminalId, new([Outcome(0, "Accepted"), Outcome(1, "Rejected", "SCHEMA", 8), Outcome(2, "Deferred"),
            Outcome(3, "Rejected", "OPERATION_ID_CONFLICT", null)], Evidence));
        Assert.Equal(operations[2].OperationId, Assert.Single(await sync.PendingAsync(TerminalId)).OperationId);
        await using (var db = test.Factory.CreateDbContext())
            Assert.Equal(["Accepted", "Rejected", "Pending", "Conflict"], operations.Select(x => db.DevelopmentSyncOutbox.Single(row => row.OperationId == x.OperationId).Status));

        var first = Guid.NewGuid().ToString("N");
        await sync.ApplyPageAsync(TerminalId, null, SyncPage(true, first, 1, 2));
        var next = Guid.NewGuid().ToString("N");
        // Rebootstrap must name the current checkpoint. The new snapshot resets progress to its
        // own checkpoint and sequence 5.
        await sync.RebootstrapAsync(TerminalId, first, SyncPage(true, next, 5));
        Assert.Equal((next, 5L), await sync.ProgressAsync(TerminalId));
    }

    [Fact]
    public async Task Development_sync_refuses_real_reused_and_unknown_operations()
    {
        using var test = await CreateAsync();
        var sync = new EncryptedDevelopmentSyncStore(test.Factory);
        var operation = Synthetic(1);
        await sync.QueueAsync(TerminalId, operation);
        // Queueing the identical operation twice is a replay.
        await sync.QueueAsync(TerminalId, operation);

        await Assert.ThrowsAsync<ArgumentException>(() => sync.QueueAsync(TerminalId, Synthetic(2) with { PayloadJson = "{\"synthetic\":false}" }));
        // The same operation id with a different terminal sequence is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => sync.QueueAsync(TerminalId, operation with { TerminalSequence = 9 }));
        var accepted = new DevelopmentSyncOutcome(operation.OperationId, "Accepted", null, 3, DateTimeOffset.UtcNow);
        await Assert.ThrowsAsync<InvalidDataException>(() => sync.ApplyResultsAsync(TerminalId, new([accepted], "Production")));
        // One unknown operation id refuses the whole batch, so the valid outcome is not applied
        // either and the operation stays pending.
        await Assert.ThrowsAsync<InvalidDataException>(() => sync.ApplyResultsAsync(TerminalId, new([accepted, accepted with { OperationId = Guid.NewGuid() }], Evidence)));
        Assert.Single(await sync.PendingAsync(TerminalId));
        // A page not marked first cannot start a feed that has no checkpoint, and progress stays
        // empty.
        await Assert.ThrowsAsync<InvalidDataException>(() => sync.ApplyPageAsync(TerminalId, null, SyncPage(false, Guid.NewGuid().ToString("N"), 1)));
        Assert.Equal((null, 0L), await sync.ProgressAsync(TerminalId));
    }
}
