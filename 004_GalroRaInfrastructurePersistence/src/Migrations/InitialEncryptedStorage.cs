/*
 * Creates the StorageProbes table on upgrade, with a Guid key and a required payload of at most
 * 256 characters, both as TEXT columns, and removes the table on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalroRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialEncryptedStorage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "StorageProbes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    // The primary key on Id rejects a second row with the same Guid.
                    table.PrimaryKey("PK_StorageProbes", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored probe row with it.
            migrationBuilder.DropTable(
                name: "StorageProbes");
        }
    }
}
