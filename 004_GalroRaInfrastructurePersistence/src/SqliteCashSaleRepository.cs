/*
 * Records one cash sale in a single database transaction and makes replays of the same request
 * return the first result. CommitAsync first fingerprints the draft and looks up its RequestId. It
 * then checks each product's stock projection against its opening balance and ledger. Only after
 * that does it write the sale, lines, stock movements, payment, receipt snapshot, outbox event and
 * print job. All rows share one sale id and one timestamp, and they become visible together when
 * SaveChanges is followed by the commit.
 */
using System.Data;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using GalroRa.Application.Hardware;
using GalroRa.Application.Sales;

using GalroRa.Domain.Sales;

namespace GalroRa.Infrastructure.Persistence;

public sealed class SqliteCashSaleRepository : ICashSaleRepository
{
    private readonly EncryptedDbContextFactory _factory;
    /// <summary>
    /// Hook that runs after the changes are saved but before the commit. It can only be set through
    /// the internal constructor. If it throws, the transaction is disposed without being committed.
    /// </summary>
    private readonly Action? _beforeCommit;
    private readonly IStockShortfallPolicy _stockPolicy;
    private readonly IReceiptPrinterProfileProvider _printerProfiles;
    /// <summary>
    /// With no policy arguments, the internal constructor supplies BlockStockShortfallPolicy and
    /// UnavailableReceiptPrinterProfileProvider.
    /// </summary>
    public SqliteCashSaleRepository(EncryptedDbContextFactory factory) : this(factory, (Action?)null) { }

    /// <summary>
    /// Chains to the internal constructor, then replaces only the stock policy, so the printer
    /// provider stays the unavailable default.
    /// </summary>
    public SqliteCashSaleRepository(EncryptedDbContextFactory factory, IStockShortfallPolicy stockPolicy) : this(factory, (Action?)null) =>
        _stockPolicy = stockPolicy ?? throw new ArgumentNullException(nameof(stockPolicy));

    public SqliteCashSaleRepository(EncryptedDbContextFactory factory, IStockShortfallPolicy stockPolicy, IReceiptPrinterProfileProvider printerProfiles) : this(factory, stockPolicy) =>
        _printerProfiles = printerProfiles ?? throw new ArgumentNullException(nameof(printerProfiles));

    internal SqliteCashSaleRepository(EncryptedDbContextFactory factory, Action? beforeCommit)
    {
        _factory = factory;
        _beforeCommit = beforeCommit;
        _stockPolicy = new BlockStockShortfallPolicy();
        _printerProfiles = new UnavailableReceiptPrinterProfileProvider();
    }

    public async Task<CashSaleCommitResult> CommitAsync(CashSaleDraft draft, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Copies the lines into an array so that validation, fingerprinting, grouping and writing
        // all enumerate the same fixed sequence, even if the caller's collection is lazy or
        // changes later.
        draft = draft with { Lines = draft.Lines.ToArray() };
        draft.Validate();
        // The hash is taken from the copied draft before any database work, and later compared
        // against the hash stored with an earlier sale that has the same RequestId.
        var requestHash = Fingerprint(draft);
        await using var context = _factory.CreateDbContext();
        // Serializable isolation keeps the replay lookup, stock reads and sequence increment
        // consistent with the writes made later in this transaction.
        await using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        // A replay with identical content returns the stored result flagged true and writes
        // nothing. The same RequestId with a different hash throws a conflict instead.
        var existing = await context.Sales.AsNoTracking().SingleOrDefaultAsync(item => item.RequestId == draft.RequestId, cancellationToken);
        if (existing is not null)
        {
            if (!string.Equals(existing.RequestSha256, requestHash, StringComparison.Ordinal))
                throw new RequestIdentityConflictException();
            // SpecifyKind marks the stored timestamp as UTC, so the replayed result carries the
            // same kind as a fresh commit.
            return new CashSaleCommitResult(
                existing.Id, existing.OrderSequence, DateTime.SpecifyKind(existing.CommittedAtUtc, DateTimeKind.Utc), true);
        }
        // All products are verified before anything is written. Null unit codes are ignored, so
        // lines with "kg" and no snapshot give units = ["kg"], which passes. Lines with "kg" and
        // "g" throw.
        foreach (var productLines in draft.Lines.GroupBy(x => x.ProductId))
        {
            var units = productLines.Select(x => x.PriceSnapshot?.UnitCode).Where(x => x is not null).Distinct().ToArray();
            if (units.Length > 1)
                throw new InvalidOperationException("Sale lines for one product use different units.");
            var opening = await context.StockOpeningBalances.AsNoTracking().SingleOrDefaultAsync(
                x => x.StoreId == draft.StoreId && x.ProductId == productLines.Key, cancellationToken)
                ?? throw new InvalidOperationException("A reconciled stock opening is required before sale.");
            // When no line has a price snapshot, units is empty and the unit comparison is
            // skipped.
            if (units.Length == 1 && units[0] != opening.UnitCode)
                throw new InvalidOperationException("Sale unit differs from the stock opening unit.");
            var projection = await context.StockLevels.AsNoTracking().SingleOrDefaultAsync(
                x => x.StoreId == draft.StoreId && x.ProductId == productLines.Key, cancellationToken);
            var entries = await context.StockLedgerEntries.AsNoTracking().Where(
                x => x.StoreId == draft.StoreId && x.ProductId == productLines.Key).ToListAsync(cancellationToken);
            // The projection is trusted only if opening plus ledger deltas equals on-hand, and no
            // ledger entry uses a different unit. For example, opening 10 with deltas -3 and +5
            // needs OnHandQuantity 12. A missing projection or any mismatch falls through to the
            // throw.
            if (!entries.Any(x => x.UnitCode is not null && x.UnitCode != opening.UnitCode) &&
                projection is not null && opening.Quantity + entries.Sum(x => x.QuantityDelta) == projection.OnHandQuantity)
                continue;
            throw new InvalidOperationException("Stock projection must be verified before sale.");
        }
        // This query is tracked, unlike the verification reads, so the increment below is saved.
        // Sequences are counted per store and terminal pair.
        var sequence = await context.TerminalSequences.SingleOrDefaultAsync(
            item => item.StoreId == draft.StoreId && item.TerminalId == draft.TerminalId, cancellationToken);
        if (sequence is null)
        {
            sequence = new TerminalSequenceRecord { StoreId = draft.StoreId, TerminalId = draft.TerminalId };
            context.TerminalSequences.Add(sequence);
        }
        // checked makes overflow throw before SaveChanges, so no sale is written with a wrapped
        // sequence number.
        sequence.LastOrderSequence = checked(sequence.LastOrderSequence + 1L);
        var saleId = Guid.NewGuid();
        // One timestamp is shared by every row of the sale and by the returned result.
        var committedAtUtc = DateTime.UtcNow;
        context.Sales.Add(new SaleRecord
        {
            Id = saleId, RequestId = draft.RequestId, RequestSha256 = requestHash, StoreId = draft.StoreId,
            TerminalId = draft.TerminalId, EmployeeId = draft.EmployeeId, ShiftId = draft.ShiftId,
            OrderSequence = sequence.LastOrderSequence, CommittedAtUtc = committedAtUtc, CurrencyCode = draft.CurrencyCode,
            PolicyVersion = draft.PolicyVersion, SubtotalMinor = draft.Amounts.SubtotalMinor, DiscountMinor = draft.Amounts.DiscountMinor,
            TaxMinor = draft.Amounts.TaxMinor, TotalMinor = draft.Amounts.TotalMinor,
            CashTenderedMinor = draft.CashTenderedMinor, ChangeDueMinor = draft.ChangeDueMinor
        });
        var index = 0;
        foreach (var line in draft.Lines)
        {
            // Tracked lookup per line. When a product appears on two lines, EF returns the
            // already-tracked entity with its reduced quantity. With on-hand 5 and two lines of 3,
            // the first line leaves 2, and the second line hits the shortfall branch.
            var projection = await context.StockLevels.SingleOrDefaultAsync(
                item => item.StoreId == draft.StoreId && item.ProductId == line.ProductId, cancellationToken)
                ?? throw new InsufficientStockException(line.ProductId);
            StockShortfallDecision? stockDecision = null;
            // On a shortfall the policy decides, and it may allow on-hand to go negative.
            if (projection.OnHandQuantity < line.Quantity)
            {
                stockDecision = await _stockPolicy.EvaluateAsync(new StockShortfallRequest(
                    draft.StoreId, draft.TerminalId, draft.EmployeeId, line.ProductId, line.Quantity,
                    projection.OnHandQuantity, draft.PolicyVersion), cancellationToken);
                // A shortfall is accepted only with AllowWithWarning set, a non-blank reason of at
                // most 512 characters and a non-blank approval reference of at most 256. Anything
                // else aborts the whole sale.
                if (!stockDecision.AllowWithWarning ||
                    string.IsNullOrWhiteSpace(stockDecision.Reason) || stockDecision.Reason.Length > 512 ||
                    string.IsNullOrWhiteSpace(stockDecision.ApprovalReference) ||
                    stockDecision.ApprovalReference.Length > 256)
                    throw new InsufficientStockException(line.ProductId);
            }
            projection.OnHandQuantity -= line.Quantity;
            // Each sale line bumps the projection version, so two lines for one product add 2.
            projection.Version = checked(projection.Version + 1L);
            var saleLineId = Guid.NewGuid();
            // Ordinal is 1-based and matches MovementSequence in the ledger entry for the same
            // line.
            context.SaleLines.Add(new SaleLineRecord
            {
                Id = saleLineId, SaleId = saleId, Ordinal = index + 1, ProductId = line.ProductId,
                Sku = line.Sku, Description = line.Description, Quantity = line.Quantity,
                UnitPriceMinor = line.UnitPriceMinor, SubtotalMinor = line.Amounts.SubtotalMinor,
                DiscountMinor = line.Amounts.DiscountMinor, TaxMinor = line.Amounts.TaxMinor, TotalMinor = line.Amounts.TotalMinor,
                UnitCode = line.PriceSnapshot?.UnitCode, PriceVersion = line.PriceSnapshot?.PriceVersion,
                TaxRuleVersion = line.PriceSnapshot?.TaxRuleVersion, TaxRate = line.PriceSnapshot?.TaxRate,
                TaxBasis = line.PriceSnapshot is null ? null : (int)line.PriceSnapshot.TaxBasis,
                GrossPriceMinor = line.PriceSnapshot?.GrossPriceMinor, GrossDiscountMinor = line.PriceSnapshot?.GrossDiscountMinor
            });
            context.InventoryMovements.Add(new InventoryMovementRecord
            {
                Id = Guid.NewGuid(), SaleId = saleId, SaleLineId = saleLineId, StoreId = draft.StoreId,
                ProductId = line.ProductId, QuantityDelta = -line.Quantity, OccurredAtUtc = committedAtUtc
            });
            // The negative ledger entry keeps opening plus ledger sum equal to the reduced
            // projection, so the next sale's verification still passes. Shortfall reason and
            // approval are stored here, and are null when stock sufficed.
            context.StockLedgerEntries.Add(new StockLedgerEntryRecord
            {
                Id = Guid.NewGuid(), OperationId = draft.RequestId, MovementSequence = index + 1,
                StoreId = draft.StoreId, ProductId = line.ProductId, TerminalId = draft.TerminalId,
                EmployeeId = draft.EmployeeId, MovementType = "Sale", QuantityDelta = -line.Quantity,
                UnitCode = line.PriceSnapshot?.UnitCode, ReferenceType = "Sale",
                ReferenceId = saleId, OccurredAtUtc = committedAtUtc,
                StockExceptionReason = stockDecision?.Reason,
                StockApprovalReference = stockDecision?.ApprovalReference
            });
            index++;
        }
        // The payment records the sale total, not the tendered cash. Tendered and change go on the
        // cash movement, with net equal to the total.
        context.CashPayments.Add(new CashPaymentRecord { Id = Guid.NewGuid(), SaleId = saleId, AmountMinor = draft.Amounts.TotalMinor, CurrencyCode = draft.CurrencyCode });
        context.CashMovements.Add(new CashMovementRecord
        {
            Id = Guid.NewGuid(), SaleId = saleId, ShiftId = draft.ShiftId, EmployeeId = draft.EmployeeId,
            TenderedMinor = draft.CashTenderedMinor, ChangeMinor = draft.ChangeDueMinor,
            NetMinor = draft.Amounts.TotalMinor, CurrencyCode = draft.CurrencyCode
        });
        // One serialized payload is reused for both the receipt snapshot and the outbox event, so
        // both hold identical content.
        var payload = JsonSerializer.Serialize(new
        {
            schema = 1, saleId, requestId = draft.RequestId, draft.StoreId, draft.TerminalId, draft.EmployeeId, draft.ShiftId, orderSequence = sequence.LastOrderSequence,
            committedAtUtc, currency = draft.CurrencyCode, policyVersion = draft.PolicyVersion, receiptLanguage = draft.ReceiptLanguage,
            lines = draft.Lines, amounts = draft.Amounts, tenderedMinor = draft.CashTenderedMinor, changeMinor = draft.ChangeDueMinor
        });
        var receiptSnapshotId = Guid.NewGuid();
        context.ReceiptSnapshots.Add(new ReceiptSnapshotRecord
        {
            Id = receiptSnapshotId, SaleId = saleId, Language = draft.ReceiptLanguage,
            LocalReceiptJson = payload, CreatedAtUtc = committedAtUtc
        });
        // The outbox event uses the terminal order sequence as its entity sequence and starts as
        // Pending.
        context.SyncOutbox.Add(new SyncOutboxRecord
        {
            OperationId = draft.RequestId, SaleId = saleId, EntitySequence = sequence.LastOrderSequence,
            LocalEventJson = payload, Status = "Pending", CreatedAtUtc = committedAtUtc
        });
        // A sale is fully serviceable and auditable even when the terminal has no
        // validated printer profile. The print job is stored in the same
        // transaction while receipt delivery itself remains outside it.
        var printerProfile = ReceiptPrinterProfile.Unconfigured;
        // Any exception, whether from Capture or from Validate, replaces the captured profile with
        // Unconfigured. A profile that was captured but failed validation is therefore never
        // stored.
        try
        {
            printerProfile = _printerProfiles.Capture();
            printerProfile.Validate();
        }
        catch (Exception)
        {
            printerProfile = ReceiptPrinterProfile.Unconfigured;
        }
        var printJobId = Guid.NewGuid();
        context.PrintJobs.Add(new PrintJobRecord
        {
            Id = printJobId, SaleId = saleId, ReceiptSnapshotId = receiptSnapshotId, JobType = "Original",
            PrinterProfileSnapshotJson = JsonSerializer.Serialize(printerProfile),
            RequestedByEmployeeId = draft.EmployeeId, Status = "Pending", AttemptCount = 0, CreatedAtUtc = committedAtUtc
        });
        context.PrintJobAudits.Add(new PrintJobAuditRecord { Id = Guid.NewGuid(), PrintJobId = printJobId, EmployeeId = draft.EmployeeId, EventType = "Created", OccurredAtUtc = committedAtUtc });
        // Rows are saved inside the open transaction. If SaveChanges, the hook or the commit
        // fails, disposal rolls back every row, including the sequence increment.
        await context.SaveChangesAsync(cancellationToken);
        _beforeCommit?.Invoke();
        await transaction.CommitAsync(cancellationToken);
        // False marks a fresh commit, as opposed to the replay result above.
        return new CashSaleCommitResult(saleId, sequence.LastOrderSequence, committedAtUtc, false);
    }

    /// <summary>
    /// Uppercase hex SHA-256 of a JSON image of the draft. Quantity is formatted with G29 and the
    /// invariant culture, so 1.50 and 1.5 both become "1.5" and hash the same on any culture.
    /// </summary>
    private static string Fingerprint(CashSaleDraft draft) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            draft.RequestId,
            draft.StoreId,
            draft.TerminalId,
            draft.EmployeeId,
            draft.ShiftId,
            draft.CurrencyCode,
            draft.PolicyVersion,
            draft.ReceiptLanguage,
            lines = draft.Lines.Select(line => new
            {
                line.ProductId,
                line.Sku,
                line.Description,
                quantity = line.Quantity.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
                line.UnitPriceMinor,
                line.Amounts,
                line.PriceSnapshot
            }).ToArray(),
            draft.Amounts,
            draft.CashTenderedMinor,
            draft.ChangeDueMinor
        })));
}
