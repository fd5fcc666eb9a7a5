/*
 * Adds the nullable Infotext column to Buchungen on upgrade and removes it on rollback; because it
 * is nullable, existing rows need no default and read back as null.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <inheritdoc />
    public partial class Infotext : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Infotext",
                table: "Buchungen",
                type: "TEXT",
                maxLength: 150,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any Infotext values stored since the upgrade.
            migrationBuilder.DropColumn(
                name: "Infotext",
                table: "Buchungen");
        }
    }
}
