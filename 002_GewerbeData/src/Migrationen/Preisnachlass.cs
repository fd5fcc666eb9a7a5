/*
 * Adds a required integer Nachlass column to Belege on upgrade and removes it on downgrade.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <inheritdoc />
    public partial class Preisnachlass : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Default 0 fills existing rows, letting the NOT NULL column apply to them.
            migrationBuilder.AddColumn<long>(
                name: "Nachlass",
                table: "Belege",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Stored Nachlass values are lost.
            migrationBuilder.DropColumn(
                name: "Nachlass",
                table: "Belege");
        }
    }
}
