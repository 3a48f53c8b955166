/*
 * Builds throwaway encrypted databases for tests. Each instance gets a unique temp folder and key,
 * creates the file, optionally migrates it, and exposes factory and backup services over it.
 * Helper methods then seed state in the order a sale needs: stock, an open shift, and a priced
 * quote mapped to a draft. That draft is committed through the cash-sale use case. Caller
 * implements every policy and authorizer interface and grants each request, so tests exercise
 * persistence rather than permission checks. Dispose releases the database before deleting the
 * folder.
 */
using System.Security.Cryptography;
using GalroRa.Application.Hardware;
using GalroRa.Application.Pricing;
using GalroRa.Application.Sales;
using GalroRa.Domain.Pricing;
using GalroRa.Domain.Sales;
using GalroRa.Infrastructure.Persistence;

namespace GalroRa.Tests;

/// <summary>
/// A fresh encrypted database in its own temp folder, migrated by EncryptedMigrationService.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// All services are built on the one EncryptedDatabase over terminal.db in the folder, so the
    /// factory, backups and migration work against the same file.
    /// </summary>
    private TestDatabase(string folder, byte[] key)
    {
        Folder = folder;
        Key = key;
        Database = new EncryptedDatabase(Path.Combine(folder, "terminal.db"), key);
        Factory = new EncryptedDbContextFactory(Database);
        Backups = new EncryptedBackupService(Database);
    }

    public string Folder { get; }
    public byte[] Key { get; }
    public EncryptedDatabase Database { get; }
    public EncryptedDbContextFactory Factory { get; }
    public EncryptedBackupService Backups { get; }
    public VerifiedBackup? MigrationBackup { get; private set; }

    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galrora-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Creates the encrypted file; migrate is false to leave its schema empty.</summary>
    public static async Task<TestDatabase> CreateAsync(bool migrate = true, byte[]? key = null)
    {
        // Without a caller key, 32 random bytes are drawn, so each instance gets its own key; a
        // supplied key is used unchanged.
        var test = new TestDatabase(NewFolder(), key ?? RandomNumberGenerator.GetBytes(32));
        // The file is created before migration runs; with migrate false, MigrationBackup stays
        // null and the schema is left empty.
        test.Database.CreateNew();
        if (migrate)
        {
            // The migration's backup goes to a backups subfolder inside Folder, so Dispose removes
            // it along with the database.
            test.MigrationBackup = await new EncryptedMigrationService(test.Factory, test.Backups, test.Database)
                .MigrateExistingAsync(Path.Combine(test.Folder, "backups"));
        }
        return test;
    }

    /// <summary>
    /// Static, so every TestDatabase in the process uses the same store, terminal and employee ids;
    /// the separate folders, not these ids, keep tests apart.
    /// </summary>
    public static readonly Guid StoreId = Guid.NewGuid(), TerminalId = Guid.NewGuid(), EmployeeId = Guid.NewGuid();
    public static readonly PricingRules Rules = new("PRICE-1", "EUR", 2, TaxBasis.Exclusive, MidpointRounding.ToEven, 5);

    /// <summary>Adds a stock projection row, as inbound sync would, and registers its opening.</summary>
    public async Task AddStockAsync(Guid productId, decimal onHand)
    {
        // The row is saved and its context disposed before the opening is registered through a
        // separate service on the same factory.
        await using (var db = Factory.CreateDbContext())
        {
            db.StockLevels.Add(new StockLevelRecord { StoreId = StoreId, ProductId = productId, OnHandQuantity = onHand });
            await db.SaveChangesAsync();
        }
        await new SqliteStockProjectionService(Factory).RegisterOpeningAsync(StoreId, productId, onHand, "EA", "test import");
    }

    public async Task<Guid> OpenShiftAsync(Guid? terminalId = null, long openingFloatMinor = 10_000)
    {
        var shiftId = Guid.NewGuid();
        // A fresh Caller grants the open, so the shift opens without any real authorization check.
        await new SqliteShiftOperations(Factory, new Caller()).OpenAsync(
            new OpenShiftRequest(shiftId, StoreId, terminalId ?? TerminalId, EmployeeId, "EUR", openingFloatMinor));
        return shiftId;
    }

    /// <summary>
    /// Builds a one-line quote whose SKU is the first six hex digits of the product id, for example
    /// two units at 1000 minor each, with the 0.1 rate passed on the line.
    /// </summary>
    public static PriceQuoteSnapshot Quote(Guid productId, decimal quantity = 1, long unitPriceMinor = 1000) =>
        PriceQuoteCalculator.Calculate(Rules, [new PriceLineInput(productId, "SKU-" + productId.ToString("N")[..6], "Coffee beans", "EA", 0, quantity, unitPriceMinor, "PV-1", 0.1m, "TAX-1", 0)]);

    /// <summary>The host's mapping of an approved quote to a cash sale, tendering the next 100.00.</summary>
    public static CashSaleDraft ToDraft(PriceQuoteSnapshot quote, Guid shiftId, Guid? requestId = null, Guid? terminalId = null)
    {
        // Each draft line copies the quote line's amounts and also carries the source quote line
        // itself as its last argument.
        var lines = quote.Lines.Select(l => new CashSaleLineDraft(l.ProductId, l.Sku, l.Description, l.Quantity, l.UnitPriceMinor,
            new SaleAmounts(l.SubtotalMinor, l.DiscountMinor, l.TaxMinor, l.TotalMinor), l)).ToArray();
        // Integer division rounds a non-negative total down to a multiple of 10_000 and adds one
        // step. A total of 2200 gives 10000 tendered and 7800 change, while an exact 10000 gives
        // 20000, so tender always exceeds the total.
        var tendered = (quote.TotalMinor / 10_000 + 1) * 10_000;
        return new CashSaleDraft(requestId ?? Guid.NewGuid(), StoreId, terminalId ?? TerminalId, EmployeeId, shiftId, quote.CurrencyCode,
            quote.PolicyVersion, "en", lines, new SaleAmounts(quote.SubtotalMinor, quote.DiscountMinor, quote.TaxMinor, quote.TotalMinor),
            tendered, tendered - quote.TotalMinor);
    }

    /// <summary>
    /// A new repository and Caller are built on every call; the instance keeps no repository state
    /// between sales.
    /// </summary>
    public SqliteCashSaleRepository Repository() => new(Factory, new BlockStockShortfallPolicy(), new Caller());

    public Task<CashSaleCommitResult> SellAsync(CashSaleDraft draft) => new CashSaleUseCase(new Caller(), Repository()).CompleteAsync(draft);

    /// <summary>Stock, an open shift and one committed sale of two units.</summary>
    public async Task<(Guid ShiftId, Guid ProductId, CashSaleDraft Draft, CashSaleCommitResult Sale)> SaleAsync()
    {
        var productId = Guid.NewGuid();
        // Ten units are stocked before the two-unit quote, so the sale does not exceed the on-hand
        // quantity.
        await AddStockAsync(productId, 10);
        var shiftId = await OpenShiftAsync();
        var draft = ToDraft(Quote(productId, 2), shiftId);
        return (shiftId, productId, draft, await SellAsync(draft));
    }

    public void Dispose()
    {
        // The database is disposed first so its file is released before the folder is deleted;
        // only IOException is swallowed, so other deletion failures still surface.
        Database.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>The caller's policies and authorizers, allowing what a test asks of them.</summary>
public sealed class Caller : ICashSalePolicy, IApprovedPricingRules, IShiftOperationsAuthorizer, IShiftClosePolicy,
    IStockAdjustmentAuthorizer, IStockCountAuthorizer, IReprintAuthorization, IDrawerAuthorization,
    IRejectedSaleReviewAuthorizer, ISupportExportAuthorizer, IReceiptPrinterProfileProvider, IBackupOperationsPolicy
{
    /// <summary>
    /// Init-only properties let a test override the printer profile, free-space threshold, backup
    /// age or pricing rules with an object initializer.
    /// </summary>
    public ReceiptPrinterProfile Profile { get; init; } = new("FRONT-1", 80, 576, "EscPos", false, true);
    public long RequiredFreeBytes { get; init; } = 1;
    public TimeSpan MaximumBackupAge { get; init; } = TimeSpan.FromDays(1);
    /// <summary>
    /// Defaults to TestDatabase.Rules, so GetCurrentAsync returns the same rules that Quote prices
    /// with.
    /// </summary>
    public PricingRules Rules { get; init; } = TestDatabase.Rules;

    public Task<CashSalePolicyDecision> EvaluateAsync(CashSaleDraft draft, CancellationToken cancellationToken) => Task.FromResult(new CashSalePolicyDecision(true, "ALLOWED"));
    public Task<PricingRules> GetCurrentAsync(Guid storeId, CancellationToken cancellationToken = default) => Task.FromResult(Rules);
    /// <summary>
    /// The grant code echoes the action, so an action X yields GRANT-X. The other overloads return
    /// fixed codes or true and never deny.
    /// </summary>
    public Task<string?> AuthorizeAsync(string action, Guid storeId, Guid actorId, long amountMinor, CancellationToken ct) => Task.FromResult<string?>("GRANT-" + action);
    public Task<string?> AuthorizeAsync(ShiftCloseContext context, CancellationToken ct) => Task.FromResult<string?>("CLOSE-OK");
    public Task<StockAdjustmentAuthorization> AuthorizeAsync(StockAdjustmentRequest request, CancellationToken cancellationToken) => Task.FromResult(new StockAdjustmentAuthorization(true, "ADJ-OK"));
    public Task<string?> AuthorizeAsync(StockCountRequest request, CancellationToken ct) => Task.FromResult<string?>("COUNT-OK");
    public Task<bool> AuthorizeAsync(Guid saleId, Guid employeeId, string reason, CancellationToken cancellationToken) => Task.FromResult(true);
    public Task<bool> AuthorizeAsync(DrawerCommand command, CancellationToken cancellationToken) => Task.FromResult(true);
    public Task<bool> CanStartReviewAsync(Guid actorId, Guid storeId, CancellationToken cancellationToken) => Task.FromResult(true);
    public Task<bool> CanExportAsync(Guid actorId, CancellationToken ct) => Task.FromResult(true);
    public ReceiptPrinterProfile Capture() => Profile;
}
