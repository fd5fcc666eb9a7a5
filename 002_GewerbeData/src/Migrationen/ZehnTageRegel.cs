/*
 * Adds a nullable INTEGER year column to Buchungen and fills it for existing rows: recurring rows
 * whose payment date and due date both lie between 22 December and 10 January get the year of
 * their due date, and every other row stays NULL. Down drops the column again.
 */
using Gewerbe.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <inheritdoc />
    public partial class ZehnTageRegel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This must run before the UPDATE that writes to the column. The SQL slices the
            // yyyy-MM-dd date text: due '2026-12-28' and paid '2027-01-05' give '12-28' and
            // '01-05', both are in range, so the year is 2026.
            migrationBuilder.AddColumn<int>(
                name: "Zugehoerigkeitsjahr",
                table: "Buchungen",
                type: "INTEGER",
                nullable: true);

            // Bestehende wiederkehrende Buchungen der 10-Tage-Regel zuordnen: liegen Zahlung
            // und Fälligkeit zwischen 22. Dezember und 10. Januar, gehört die Buchung
            // zum Jahr ihrer Fälligkeit.
            migrationBuilder.Sql(
                "UPDATE Buchungen SET Zugehoerigkeitsjahr = CAST(substr(FaelligAm, 1, 4) AS INTEGER)\r\n" +
                "WHERE Wiederkehrend = 1 AND BezahltAm IS NOT NULL AND FaelligAm IS NOT NULL\r\n" +
                "  AND (substr(BezahltAm, 6, 5) >= '12-22' OR substr(BezahltAm, 6, 5) <= '01-10')\r\n" +
                "  AND (substr(FaelligAm, 6, 5) >= '12-22' OR substr(FaelligAm, 6, 5) <= '01-10');",
                suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Zugehoerigkeitsjahr",
                table: "Buchungen");
        }
    }
}
