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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop triggers first (must precede the tables they guard).
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_Sales_ShiftScope;");
            // This trigger and the one above are removed, but no Sales or CashMovements table is
            // dropped here, so those tables stay in place after rollback without them.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_CashMovements_ClosedShift;");
            // IF EXISTS lets the rollback run even when a trigger was never created or is already
            // gone. Without it, a missing trigger would fail the whole Down step.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_Shifts_IdentityImmutable;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_Shifts_NoDelete;");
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
            // Shifts is dropped last, after every table listed before it.
            migrationBuilder.DropTable(name: "Shifts");
        }
    }
}
