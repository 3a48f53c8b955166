/*
 * Schema migration that adds a nullable RecordedAtUtc column to StorageProbes on upgrade and drops
 * it again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalroRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddProbeTimestamp : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table stay valid without any default value.
            migrationBuilder.AddColumn<DateTime>(
                name: "RecordedAtUtc",
                table: "StorageProbes",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "RecordedAtUtc",
                table: "StorageProbes");
        }
    }
}
