/*
 * Gives the stores one Entity Framework Core context over all the terminal tables. Each property
 * returns the context's set for one record type, and OnModelCreating declares the keys that do not
 * follow the Id convention. The options arrive through the primary constructor and pass straight
 * to DbContext, so whoever builds those options chooses the provider and connection. The keys
 * declared here must agree with the migrations, and changing one without adding a migration leaves
 * the model and the database out of step.
 */
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>
/// The encrypted terminal database: one set per table, keyed as the stores look rows up.
/// </summary>
public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access instead of holding a field. EF Core
    /// returns the context's single set for that type, so repeated reads through a property reach
    /// the same tracked set.
    /// </summary>
    public DbSet<StorageProbe> StorageProbes => Set<StorageProbe>();
    public DbSet<CartDraftRecord> CartDrafts => Set<CartDraftRecord>();
    public DbSet<CashCheckoutAttemptRecord> CashCheckoutAttempts => Set<CashCheckoutAttemptRecord>();
    public DbSet<TerminalSequenceRecord> TerminalSequences => Set<TerminalSequenceRecord>();
    public DbSet<SaleRecord> Sales => Set<SaleRecord>();
    public DbSet<SaleLineRecord> SaleLines => Set<SaleLineRecord>();
    public DbSet<CashPaymentRecord> CashPayments => Set<CashPaymentRecord>();
    public DbSet<CashMovementRecord> CashMovements => Set<CashMovementRecord>();
    public DbSet<InventoryMovementRecord> InventoryMovements => Set<InventoryMovementRecord>();
    public DbSet<StockLevelRecord> StockLevels => Set<StockLevelRecord>();
    public DbSet<SyncOutboxRecord> SyncOutbox => Set<SyncOutboxRecord>();
    public DbSet<ReceiptSnapshotRecord> ReceiptSnapshots => Set<ReceiptSnapshotRecord>();
    public DbSet<PrintJobRecord> PrintJobs => Set<PrintJobRecord>();
    public DbSet<PrintJobAuditRecord> PrintJobAudits => Set<PrintJobAuditRecord>();
    public DbSet<CatalogProductRecord> CatalogProducts => Set<CatalogProductRecord>();
    public DbSet<DevelopmentSyncOutboxRecord> DevelopmentSyncOutbox => Set<DevelopmentSyncOutboxRecord>();
    public DbSet<DevelopmentSyncInboxRecord> DevelopmentSyncInbox => Set<DevelopmentSyncInboxRecord>();
    public DbSet<DevelopmentSyncProgressRecord> DevelopmentSyncProgress => Set<DevelopmentSyncProgressRecord>();
    public DbSet<DrawerCommandRecord> DrawerCommands => Set<DrawerCommandRecord>();
    public DbSet<PreviewPolicyRecord> PreviewPolicies => Set<PreviewPolicyRecord>();
    public DbSet<PreviewPolicyReceiptRecord> PreviewPolicyReceipts => Set<PreviewPolicyReceiptRecord>();
    public DbSet<DatabaseBackupRecord> DatabaseBackups => Set<DatabaseBackupRecord>();
    public DbSet<ApplicationRunRecord> ApplicationRuns => Set<ApplicationRunRecord>();
    public DbSet<RecoveryEventRecord> RecoveryEvents => Set<RecoveryEventRecord>();
    public DbSet<RejectedSaleReviewRecord> RejectedSaleReviews => Set<RejectedSaleReviewRecord>();
    public DbSet<RejectedSaleReviewEventRecord> RejectedSaleReviewEvents => Set<RejectedSaleReviewEventRecord>();
    public DbSet<InboundProgressRecord> InboundProgress => Set<InboundProgressRecord>();
    public DbSet<InboundInboxRecord> InboundInbox => Set<InboundInboxRecord>();
    public DbSet<OutboundDispatchRecord> OutboundDispatches => Set<OutboundDispatchRecord>();
    public DbSet<OutboundDispatchEventRecord> OutboundDispatchEvents => Set<OutboundDispatchEventRecord>();
    public DbSet<StockOpeningBalanceRecord> StockOpeningBalances => Set<StockOpeningBalanceRecord>();
    public DbSet<StockLedgerEntryRecord> StockLedgerEntries => Set<StockLedgerEntryRecord>();
    public DbSet<StockAdjustmentRecord> StockAdjustments => Set<StockAdjustmentRecord>();
    public DbSet<StockCountRecord> StockCounts => Set<StockCountRecord>();
    public DbSet<ShiftRecord> Shifts => Set<ShiftRecord>();
    public DbSet<ShiftCashEventRecord> ShiftCashEvents => Set<ShiftCashEventRecord>();
    public DbSet<ShiftDenominationRecord> ShiftDenominations => Set<ShiftDenominationRecord>();
    public DbSet<ShiftAuditRecord> ShiftAudits => Set<ShiftAuditRecord>();

    /// <summary>
    /// Types not listed here keep EF Core's convention key, a property named Id. The calls below
    /// cover only the types whose key has another name or is made of several properties.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Caps Payload at 256 characters in the model, and this is the only length limit
        // configured here.
        modelBuilder.Entity<StorageProbe>().Property(x => x.Payload).HasMaxLength(256);
        // Checkout attempts are keyed by the request id, so saving a second row for the same
        // request fails instead of adding a duplicate.
        modelBuilder.Entity<CashCheckoutAttemptRecord>().HasKey(x => x.RequestId);
        // Composite key with one row per store and terminal pair. For example, terminal T used in
        // stores A and B yields two separate rows.
        modelBuilder.Entity<TerminalSequenceRecord>().HasKey(x => new { x.StoreId, x.TerminalId });
        modelBuilder.Entity<StockLevelRecord>().HasKey(x => new { x.StoreId, x.ProductId });
        modelBuilder.Entity<SyncOutboxRecord>().HasKey(x => x.OperationId);
        modelBuilder.Entity<DevelopmentSyncOutboxRecord>().HasKey(x => x.OperationId);
        // Keyed by terminal and server sequence, so saving a second row with the same pair for one
        // terminal is rejected.
        modelBuilder.Entity<DevelopmentSyncInboxRecord>().HasKey(x => new { x.TerminalId, x.ServerSequence });
        modelBuilder.Entity<DevelopmentSyncProgressRecord>().HasKey(x => x.TerminalId);
        modelBuilder.Entity<DrawerCommandRecord>().HasKey(x => x.CommandId);
        modelBuilder.Entity<RejectedSaleReviewRecord>().HasKey(x => x.OperationId);
        // Three-part key, so the same terminal id under a different tenant or store counts as a
        // separate row.
        modelBuilder.Entity<InboundProgressRecord>().HasKey(x => new { x.TenantId, x.StoreId, x.TerminalId });
        modelBuilder.Entity<InboundInboxRecord>().HasKey(x => x.MessageId);
        modelBuilder.Entity<OutboundDispatchRecord>().HasKey(x => x.OperationId);
        modelBuilder.Entity<StockOpeningBalanceRecord>().HasKey(x => new { x.StoreId, x.ProductId });
        modelBuilder.Entity<StockAdjustmentRecord>().HasKey(x => x.OperationId);
        // One row per shift and denomination value, so each denomination appears at most once per
        // shift.
        modelBuilder.Entity<ShiftDenominationRecord>().HasKey(x => new { x.ShiftId, x.DenominationMinor });
    }
}
