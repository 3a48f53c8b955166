/*
 * Creates every table that the sale, cash, stock, catalogue, printing, sync and recovery stores
 * write to, and Down drops the same tables again. Each CreateTable call fixes the column names,
 * storage types and nullability, then adds a named primary key. These keys match the HasKey calls
 * in AppDbContext, and every table not listed there is keyed by its Id column. Guids, dates and
 * decimals are stored in TEXT columns, whole numbers and flags in INTEGER, and one envelope in a
 * BLOB. No foreign keys or indexes are declared, so links between tables such as SaleId hold only
 * as far as the writing code keeps them, and the tables can be created and dropped in any order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalroRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddSaleOperationsStorage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per application run, keyed by Id. EndedAtUtc is the only nullable time, so a
            // run with no recorded end keeps null there, while StartedAtUtc and LastHeartbeatUtc
            // are set on every row.
            migrationBuilder.CreateTable(
                name: "ApplicationRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastHeartbeatUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApplicationRuns", x => x.Id);
                });

            // Draft carts keep all their lines as one JSON string in LinesJson instead of one row
            // per line, so individual lines cannot be queried here. Version is a 64-bit integer,
            // while CartDiscount and TaxRate are decimals stored as text.
            migrationBuilder.CreateTable(
                name: "CartDrafts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CartDiscount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    LinesJson = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by Id alone, so nothing here limits how many drafts one store,
                    // terminal or owner may have.
                    table.PrimaryKey("PK_CartDrafts", x => x.Id);
                });

            // Keyed by RequestId instead of a generated Id, matching the HasKey call in
            // AppDbContext, so a second attempt row with the same request id cannot be inserted.
            // The prepared draft is held whole in DraftJson.
            migrationBuilder.CreateTable(
                name: "CashCheckoutAttempts",
                columns: table => new
                {
                    RequestId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DraftJson = table.Column<string>(type: "TEXT", nullable: false),
                    PreparedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashCheckoutAttempts", x => x.RequestId);
                });

            // TenderedMinor, ChangeMinor and NetMinor are 64-bit integers, not decimals, so these
            // amounts are whole numbers with no fractional part. No constraint ties the three
            // together, so how NetMinor relates to the other two depends only on what the writer
            // stores.
            migrationBuilder.CreateTable(
                name: "CashMovements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ShiftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenderedMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    ChangeMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    NetMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashMovements", x => x.Id);
                });

            // A payment row carries only a sale id, an integer amount and a currency code. SaleId
            // is neither a key nor unique, so one sale can have any number of payment rows.
            migrationBuilder.CreateTable(
                name: "CashPayments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AmountMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashPayments", x => x.Id);
                });

            // Sku, Name, Category and Barcode each have a Search twin column stored beside the
            // displayed value. Barcode and SearchBarcode are the only nullable pair. QuantityScale
            // is an int, and IsActive is a bool kept as an integer.
            migrationBuilder.CreateTable(
                name: "CatalogProducts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sku = table.Column<string>(type: "TEXT", nullable: false),
                    SearchSku = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SearchName = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    SearchCategory = table.Column<string>(type: "TEXT", nullable: false),
                    Barcode = table.Column<string>(type: "TEXT", nullable: true),
                    SearchBarcode = table.Column<string>(type: "TEXT", nullable: true),
                    UnitPriceMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    QuantityScale = table.Column<int>(type: "INTEGER", nullable: false),
                    UnitCode = table.Column<string>(type: "TEXT", nullable: false),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    EffectiveFromUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    PriceVersion = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Products are keyed by Id alone, so nothing at the database level stops the
                    // same Sku or Barcode from appearing in several rows.
                    table.PrimaryKey("PK_CatalogProducts", x => x.Id);
                });

            // Records each backup with its path reference, SHA-256 text and byte Length.
            // LatestMigration may be null, while VerifiedAtUtc is required, so every row carries a
            // verification time.
            migrationBuilder.CreateTable(
                name: "DatabaseBackups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    PathReference = table.Column<string>(type: "TEXT", nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                    Length = table.Column<long>(type: "INTEGER", nullable: false),
                    LatestMigration = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    VerifiedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DatabaseBackups", x => x.Id);
                });

            // Uses the same composite key as AppDbContext: TerminalId plus ServerSequence. For one
            // terminal, each server sequence number can therefore be stored only once, and a
            // repeated delivery with the same pair fails on insert instead of adding a row.
            // ServerReceivedAtUtc is a DateTimeOffset, unlike the DateTime columns used elsewhere,
            // so its offset is kept in the stored text.
            migrationBuilder.CreateTable(
                name: "DevelopmentSyncInbox",
                columns: table => new
                {
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    BodyJson = table.Column<string>(type: "TEXT", nullable: false),
                    ServerReceivedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key column order, terminal first and then sequence, matches the
                    // anonymous type given to HasKey in AppDbContext.
                    table.PrimaryKey("PK_DevelopmentSyncInbox", x => new { x.TerminalId, x.ServerSequence });
                });

            // Holds both a TerminalSequence and an EntitySequence for each operation, plus the
            // payload as JSON text. ReasonCode, ServerSequence and ServerReceivedAtUtc are
            // nullable, so a row can be written before any server reply and filled in later.
            migrationBuilder.CreateTable(
                name: "DevelopmentSyncOutbox",
                columns: table => new
                {
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EntityId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    EntitySequence = table.Column<long>(type: "INTEGER", nullable: false),
                    OperationType = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    ReasonCode = table.Column<string>(type: "TEXT", nullable: true),
                    ServerSequence = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerReceivedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DevelopmentSyncOutbox", x => x.OperationId);
                });

            // One row per terminal, keyed by TerminalId alone, holding the highest
            // LastServerSequence reached and a text Checkpoint. Because the key is only the
            // terminal, progress is not separated by store or tenant here.
            migrationBuilder.CreateTable(
                name: "DevelopmentSyncProgress",
                columns: table => new
                {
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastServerSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Checkpoint = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DevelopmentSyncProgress", x => x.TerminalId);
                });

            // SaleId is nullable, so a drawer command can be recorded with no sale attached. The
            // Manual flag, Reason and ApprovalReference are non-null on every row, and
            // CompletedAtUtc stays null until a completion time is written.
            migrationBuilder.CreateTable(
                name: "DrawerCommands",
                columns: table => new
                {
                    CommandId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: true),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Manual = table.Column<bool>(type: "INTEGER", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    ApprovalReference = table.Column<string>(type: "TEXT", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: false),
                    IssuedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DrawerCommands", x => x.CommandId);
                });

            // Keyed by MessageId, so each message is stored once whatever its ServerSequence.
            // OperationId is optional, PayloadSha256 sits beside PayloadJson as text, and
            // IsTombstone is a flag kept as an integer.
            migrationBuilder.CreateTable(
                name: "InboundInbox",
                columns: table => new
                {
                    MessageId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ServerSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    SnapshotId = table.Column<string>(type: "TEXT", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadSha256 = table.Column<string>(type: "TEXT", nullable: false),
                    IsTombstone = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    ReceivedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InboundInbox", x => x.MessageId);
                });

            // The three-part key of tenant, store and terminal is wider than the terminal-only key
            // of DevelopmentSyncProgress, so the same terminal id under two stores or tenants gets
            // separate progress rows. Each row also carries SnapshotId, State, Checkpoint and
            // LastServerSequence.
            migrationBuilder.CreateTable(
                name: "InboundProgress",
                columns: table => new
                {
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SnapshotId = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    Checkpoint = table.Column<string>(type: "TEXT", nullable: false),
                    LastServerSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key order of tenant, store, terminal matches the HasKey call in
                    // AppDbContext.
                    table.PrimaryKey("PK_InboundProgress", x => new { x.TenantId, x.StoreId, x.TerminalId });
                });

            // Links each movement to a sale line and a product by id. QuantityDelta is a decimal
            // stored as text, so fractions are kept exactly, but ordering or comparing it inside
            // the database compares strings, where the text 10 sorts before 9.
            migrationBuilder.CreateTable(
                name: "InventoryMovements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleLineId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    QuantityDelta = table.Column<decimal>(type: "TEXT", nullable: false),
                    OccurredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryMovements", x => x.Id);
                });

            // Each outbound operation gets one row with its payload, hash and contract id. Status,
            // AttemptCount and the nullable NextAttemptAtUtc hold retry state. ClaimId and
            // ClaimedAtUtc are null until a claim is recorded, and ServerSequence,
            // ServerReceivedAtUtc and RejectionCode stay null until the server's answer is stored.
            migrationBuilder.CreateTable(
                name: "OutboundDispatches",
                columns: table => new
                {
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocalSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    ContractId = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadSha256 = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    NextAttemptAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ClaimId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ClaimedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastErrorCode = table.Column<string>(type: "TEXT", nullable: true),
                    ServerSequence = table.Column<long>(type: "INTEGER", nullable: true),
                    ServerReceivedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RejectionCode = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by OperationId, as in AppDbContext, so there is exactly one dispatch
                    // row per operation id.
                    table.PrimaryKey("PK_OutboundDispatches", x => x.OperationId);
                });

            // Event history keyed by its own Id, so many rows can share one OperationId. Each row
            // repeats a Status and an optional ReasonCode as of RecordedAtUtc.
            migrationBuilder.CreateTable(
                name: "OutboundDispatchEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    ReasonCode = table.Column<string>(type: "TEXT", nullable: true),
                    RecordedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OutboundDispatchEvents", x => x.Id);
                });

            // Unlike most tables, TenantId, StoreId and TerminalId here are plain strings rather
            // than Guid columns. Envelope is the only binary column in the migration and holds raw
            // bytes, SettingsJson holds text, and ExpiresAtUtc is a DateTimeOffset. IsActive and
            // IsRejected are separate integer flags, so any combination of the two can be stored.
            migrationBuilder.CreateTable(
                name: "PreviewPolicies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenantId = table.Column<string>(type: "TEXT", nullable: false),
                    StoreId = table.Column<string>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<string>(type: "TEXT", nullable: false),
                    Cursor = table.Column<long>(type: "INTEGER", nullable: false),
                    Envelope = table.Column<byte[]>(type: "BLOB", nullable: false),
                    SettingsJson = table.Column<string>(type: "TEXT", nullable: false),
                    ExpiresAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsRejected = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PreviewPolicies", x => x.Id);
                });

            // Each receipt carries the terminal id as text and the Cursor it refers to. SentAtUtc
            // is nullable, so a receipt that has been created but not sent has only CreatedAtUtc
            // set.
            migrationBuilder.CreateTable(
                name: "PreviewPolicyReceipts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<string>(type: "TEXT", nullable: false),
                    Cursor = table.Column<long>(type: "INTEGER", nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    SentAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PreviewPolicyReceipts", x => x.Id);
                });

            // Audit rows point at a print job through PrintJobId, with no foreign key. EmployeeId
            // and ReasonCode are optional, so an event can be recorded with no employee.
            migrationBuilder.CreateTable(
                name: "PrintJobAudits",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PrintJobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ReasonCode = table.Column<string>(type: "TEXT", nullable: true),
                    OccurredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrintJobAudits", x => x.Id);
                });

            // Each job points at a sale and a receipt snapshot by id and keeps its retry and claim
            // state in the same shape as OutboundDispatches: AttemptCount, NextAttemptAtUtc,
            // ClaimId and ClaimedAtUtc. PrintedAtUtc stays null until printing is recorded, and
            // the printer profile is held as optional JSON.
            migrationBuilder.CreateTable(
                name: "PrintJobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReceiptSnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    JobType = table.Column<string>(type: "TEXT", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PrinterProfileSnapshotJson = table.Column<string>(type: "TEXT", nullable: true),
                    NextAttemptAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ClaimedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ClaimId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PrintedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastErrorCode = table.Column<string>(type: "TEXT", nullable: true),
                    RequestedByEmployeeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RequestReason = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrintJobs", x => x.Id);
                });

            // Stores a receipt as JSON text together with its Language. SaleId is not unique, so
            // one sale can have several snapshots.
            migrationBuilder.CreateTable(
                name: "ReceiptSnapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Language = table.Column<string>(type: "TEXT", nullable: false),
                    LocalReceiptJson = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReceiptSnapshots", x => x.Id);
                });

            // ReferenceId is optional, so an event need not point at any row. Category, Severity
            // and Status are required text, while ResolvedAtUtc and ResolutionCode are both
            // nullable and empty until a resolution is written.
            migrationBuilder.CreateTable(
                name: "RecoveryEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReferenceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    Severity = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    DetectedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ResolvedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ResolutionCode = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecoveryEvents", x => x.Id);
                });

            // History rows for a rejected-sale review, tied to RejectedSaleReviews by OperationId
            // without a foreign key. ActorId and Note are optional.
            migrationBuilder.CreateTable(
                name: "RejectedSaleReviewEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    RecordedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RejectedSaleReviewEvents", x => x.Id);
                });

            // Keyed by OperationId, matching AppDbContext, so there is one review per operation,
            // while its event rows are keyed by their own Id.
            migrationBuilder.CreateTable(
                name: "RejectedSaleReviews",
                columns: table => new
                {
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReasonCode = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    RecordedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RejectedSaleReviews", x => x.OperationId);
                });

            // Ordinal holds each line's position within its sale. Money columns are 64-bit
            // integers, while Quantity and TaxRate are decimals stored as text. Everything from
            // UnitCode to GrossDiscountMinor is nullable, so a line can be stored without unit,
            // price version, tax rule, tax basis or gross values, and code that reads these
            // columns must accept nulls there.
            migrationBuilder.CreateTable(
                name: "SaleLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Ordinal = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sku = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitPriceMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    SubtotalMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    DiscountMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    TaxMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    TotalMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    UnitCode = table.Column<string>(type: "TEXT", nullable: true),
                    PriceVersion = table.Column<string>(type: "TEXT", nullable: true),
                    TaxRuleVersion = table.Column<string>(type: "TEXT", nullable: true),
                    TaxRate = table.Column<decimal>(type: "TEXT", nullable: true),
                    TaxBasis = table.Column<int>(type: "INTEGER", nullable: true),
                    GrossPriceMinor = table.Column<long>(type: "INTEGER", nullable: true),
                    GrossDiscountMinor = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Lines are keyed by their own Id, and SaleId is a plain column, so the
                    // database neither requires a matching Sales row nor removes lines along with
                    // one.
                    table.PrimaryKey("PK_SaleLines", x => x.Id);
                });

            // One header row per sale, holding RequestId and RequestSha256, the store, terminal,
            // employee and shift ids, an OrderSequence, and integer totals for subtotal, discount,
            // tax, total, cash tendered and change due. RequestId is a plain column here, not a
            // key.
            migrationBuilder.CreateTable(
                name: "Sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RequestId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RequestSha256 = table.Column<string>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ShiftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrderSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    CommittedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    SubtotalMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    DiscountMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    TaxMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    TotalMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    CashTenderedMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    ChangeDueMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    PolicyVersion = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Sales are keyed by Id, and OrderSequence is not part of the key, so the
                    // database itself does not make order numbers unique.
                    table.PrimaryKey("PK_Sales", x => x.Id);
                });

            // Keyed by OperationId, so an adjustment is stored once per operation. QuantityDelta
            // is a decimal as text that may be negative, and Reason and ApprovalReference are
            // non-null on every row.
            migrationBuilder.CreateTable(
                name: "StockAdjustments",
                columns: table => new
                {
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    QuantityDelta = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitCode = table.Column<string>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    ApprovalReference = table.Column<string>(type: "TEXT", nullable: false),
                    OccurredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockAdjustments", x => x.OperationId);
                });

            // Each count keeps the baseline seen at count time (BaselineVersion and
            // BaselineQuantity) beside CountedQuantity and Difference. Difference is stored, not
            // computed by the database, so it holds exactly the value the writer supplies.
            migrationBuilder.CreateTable(
                name: "StockCounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnitCode = table.Column<string>(type: "TEXT", nullable: false),
                    BaselineVersion = table.Column<long>(type: "INTEGER", nullable: false),
                    BaselineQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    CountedQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    Difference = table.Column<decimal>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    ApprovalReference = table.Column<string>(type: "TEXT", nullable: false),
                    CountedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockCounts", x => x.Id);
                });

            // Each entry refers to its source twice: ReferenceType and ReferenceId name the source
            // record, while OperationId and MovementSequence number the entry within an operation.
            // TerminalId, EmployeeId, UnitCode and the two exception and approval texts are
            // nullable.
            migrationBuilder.CreateTable(
                name: "StockLedgerEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MovementType = table.Column<string>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    QuantityDelta = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitCode = table.Column<string>(type: "TEXT", nullable: true),
                    ReferenceType = table.Column<string>(type: "TEXT", nullable: false),
                    ReferenceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MovementSequence = table.Column<int>(type: "INTEGER", nullable: false),
                    StockExceptionReason = table.Column<string>(type: "TEXT", nullable: true),
                    StockApprovalReference = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Entries are keyed by Id, so nothing here makes the OperationId and
                    // MovementSequence pair unique.
                    table.PrimaryKey("PK_StockLedgerEntries", x => x.Id);
                });

            // One row per store and product, matching the composite key in AppDbContext. Version
            // is an integer kept beside OnHandQuantity, which is a decimal stored as text.
            migrationBuilder.CreateTable(
                name: "StockLevels",
                columns: table => new
                {
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OnHandQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockLevels", x => new { x.StoreId, x.ProductId });
                });

            // Shares the store-and-product key with StockLevels, so each product has at most one
            // opening balance per store. UnitCode and Provenance are required text.
            migrationBuilder.CreateTable(
                name: "StockOpeningBalances",
                columns: table => new
                {
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    CapturedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UnitCode = table.Column<string>(type: "TEXT", nullable: false),
                    Provenance = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockOpeningBalances", x => new { x.StoreId, x.ProductId });
                });

            // Keyed by OperationId and holding the event as LocalEventJson, with an EntitySequence
            // and Status text for each sale id.
            migrationBuilder.CreateTable(
                name: "SyncOutbox",
                columns: table => new
                {
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EntitySequence = table.Column<long>(type: "INTEGER", nullable: false),
                    LocalEventJson = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncOutbox", x => x.OperationId);
                });

            // Holds one LastOrderSequence per store and terminal pair. Because the key is the
            // pair, two terminals in one store, or one terminal id in two stores, each get their
            // own counter.
            migrationBuilder.CreateTable(
                name: "TerminalSequences",
                columns: table => new
                {
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastOrderSequence = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TerminalSequences", x => new { x.StoreId, x.TerminalId });
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops every table created in Up, and all stored rows go with them. No foreign keys
            // link the tables, so the drop order here does not matter.
            migrationBuilder.DropTable(
                name: "ApplicationRuns");

            migrationBuilder.DropTable(
                name: "CartDrafts");

            migrationBuilder.DropTable(
                name: "CashCheckoutAttempts");

            migrationBuilder.DropTable(
                name: "CashMovements");

            migrationBuilder.DropTable(
                name: "CashPayments");

            migrationBuilder.DropTable(
                name: "CatalogProducts");

            migrationBuilder.DropTable(
                name: "DatabaseBackups");

            migrationBuilder.DropTable(
                name: "DevelopmentSyncInbox");

            migrationBuilder.DropTable(
                name: "DevelopmentSyncOutbox");

            migrationBuilder.DropTable(
                name: "DevelopmentSyncProgress");

            migrationBuilder.DropTable(
                name: "DrawerCommands");

            migrationBuilder.DropTable(
                name: "InboundInbox");

            migrationBuilder.DropTable(
                name: "InboundProgress");

            migrationBuilder.DropTable(
                name: "InventoryMovements");

            migrationBuilder.DropTable(
                name: "OutboundDispatches");

            migrationBuilder.DropTable(
                name: "OutboundDispatchEvents");

            migrationBuilder.DropTable(
                name: "PreviewPolicies");

            migrationBuilder.DropTable(
                name: "PreviewPolicyReceipts");

            migrationBuilder.DropTable(
                name: "PrintJobAudits");

            migrationBuilder.DropTable(
                name: "PrintJobs");

            migrationBuilder.DropTable(
                name: "ReceiptSnapshots");

            migrationBuilder.DropTable(
                name: "RecoveryEvents");

            migrationBuilder.DropTable(
                name: "RejectedSaleReviewEvents");

            migrationBuilder.DropTable(
                name: "RejectedSaleReviews");

            // SaleLines is dropped before Sales, but with no foreign keys the two drops could run
            // in either order.
            migrationBuilder.DropTable(
                name: "SaleLines");

            migrationBuilder.DropTable(
                name: "Sales");

            migrationBuilder.DropTable(
                name: "StockAdjustments");

            migrationBuilder.DropTable(
                name: "StockCounts");

            migrationBuilder.DropTable(
                name: "StockLedgerEntries");

            migrationBuilder.DropTable(
                name: "StockLevels");

            migrationBuilder.DropTable(
                name: "StockOpeningBalances");


            migrationBuilder.DropTable(
                name: "SyncOutbox");

            // TerminalSequences is the last drop, and once it runs no table from Up remains.
            migrationBuilder.DropTable(
                name: "TerminalSequences");
        }
    }
}
