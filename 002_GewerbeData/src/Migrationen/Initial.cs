/*
 * Reverses the initial schema. When this migration is rolled back, Entity Framework Core calls
 * Down, which drops ten tables one after another and leaves the database without them.
 */
using Gewerbe.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable removes a table together with its data, and no rows are copied out
            // first, so a rollback loses the stored records.
            migrationBuilder.DropTable(
                name: "Archivdateien");

            migrationBuilder.DropTable(
                name: "Artikel");

            migrationBuilder.DropTable(
                name: "AuditEintraege");

            migrationBuilder.DropTable(
                name: "BelegPositionen");

            migrationBuilder.DropTable(
                name: "Ereignisse");

            migrationBuilder.DropTable(
                name: "Firmenprofile");

            migrationBuilder.DropTable(
                name: "Nummernkreise");

            migrationBuilder.DropTable(
                name: "Zahlungen");

            // Belege is dropped only after BelegPositionen and Zahlungen. Dropping it earlier
            // would fail if those tables still hold foreign keys to it.
            migrationBuilder.DropTable(
                name: "Belege");

            // Kunden is dropped last, once every other table in this step is gone.
            migrationBuilder.DropTable(
                name: "Kunden");
        }
    }
}
