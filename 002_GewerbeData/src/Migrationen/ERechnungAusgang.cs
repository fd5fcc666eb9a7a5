/*
 * Adds an e-invoice format column to customers and documents and a ZUGFeRD flag to the company
 * profile. It then replaces the update trigger on Belege so that finalised rows also reject
 * changes to the new column. Up and Down both build that trigger through BelegTrigger and differ
 * only in whether ERechnung is appended to the protected column list.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <summary>
    /// E-Rechnungsformat an Kunde und Firma. <c>Keine Formatangabe</c> folgt auf
    /// den Kunden bzw. der Firmenvorgabe - das ist der unveraenderte Bestand und
    /// der sichere Vorgabewert.
    /// </summary>
    public partial class ERechnungAusgang : Migration
    {
        /// <summary>
        /// Legt die Spalten fuer das E-Rechnungsformat an und erweitert das
        /// Update-Trigger der Belege um <c>ERechnung</c>.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing customers receive "Standard", because a required column needs a value for
            // rows already present.
            migrationBuilder.AddColumn<string>(
                name: "ERechnung",
                table: "Kunden",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Standard");

            // Existing profiles receive true, stored as 1 in the INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "ZugferdStandard",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Nullable with no default, so existing documents keep NULL. The trigger's IS NOT
            // treats NULL to NULL as unchanged, but NULL to a value as a change.
            migrationBuilder.AddColumn<string>(
                name: "ERechnung",
                table: "Belege",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // SQLite kennt kein ALTER TRIGGER: loeschen und mit der erweiterten
            // Spaltenliste neu anlegen.
            //
            // Die Spaltenliste ist GoBDSchutz.GeschuetzteBelegSpalten plus ERechnung.
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS ""trg_Belege_Festschreibung_Update"";");
            // For a list of Nummer and ERechnung, the WHEN clause reads OLD."Festgeschrieben" = 1
            // AND (NEW."Nummer" IS NOT OLD."Nummer" OR NEW."ERechnung" IS NOT OLD."ERechnung").
            migrationBuilder.Sql(BelegTrigger([.. GoBDSchutz.GeschuetzteBelegSpalten, "ERechnung"]));
        }

        /// <summary>
        /// Das Update-Trigger, eine Herkunft fuer Up und Down.
        /// </summary>
        internal static string BelegTrigger(IEnumerable<string> spalten) =>
            "CREATE TRIGGER \"trg_Belege_Festschreibung_Update\" BEFORE UPDATE ON \"Belege\"\r\n" +
            "WHEN OLD.\"Festgeschrieben\" = 1 AND (" +
            string.Join(" OR ", spalten.Select(c => $"NEW.\"{c}\" IS NOT OLD.\"{c}\"")) + ")\r\n" +
            "BEGIN SELECT RAISE(ABORT, 'GoBD: Ein festgeschriebener Beleg darf nicht geaendert werden.'); END;";

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The trigger is rebuilt without ERechnung before the columns go, so no trigger still
            // names Belege.ERechnung when it is dropped below.
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS ""trg_Belege_Festschreibung_Update"";");
            migrationBuilder.Sql(BelegTrigger(GoBDSchutz.GeschuetzteBelegSpalten));

            migrationBuilder.DropColumn(
                name: "ERechnung",
                table: "Kunden");

            migrationBuilder.DropColumn(
                name: "ZugferdStandard",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "ERechnung",
                table: "Belege");
        }
    }
}
