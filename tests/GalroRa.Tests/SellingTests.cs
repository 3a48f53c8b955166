/*
 * Tests the selling path against temporary encrypted databases created by TestDatabase: catalog
 * replacement and search, price quotes, cart draft lifecycle, committing cash sales, and the
 * two-step cash checkout. The store, terminal, employee, Quote, ToDraft and Caller helpers come
 * from TestDatabase through the static import, so each test builds drafts from quotes and passes
 * them to the use cases with shared identities. Several tests check that a refused operation
 * leaves stored data unchanged and that repeating a request returns the first result instead of
 * recording it twice.
 */
using GalroRa.Application.Catalog;
using GalroRa.Application.Drafts;
using GalroRa.Application.Pricing;
using GalroRa.Application.Sales;
using GalroRa.Domain.Pricing;
using GalroRa.Domain.Sales;
using GalroRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using static GalroRa.Tests.TestDatabase;

namespace GalroRa.Tests;

public class SellingTests
{
    /// <summary>
    /// Every product gets a fresh id and the shared store id with identical unit, price, currency
    /// and version fields, so searches can only tell them apart by SKU, name, category and barcode.
    /// </summary>
    private static CatalogProduct Product(string sku, string name, string category, string? barcode = null) =>
        new(Guid.NewGuid(), StoreId, sku, barcode, name, category, "EA", 0, 250, "EUR", "PV-1", DateTime.UtcNow, true);

    [Fact]
    public async Task Catalog_replacement_is_searched_by_prefix_barcode_category_and_page()
    {
        using var test = await CreateAsync();
        var catalog = new EncryptedProductCatalog(test.Factory);
        var lookup = new ProductLookup(catalog);
        CatalogProduct[] products = [Product("COF-2", "Coffee dark", "Drinks", "4006381333931"),
            Product("COF-1", "Coffee light", "Drinks"), Product("CAK-1", "Cake", "Bakery"), Product("TEA-1", "Tea", "Drinks")];
        await catalog.ReplaceVerifiedAsync(StoreId, products);

        // The name search is case-insensitive and returns results ordered by name.
        var byName = await lookup.SearchAsync(new ProductSearchRequest(StoreId, "coffee", null));
        Assert.Equal(["Coffee dark", "Coffee light"], byName.Select(x => x.Name));
        // The lowercase "cof-1" matches COF-1 but not COF-2, and the barcode search finds only the
        // product carrying that barcode.
        Assert.Equal(["COF-1"], (await lookup.SearchAsync(new ProductSearchRequest(StoreId, "cof-1", null))).Select(x => x.Sku));
        Assert.Equal("COF-2", Assert.Single(await lookup.SearchAsync(new ProductSearchRequest(StoreId, "4006381333931", null))).Sku);
        // An empty query with a category filter lists the category, and the category match ignores
        // case.
        Assert.Equal(["Cake"], (await lookup.SearchAsync(new ProductSearchRequest(StoreId, "", "bakery"))).Select(x => x.Name));
        // Pages start at zero. Drinks sorted by name are "Coffee dark", "Coffee light" and "Tea",
        // so page 1 of size 1 is "Coffee light".
        Assert.Equal(["Coffee light"], (await lookup.SearchAsync(new ProductSearchRequest(StoreId, "", "Drinks", 1, 1))).Select(x => x.Name));

        // Replacement drops products absent from the new list, so COF-2 disappears from the name
        // search.
        await catalog.ReplaceVerifiedAsync(StoreId, products[1..]);
        Assert.Equal(["Coffee light"], (await lookup.SearchAsync(new ProductSearchRequest(StoreId, "coffee", null))).Select(x => x.Name));
    }

    [Fact]
    public async Task Catalog_refuses_bad_searches_and_duplicate_skus_without_change()
    {
        using var test = await CreateAsync();
        var catalog = new EncryptedProductCatalog(test.Factory);
        var lookup = new ProductLookup(catalog);
        await catalog.ReplaceVerifiedAsync(StoreId, [Product("A-1", "Apple", "Fruit")]);

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => lookup.SearchAsync(new ProductSearchRequest(Guid.Empty, "a", null)));
        // A page size of 0 or 101 is out of range, and a 129-character query is refused.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => lookup.SearchAsync(new ProductSearchRequest(StoreId, "a", null, 0, 0)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => lookup.SearchAsync(new ProductSearchRequest(StoreId, "a", null, 0, 101)));
        await Assert.ThrowsAsync<ArgumentException>(() => lookup.SearchAsync(new ProductSearchRequest(StoreId, new string('a', 129), null)));
        // "B-1" and "b-1 " count as the same SKU once case and the trailing space are ignored. The
        // whole replacement is refused and Apple remains.
        await Assert.ThrowsAsync<ArgumentException>(() => catalog.ReplaceVerifiedAsync(StoreId, [Product("B-1", "Banana", "Fruit"), Product("b-1 ", "Blueberry", "Fruit")]));
        Assert.Equal(["Apple"], (await lookup.SearchAsync(new ProductSearchRequest(StoreId, "", null))).Select(x => x.Name));
    }

    [Fact]
    public async Task Pricing_quotes_taxes_discounts_and_cash_rounding()
    {
        var product = Guid.NewGuid();
        // A single tax-inclusive-style line, 1 × 1100 with 110 off, reused for the inclusive quote
        // and the error cases below.
        PriceLineInput[] apple = [new(product, "A", "Apple", "EA", 0, 1, 1100, "PV-1", 0.1m, "TAX-1", 110)];
        var quote = await new PricingUseCase(new Caller()).QuoteAsync(StoreId,
            [new PriceLineInput(product, "A", "Apple", "EA", 0, 2, 1000, "PV-1", 0.1m, "TAX-1", 100),
             new PriceLineInput(Guid.NewGuid(), "B", "Bread", "EA", 0, 1, 500, "PV-1", 0.1m, "TAX-1", 0)], orderDiscountMinor: 190);

        // The order discount of 190 is spread 150/40 over the remaining 1900 and 500.
        Assert.Equal([250L, 40L], quote.Lines.Select(x => x.GrossDiscountMinor));
        // Subtotal is 2×1000 + 500 = 2500 and discounts total 250 + 40 = 290. Tax is 10% of the
        // discounted lines, 175 on 1750 plus 46 on 460 = 221. The total is 2500 − 290 + 221 =
        // 2431.
        Assert.Equal((2500L, 290L, 221L, 2431L), (quote.SubtotalMinor, quote.DiscountMinor, quote.TaxMinor, quote.TotalMinor));
        // The cash total rounds 2431 to 2430, and the −1 is kept as the adjustment.
        Assert.Equal((2430L, -1L), (quote.CashTotalMinor, quote.CashRoundingAdjustmentMinor));

        // With tax-inclusive prices, 1100 and the 110 discount become net 1000 and 100. The tax is
        // then 990 − 990/1.1 = 90, and the total equals the gross 990.
        var inclusive = await new PricingUseCase(new Caller { Rules = Rules with { TaxBasis = TaxBasis.Inclusive } }).QuoteAsync(StoreId, apple);
        Assert.Equal((1000L, 100L, 90L, 990L), (inclusive.SubtotalMinor, inclusive.DiscountMinor, inclusive.TaxMinor, inclusive.TotalMinor));

        await Assert.ThrowsAsync<ArgumentException>(() => new PricingUseCase(new Caller()).QuoteAsync(Guid.Empty, apple));
        // A rules source that cannot supply rules surfaces as PricingUnavailableException rather
        // than as a quote.
        await Assert.ThrowsAsync<PricingUnavailableException>(() => new PricingUseCase(new UnavailablePricingRules()).QuoteAsync(StoreId, apple));
    }

    [Fact]
    public async Task Cart_draft_is_saved_parked_resumed_recovered_and_discarded()
    {
        using var test = await CreateAsync();
        var drafts = new CartDraftUseCase(new SqliteCartDraftStore(test.Factory));
        var draft = new CartDraft(Guid.NewGuid(), StoreId, TerminalId, EmployeeId, 0, CartDraftStatus.Active, 0, 0.1m,
            [new CartDraftLine("P-1", "A-1", "Apple", 2, 1.25m, 0, "EA")], DateTime.UtcNow);

        // Saving with expected version 0 creates version 1, and parking bumps it to 2.
        var saved = await drafts.SaveAsync(draft, 0);
        var parked = await drafts.ParkAsync(saved);
        Assert.Equal((CartDraftStatus.Parked, 2L), (parked.Status, parked.Version));
        // Parked drafts still appear in the owner's list.
        Assert.Equal(draft.Id, Assert.Single(await drafts.ListAsync(StoreId, TerminalId, EmployeeId)).Id);
        var resumed = await drafts.ResumeAsync(draft.Id, StoreId, TerminalId, EmployeeId);
        Assert.Equal(CartDraftStatus.Active, resumed.Status);
        Assert.Equal("Apple", Assert.Single((await drafts.RecoverAsync(draft.Id, StoreId, TerminalId, EmployeeId)).Lines).Description);

        // Discarding removes the draft entirely: it leaves the list, and both resume and recover
        // then throw.
        await drafts.DiscardAsync(resumed);
        Assert.Empty(await drafts.ListAsync(StoreId, TerminalId, EmployeeId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => drafts.ResumeAsync(draft.Id, StoreId, TerminalId, EmployeeId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => drafts.RecoverAsync(draft.Id, StoreId, TerminalId, EmployeeId));
    }

    [Fact]
    public async Task Cart_draft_refuses_stale_versions_other_owners_and_empty_parking()
    {
        using var test = await CreateAsync();
        var drafts = new CartDraftUseCase(new SqliteCartDraftStore(test.Factory));
        var draft = new CartDraft(Guid.NewGuid(), StoreId, TerminalId, EmployeeId, 0, CartDraftStatus.Active, 0, 0,
            [new CartDraftLine("P-1", "A-1", "Apple", 1, 1m, 0, "EA")], DateTime.UtcNow);
        var saved = await drafts.SaveAsync(draft, 0);
        await drafts.ParkAsync(saved);

        // After parking moved the stored version to 2, saving with the stale version 1 is a
        // conflict.
        await Assert.ThrowsAsync<DraftVersionConflictException>(() => drafts.SaveAsync(saved, saved.Version));
        // Another employee on the same terminal, or the same employee on another terminal, is
        // denied access to the draft.
        await Assert.ThrowsAsync<DraftAccessDeniedException>(() => drafts.ResumeAsync(draft.Id, StoreId, TerminalId, Guid.NewGuid()));
        await Assert.ThrowsAsync<DraftAccessDeniedException>(() => drafts.RecoverAsync(draft.Id, StoreId, Guid.NewGuid(), EmployeeId));
        // A draft with no lines cannot be parked.
        await Assert.ThrowsAsync<InvalidOperationException>(() => drafts.ParkAsync(draft with { Id = Guid.NewGuid(), Lines = [] }));
    }

    [Fact]
    public async Task Cash_sale_commits_every_record_once()
    {
        using var test = await CreateAsync();
        // SaleAsync stocks the product, opens a shift and commits a two-unit cash sale, returning
        // the pieces checked below.
        var (_, productId, draft, sale) = await test.SaleAsync();

        Assert.Equal((1L, false), (sale.OrderSequence, sale.AlreadyCommitted));
        await using (var db = test.Factory.CreateDbContext())
        {
            Assert.Equal(2, (await db.SaleLines.SingleAsync(x => x.SaleId == sale.SaleId)).Quantity);
            Assert.Equal(draft.Amounts.TotalMinor, (await db.CashPayments.SingleAsync(x => x.SaleId == sale.SaleId)).AmountMinor);
            Assert.Equal(draft.ChangeDueMinor, (await db.CashMovements.SingleAsync(x => x.SaleId == sale.SaleId)).ChangeMinor);
            // Stock falls from the seeded level to 8, recorded as one ledger entry of −2 and one
            // inventory movement.
            Assert.Equal(8, (await db.StockLevels.SingleAsync(x => x.ProductId == productId)).OnHandQuantity);
            Assert.Equal(-2, (await db.StockLedgerEntries.SingleAsync(x => x.ReferenceId == sale.SaleId)).QuantityDelta);
            Assert.Single(await db.InventoryMovements.Where(x => x.SaleId == sale.SaleId).ToListAsync());
            Assert.Contains("Coffee beans", (await db.ReceiptSnapshots.SingleAsync(x => x.SaleId == sale.SaleId)).LocalReceiptJson);
            // The commit also queues the sale for sync and an original receipt print in the same
            // write.
            Assert.Equal("Pending", (await db.SyncOutbox.SingleAsync(x => x.SaleId == sale.SaleId)).Status);
            Assert.Equal("Original", (await db.PrintJobs.SingleAsync(x => x.SaleId == sale.SaleId)).JobType);
        }

        // Resending the same draft returns the first sale marked as already committed. Reusing its
        // request id with a different receipt language is refused as an identity conflict.
        var again = await test.SellAsync(draft);
        Assert.Equal((sale.SaleId, true), (again.SaleId, again.AlreadyCommitted));
        await Assert.ThrowsAsync<RequestIdentityConflictException>(() => test.SellAsync(draft with { ReceiptLanguage = "de" }));

        var otherTerminal = Guid.NewGuid();
        var otherShift = await test.OpenShiftAsync(otherTerminal);
        // A new terminal with its own shift starts its order sequence at 1, so sequences are
        // counted per terminal.
        Assert.Equal(1, (await test.SellAsync(ToDraft(Quote(productId), otherShift, terminalId: otherTerminal))).OrderSequence);
    }

    [Fact]
    public async Task Cash_sale_is_refused_by_policy_stock_and_shift()
    {
        using var test = await CreateAsync();
        var productId = Guid.NewGuid();
        await test.AddStockAsync(productId, 1);
        var shiftId = await test.OpenShiftAsync();

        var denied = await Assert.ThrowsAsync<CashSaleDeniedException>(() =>
            new CashSaleUseCase(new DenyAllCashSalePolicy(), test.Repository()).CompleteAsync(ToDraft(Quote(productId), shiftId)));
        Assert.Equal("TRUST_NOT_CONFIGURED", denied.ReasonCode);
        // One unit is on hand, so asking for 2 fails and names the short product.
        var shortfall = await Assert.ThrowsAsync<InsufficientStockException>(() => test.SellAsync(ToDraft(Quote(productId, 2), shiftId)));
        Assert.Equal(productId, shortfall.ProductId);
        // A shift id that was never opened fails at the database as DbUpdateException.
        await Assert.ThrowsAsync<DbUpdateException>(() => test.SellAsync(ToDraft(Quote(productId), Guid.NewGuid())));

        await using var db = test.Factory.CreateDbContext();
        // None of the refusals left a sale behind or touched stock.
        Assert.Empty(await db.Sales.ToListAsync());
        Assert.Equal(1, (await db.StockLevels.SingleAsync()).OnHandQuantity);
    }

    /// <summary>The caller's approved quote provider, pricing every line at one unit price.</summary>
    private sealed class Requote(long unitPriceMinor) : IApprovedCashCheckoutQuoteProvider
    {
        /// <summary>
        /// Reprices only the first line, keeping its product and quantity, and carries over the
        /// shift and request id so the requoted draft still matches the prepared attempt.
        /// </summary>
        public Task<CashSaleDraft> RequoteAsync(CashSaleDraft proposed, CancellationToken cancellationToken) =>
            Task.FromResult(ToDraft(Quote(proposed.Lines[0].ProductId, proposed.Lines[0].Quantity, unitPriceMinor), proposed.ShiftId, proposed.RequestId));
    }

    [Fact]
    public async Task Cash_checkout_prepares_then_completes_once()
    {
        using var test = await CreateAsync();
        var productId = Guid.NewGuid();
        await test.AddStockAsync(productId, 10);
        var shiftId = await test.OpenShiftAsync();
        var store = new SqliteCashCheckoutAttemptStore(test.Factory);
        var checkout = new CashCheckoutCoordinator(new Caller(), test.Repository(), store, new Requote(1000));
        var draft = ToDraft(Quote(productId, 2), shiftId);
        var waiting = ToDraft(Quote(productId), shiftId);

        // Older attempts beyond the listing's 50 must not hide the newest ones.
        for (var i = 0; i < 50; i++) await checkout.PrepareAsync(ToDraft(Quote(productId), shiftId));
        await checkout.PrepareAsync(draft);
        await checkout.PrepareAsync(waiting);
        var sale = await checkout.CompleteAsync(draft.RequestId, StoreId, TerminalId, EmployeeId);
        Assert.False(sale.AlreadyCommitted);
        // Completing the same request again returns the committed sale instead of selling twice.
        var again = await checkout.CompleteAsync(draft.RequestId, StoreId, TerminalId, EmployeeId);
        Assert.Equal((sale.SaleId, true), (again.SaleId, again.AlreadyCommitted));

        var recent = await checkout.ListRecentAsync(StoreId, TerminalId, EmployeeId);
        Assert.Equal(sale.SaleId, recent.Single(x => x.Attempt.Draft.RequestId == draft.RequestId).CommittedSale!.SaleId);
        // The attempt that was prepared but never completed is listed without a committed sale.
        Assert.Null(recent.Single(x => x.Attempt.Draft.RequestId == waiting.RequestId).CommittedSale);
        // Only the employee who prepared the attempt may complete it.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => checkout.CompleteAsync(waiting.RequestId, StoreId, TerminalId, Guid.NewGuid()));
    }

    [Fact]
    public async Task Cash_checkout_needs_a_changed_total_acknowledged_and_an_approved_quote()
    {
        using var test = await CreateAsync();
        var productId = Guid.NewGuid();
        await test.AddStockAsync(productId, 10);
        var shiftId = await test.OpenShiftAsync();
        var store = new SqliteCashCheckoutAttemptStore(test.Factory);
        var draft = ToDraft(Quote(productId, 2, 1000), shiftId);
        var checkout = new CashCheckoutCoordinator(new Caller(), test.Repository(), store, new Requote(1200));

        // The approved quote at 1200 a unit differs from the proposed total, so preparation throws
        // with the current total and stores nothing.
        var changed = await Assert.ThrowsAsync<CashCheckoutChangedException>(() => checkout.PrepareAsync(draft));
        Assert.Equal(2640, changed.CurrentTotalMinor);
        Assert.Empty(await checkout.ListRecentAsync(StoreId, TerminalId, EmployeeId));
        // Passing the reported total back as acknowledged lets the same draft prepare at that
        // total and then complete.
        Assert.Equal(2640, (await checkout.PrepareAsync(draft, changed.CurrentTotalMinor)).Draft.Amounts.TotalMinor);
        Assert.False((await checkout.CompleteAsync(draft.RequestId, StoreId, TerminalId, EmployeeId)).AlreadyCommitted);

        var unavailable = new CashCheckoutCoordinator(new Caller(), test.Repository(), store, new UnavailableCashCheckoutQuoteProvider());
        // Without an approved quote the checkout is denied before anything is prepared.
        var denied = await Assert.ThrowsAsync<CashSaleDeniedException>(() => unavailable.PrepareAsync(ToDraft(Quote(productId), shiftId)));
        Assert.Equal("APPROVED_QUOTE_UNAVAILABLE", denied.ReasonCode);
    }
}
