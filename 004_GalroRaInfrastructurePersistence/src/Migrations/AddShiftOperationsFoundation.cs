/*
 * Creates the SQLite tables for shifts, their cash events, counted denominations and audit
 * entries, then installs triggers that enforce shift rules inside the database. Up creates all
 * four tables before any trigger, because each trigger names a table it guards or reads. The
 * triggers make the three child tables append-only, forbid deleting shifts, freeze a shift's
 * identifying columns, and reject sales and cash movements whose shift is not open. Down undoes
 * this by dropping each trigger under the exact name Up gave it, then the tables.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalroRa.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// V2.2 Shift Operations Foundation.
    ///
    /// Down() removes the triggers before the tables they guard, then drops the
    /// tables in dependency order.
    /// </summary>
    public partial class AddShiftOperationsFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Guids and UTC timestamps are stored as TEXT; Note is the only optional column, so
            // every other value must be supplied on insert.
            migrationBuilder.CreateTable(
                name: "ShiftAudits",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ShiftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", nullable: false),
                    ActorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShiftAudits", x => x.Id);
                });

            // Amounts are whole minor units in a 64-bit INTEGER, so 12.50 in a two-decimal
            // currency is stored as 1250; Reason and ApprovalReference are non-nullable, so
            // inserts must supply a string for each.
            migrationBuilder.CreateTable(
                name: "ShiftCashEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ShiftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    AmountMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    ApprovalReference = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShiftCashEvents", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ShiftDenominations",
                columns: table => new
                {
                    ShiftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DenominationMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one row per denomination per shift, so inserting a
                    // second row for the same ShiftId and DenominationMinor fails; with the
                    // no-update trigger below, a stored quantity also cannot be corrected
                    // afterwards.
                    table.PrimaryKey("PK_ShiftDenominations", x => new { x.ShiftId, x.DenominationMinor });
                });

            // The close fields from ClosedAtUtc to CloseNote are nullable and start empty; they
            // can be filled by a later update because the identity trigger below does not watch
            // them.
            migrationBuilder.CreateTable(
                name: "Shifts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    OpeningFloatMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    OpenedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ClosedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ExpectedMinor = table.Column<long>(type: "INTEGER", nullable: true),
                    CountedMinor = table.Column<long>(type: "INTEGER", nullable: true),
                    VarianceMinor = table.Column<long>(type: "INTEGER", nullable: true),
                    ClosedByEmployeeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CloseNote = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Shifts", x => x.Id);
                });

            // Triggers hold the shift rules in the database itself.
            migrationBuilder.Sql("""
                CREATE TRIGGER TR_Sales_ShiftScope BEFORE INSERT ON Sales
                WHEN NOT EXISTS (SELECT 1 FROM Shifts WHERE Id = NEW.ShiftId AND Status = 'Open'
                    AND StoreId = NEW.StoreId AND TerminalId = NEW.TerminalId AND CurrencyCode = NEW.CurrencyCode)
                BEGIN SELECT RAISE(ABORT, 'A sale requires an open shift of its store, terminal and currency.'); END;
                """);
            // Unlike the Sales trigger above, which needs a shift matching the sale's store,
            // terminal and currency, this one only needs the referenced shift to exist with Status
            // equal to 'Open'. The comparison is exact text under SQLite's default binary
            // collation, so 'open' would not match.
            migrationBuilder.Sql("""
                CREATE TRIGGER TR_CashMovements_ClosedShift BEFORE INSERT ON CashMovements
                WHEN NOT EXISTS (SELECT 1 FROM Shifts WHERE Id = NEW.ShiftId AND Status = 'Open')
                BEGIN SELECT RAISE(ABORT, 'A cash movement requires an open shift.'); END;
                """);
            // IS NOT is SQLite's null-safe inequality, so a change to or from NULL also aborts the
            // update, while Status and the close fields stay writable.
            migrationBuilder.Sql("""
                CREATE TRIGGER TR_Shifts_IdentityImmutable BEFORE UPDATE ON Shifts
                WHEN NEW.Id IS NOT OLD.Id OR NEW.StoreId IS NOT OLD.StoreId OR NEW.TerminalId IS NOT OLD.TerminalId
                    OR NEW.EmployeeId IS NOT OLD.EmployeeId OR NEW.CurrencyCode IS NOT OLD.CurrencyCode
                    OR NEW.OpeningFloatMinor IS NOT OLD.OpeningFloatMinor OR NEW.OpenedAtUtc IS NOT OLD.OpenedAtUtc
                BEGIN SELECT RAISE(ABORT, 'A shift identity cannot change.'); END;
                """);
            // Deleting shifts is refused outright, so a shift row is kept even after it closes.
            migrationBuilder.Sql("CREATE TRIGGER TR_Shifts_NoDelete BEFORE DELETE ON Shifts BEGIN SELECT RAISE(ABORT, 'Shifts cannot be deleted.'); END;");
            // The table names come from this fixed array and are inserted straight into the SQL
            // text and trigger names.
            foreach (var table in new[] { "ShiftCashEvents", "ShiftDenominations", "ShiftAudits" })
            {
                // For "ShiftAudits" this yields TR_ShiftAudits_NoUpdate; Down drops triggers by
                // these generated names, so renaming a table here means changing the matching DROP
                // lines too.
                migrationBuilder.Sql($"CREATE TRIGGER TR_{table}_NoUpdate BEFORE UPDATE ON {table} BEGIN SELECT RAISE(ABORT, '{table} rows cannot be changed.'); END;");
                migrationBuilder.Sql($"CREATE TRIGGER TR_{table}_NoDelete BEFORE DELETE ON {table} BEGIN SELECT RAISE(ABORT, '{table} rows cannot be deleted.'); END;");
            }
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop triggers first (must precede the tables they guard).
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_Sales_ShiftScope;");
            // IF EXISTS lets Down run even when a trigger is already absent, instead of failing
            // partway.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_CashMovements_ClosedShift;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_Shifts_IdentityImmutable;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_Shifts_NoDelete;");
            // These six names must match the ones built in Up's loop, two per child table.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_ShiftCashEvents_NoUpdate;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_ShiftCashEvents_NoDelete;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_ShiftDenominations_NoUpdate;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_ShiftDenominations_NoDelete;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_ShiftAudits_NoUpdate;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_ShiftAudits_NoDelete;");

            // Drop tables in FK dependency order (children before parents).
            migrationBuilder.DropTable(name: "ShiftAudits");
            migrationBuilder.DropTable(name: "ShiftCashEvents");
            migrationBuilder.DropTable(name: "ShiftDenominations");
            // Shifts is dropped last; by this point the Sales and CashMovements triggers that
            // query it are already gone.
            migrationBuilder.DropTable(name: "Shifts");
        }
    }
}
