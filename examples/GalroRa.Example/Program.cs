/*
 * Provisions a new terminal in an empty folder, then drives one cash sale end to end through the
 * application and infrastructure libraries, printing one numbered line per step. It first checks
 * the two arguments and the folder. It then creates the key, the recovery envelope and the
 * migrated database, and opens a session whose context factory every later service shares. The
 * steps run in the order their data needs: catalog, stock openings, shift, priced cash sale,
 * receipt and drawer, shift close, then backup and recovery check. HostPolicies answers every
 * policy and authorizer with fixed values. The exit code is 0 on success, 2 on a wrong argument
 * count and 1 on a rejected passphrase or folder.
 */
using System.Text;
using GalroRa.Application.Catalog;
using GalroRa.Application.Hardware;
using GalroRa.Application.Pricing;
using GalroRa.Application.Sales;
using GalroRa.Domain.Pricing;
using GalroRa.Domain.Sales;
using GalroRa.Infrastructure.Hardware;
using GalroRa.Infrastructure.Persistence;
using GalroRa.Stubs;
using Microsoft.EntityFrameworkCore;

// The host's part: provision the terminal, then run one cash sale through the libraries.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: GalroRa.Example <data folder> <recovery passphrase>");
    // Exit code 2 marks a usage error, kept apart from the 1 used for the validation failures
    // below.
    return 2;
}
// Resolving the folder to a full path makes the database, key and backup paths absolute whatever
// the working directory is.
var folder = Path.GetFullPath(args[0]);
var passphrase = args[1];
var databasePath = Path.Combine(folder, "terminal.db");
var keyPath = Path.Combine(folder, "terminal.key");
// Counts UTF-8 bytes, not characters, so eight two-byte characters (16 bytes) pass while fifteen
// ASCII characters fail.
if (Encoding.UTF8.GetByteCount(passphrase) < 16)
{
    Console.Error.WriteLine("The recovery passphrase must be at least 16 bytes long.");
    return 1;
}
// Stops before anything is written when either file already exists, so provisioning never starts
// over an existing terminal database or key.
if (File.Exists(databasePath) || File.Exists(keyPath))
{
    Console.Error.WriteLine($"{folder} already holds a terminal database or key; choose an empty folder.");
    return 1;
}

// Fresh ids on every run. The same store, terminal and employee ids tie together the catalog,
// stock, shift, sale, drawer and receipt lookups below, so they must not differ between steps.
var storeId = Guid.NewGuid();
var terminalId = Guid.NewGuid();
var employeeId = Guid.NewGuid();
// A single instance is passed wherever a policy, authorizer or profile provider is needed.
var host = new HostPolicies();

// 1. A protected key, an encrypted database migrated after its backup, and a ready session.
var keys = new WindowsDatabaseKeyStore(keyPath);
// The bytes returned by CreateNew are saved beside the key as recovery.envelope. The passphrase is
// used only in this call.
File.WriteAllBytes(Path.Combine(folder, "recovery.envelope"), keys.CreateNew(passphrase));
// The database is opened with the key read back from keyPath, so it uses exactly the key just
// written. The using declaration disposes it when the program returns.
using var database = new EncryptedDatabase(databasePath, keys.LoadExisting());
// The database must exist before the migration service below runs against it.
database.CreateNew();
var backups = Path.Combine(folder, "backups");
// Migration is given a backup service and a backups folder, and its result carries the
// pre-migration backup. The null-forgiving use of its Path further down assumes a backup was
// produced.
var preMigration = await new EncryptedMigrationService(new EncryptedDbContextFactory(database), new EncryptedBackupService(database), database)
    .MigrateExistingAsync(backups);
// Opens a separate session from the two paths. Its ContextFactory serves every later step, and its
// Backups are used in step 8.
using var session = await EncryptedSaleStorageSession.OpenReadyAsync(databasePath, keyPath);
var factory = session.ContextFactory;
Console.WriteLine($"1. Provisioned and migrated {databasePath} (pre-migration backup {Path.GetFileName(preMigration!.Path)})");

// 2. A small verified catalog and a lookup.
var catalog = new EncryptedProductCatalog(factory);
// Two EUR products of quantity scale 0, priced 699 and 350 minor units. Their price version
// PRICE-1 matches the one HostPolicies reports. The cup has no barcode.
CatalogProduct[] products =
[
    new(Guid.NewGuid(), storeId, "COF-250", "4006381333931", "Coffee beans 250 g", "Coffee", "EA", 0, 699, "EUR", "PRICE-1", DateTime.UtcNow, true),
    new(Guid.NewGuid(), storeId, "CUP-01", null, "Cup", "Tableware", "EA", 0, 350, "EUR", "PRICE-1", DateTime.UtcNow, true)
];
await catalog.ReplaceVerifiedAsync(storeId, products);
// Searches the same store the catalog was replaced for, with the text "coffee" and a null third
// criterion.
var found = await new ProductLookup(catalog).SearchAsync(new ProductSearchRequest(storeId, "coffee", null));
Console.WriteLine($"2. Catalog imported; 'coffee' finds: {string.Join(", ", found.Select(x => $"{x.Sku} {x.Name}"))}");

// 3. Stock projection rows, as inbound sync would deliver them, and their openings.
await using (var db = factory.CreateDbContext())
{
    // Stock rows are written straight through a context with 20 on hand each. This matches the
    // opening quantity of 20 registered next.
    db.StockLevels.AddRange(products.Select(x => new StockLevelRecord { StoreId = storeId, ProductId = x.Id, OnHandQuantity = 20 }));
    await db.SaveChangesAsync();
}
var projection = new SqliteStockProjectionService(factory);
foreach (var product in products) await projection.RegisterOpeningAsync(storeId, product.Id, 20, "EA", "example import");
Console.WriteLine($"3. Stock openings registered for {products.Length} products");

// 4. A shift with an opening float.
var shifts = new SqliteShiftOperations(factory, host, host);
var shiftId = Guid.NewGuid();
// The float is 10_000 minor units. With the two decimals in HostPolicies' pricing rules, that is
// the 100.00 EUR printed below.
await shifts.OpenAsync(new OpenShiftRequest(shiftId, storeId, terminalId, employeeId, "EUR", 10_000));
Console.WriteLine("4. Shift opened with a float of 100.00 EUR");

// 5. Two lines priced and sold for cash.
var quote = await new PricingUseCase(host).QuoteAsync(storeId,
    products.Select((x, i) => new PriceLineInput(x.Id, x.Sku, x.Name, x.UnitCode, x.QuantityScale, i + 1, x.UnitPriceMinor, x.PriceVersion, 0.07m, "VAT-7", 0)).ToArray());
// Each quoted line is carried into the draft with its own amounts and the quote line itself.
// Quantity i + 1 makes one coffee and two cups, each taxed at 0.07 under "VAT-7" with no discount.
var lines = quote.Lines.Select(x => new CashSaleLineDraft(x.ProductId, x.Sku, x.Description, x.Quantity, x.UnitPriceMinor,
    new SaleAmounts(x.SubtotalMinor, x.DiscountMinor, x.TaxMinor, x.TotalMinor), x)).ToArray();
// 5_000 minor units, that is 50.00 EUR in cash.
var tendered = 5_000L;
// Change due is worked out here, as tendered minus the quote total, and handed to the use case
// inside the draft.
var draft = new CashSaleDraft(Guid.NewGuid(), storeId, terminalId, employeeId, shiftId, quote.CurrencyCode, quote.PolicyVersion, "en", lines,
    new SaleAmounts(quote.SubtotalMinor, quote.DiscountMinor, quote.TaxMinor, quote.TotalMinor), tendered, tendered - quote.TotalMinor);
// The repository is built with BlockStockShortfallPolicy. The 20 units registered in step 3 cover
// the one coffee and two cups sold.
var sale = await new CashSaleUseCase(host, new SqliteCashSaleRepository(factory, new BlockStockShortfallPolicy(), host)).CompleteAsync(draft);
Console.WriteLine($"5. Order {sale.OrderSequence}: subtotal {quote.SubtotalMinor}, tax {quote.TaxMinor}, total {quote.TotalMinor}, tendered {tendered}, change {draft.ChangeDueMinor} (minor units)");

// 6. The receipt printed, the drawer opened, and the confirmation read back.
var worker = new ReceiptPrintWorker(new SqliteReceiptPrintQueue(factory), new TextReceiptRasterizer(),
    new SimulatedReceiptPrinter([new ReceiptPrintResult(ReceiptPrintOutcome.Printed)]));
// Handles one queued print job, the receipt the sale left behind. The simulated printer has
// exactly one scripted answer, Printed.
await worker.ProcessOneAsync();
// The drawer command is tied to the sale, is not manual and carries an empty approval. The
// simulated drawer answers Opened once, and the journal records the command.
var drawer = await new DrawerUseCase(host, new SimulatedCashDrawer([DrawerOutcome.Opened]), new SqliteDrawerCommandJournal(factory))
    .OpenAsync(new DrawerCommand(Guid.NewGuid(), sale.SaleId, employeeId, "Cash sale", false, ""));
// Reads the receipt back in the sale's own store, terminal and employee scope, with a default
// cancellation token.
var confirmation = await new SqliteReceiptConfirmationReader(factory).ReadAsync(sale.SaleId, storeId, terminalId, employeeId, default);
Console.WriteLine($"6. Receipt {confirmation.LatestPrintStatus}, drawer {drawer}");

// 7. The shift closed against a denomination count.
var summary = await shifts.CloseAsync(shiftId, employeeId, [new DenominationCount(5_000, 2), new DenominationCount(100, 15)], "End of example");
await using (var db = factory.CreateDbContext())
{
    // The counted amount and the variance are read from the stored shift row, because only
    // ExpectedMinor is taken from the close summary.
    var shift = await db.Shifts.SingleAsync(x => x.Id == shiftId);
    Console.WriteLine($"7. Shift closed: expected {summary.ExpectedMinor}, counted {shift.CountedMinor}, variance {shift.VarianceMinor}");
}

// 8. A verified backup and the recovery assessment.
var backup = await new VerifiedBackupCoordinator(factory, session.Backups, host, new DriveFreeSpaceProbe()).CreateAsync(backups, "ShiftClose", DateTime.UtcNow);
// Runs after the backup, so its counts reflect the state once the sale, print, drawer and shift
// close are stored.
var health = await new SqliteRecoveryAssessment(factory, database).InspectAsync();
Console.WriteLine($"8. Backup {Path.GetFileName(backup.Path)} verified; recovery: {health.Mode} {health.ReasonCode}, open runs {health.OpenRuns}, uncertain prints {health.UncertainPrintJobs}, pending outbound {health.PendingOutbound}");
return 0;

/// <summary>
/// The host's own policies and authorizers. A real host answers from its verified signed policy;
/// this example allows what it does and prints to an 80 mm ESC/POS profile.
/// </summary>
sealed class HostPolicies : ICashSalePolicy, IApprovedPricingRules, IShiftOperationsAuthorizer, IShiftClosePolicy,
    IDrawerAuthorization, IReceiptPrinterProfileProvider, IBackupOperationsPolicy
{
    /// <summary>
    /// 10 × 1024 × 1024 = 10_485_760 bytes.
    /// </summary>
    public long RequiredFreeBytes => 10 * 1024 * 1024;
    public TimeSpan MaximumBackupAge => TimeSpan.FromDays(1);
    /// <summary>
    /// Every cash sale draft is allowed, with the reason code HOST_ALLOWED.
    /// </summary>
    public Task<CashSalePolicyDecision> EvaluateAsync(CashSaleDraft draft, CancellationToken cancellationToken) => Task.FromResult(new CashSalePolicyDecision(true, "HOST_ALLOWED"));
    /// <summary>
    /// Tax is exclusive and uses MidpointRounding.ToEven, which sends halves to the even neighbour
    /// (0.5 becomes 0, 1.5 becomes 2). PRICE-1 and EUR must match the catalog entries above.
    /// </summary>
    public Task<PricingRules> GetCurrentAsync(Guid storeId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new PricingRules("PRICE-1", "EUR", 2, TaxBasis.Exclusive, MidpointRounding.ToEven, 5));
    /// <summary>
    /// Never returns null: every action is approved with "HOST-" plus the action name.
    /// </summary>
    public Task<string?> AuthorizeAsync(string action, Guid storeId, Guid actorId, long amountMinor, CancellationToken ct) => Task.FromResult<string?>("HOST-" + action);
    public Task<string?> AuthorizeAsync(ShiftCloseContext context, CancellationToken ct) => Task.FromResult<string?>("HOST-shift.close");
    public Task<bool> AuthorizeAsync(DrawerCommand command, CancellationToken cancellationToken) => Task.FromResult(true);
    public ReceiptPrinterProfile Capture() => new("FRONT-1", 80, 576, "EscPos", false, true);
}
