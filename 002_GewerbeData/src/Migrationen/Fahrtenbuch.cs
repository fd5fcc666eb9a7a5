/*
 * Adds a vehicle logbook to the schema. Up adds a per-kilometre rate column to Firmenprofile,
 * creates the Fahrten and Fahrzeuge tables with their indexes, and then installs two SQLite
 * triggers that abort changes to finalised trips. The update trigger's condition is built from
 * GeschuetzteSpalten when the migration runs, so later edits to that array do not change databases
 * that are already migrated. Down reverses the steps in reverse order.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <inheritdoc />
    public partial class Fahrtenbuch : Migration
    {
        /// <summary>
        /// Spalten, deren nachträgliche Aenderung bei festgeschriebenen Fahrten verboten ist
        /// (§ 146 AO). Einzig die Festschreibung kippt von 0 auf 1.
        /// </summary>
        internal static readonly string[] GeschuetzteSpalten =
        [
            "FahrzeugId", "Datum", "Art", "Start", "Ziel", "Zweck", "KundeId",
            "KmStart", "KmEnde", "Kilometer", "Notiz", "ArbeitseintragId",
            "Festgeschrieben", "FestgeschriebenAm",
        ];

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Pauschbetrag je Kilometer (Cent/km, 30 = 0,30 EUR).
            migrationBuilder.AddColumn<long>(
                name: "FahrtPauschaleSatz",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: 30L);

            // Only a primary key is declared, so the database does not check FahrzeugId, KundeId,
            // ArbeitseintragId or BuchungId against other tables. Because of this, Fahrten can be
            // created before Fahrzeuge.
            migrationBuilder.CreateTable(
                name: "Fahrten",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FahrzeugId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Datum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Art = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Start = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Ziel = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Zweck = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    KundeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    KmStart = table.Column<long>(type: "INTEGER", nullable: true),
                    KmEnde = table.Column<long>(type: "INTEGER", nullable: true),
                    Kilometer = table.Column<long>(type: "INTEGER", nullable: false),
                    Notiz = table.Column<string>(type: "TEXT", nullable: true),
                    ArbeitseintragId = table.Column<Guid>(type: "TEXT", nullable: true),
                    BuchungId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Festgeschrieben = table.Column<bool>(type: "INTEGER", nullable: false),
                    FestgeschriebenAm = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Fahrten", x => x.Id);
                });

            // Kennzeichen is nullable, so a vehicle can be stored without a plate.
            migrationBuilder.CreateTable(
                name: "Fahrzeuge",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Bezeichnung = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Kennzeichen = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    Art = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Archiviert = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Fahrzeuge", x => x.Id);
                });

            // Lets the trips linked to one work entry be found without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Fahrten_ArbeitseintragId",
                table: "Fahrten",
                column: "ArbeitseintragId");

            // BuchungId is not in GeschuetzteSpalten, so it can still be set after a trip is
            // finalised.
            migrationBuilder.CreateIndex(
                name: "IX_Fahrten_BuchungId",
                table: "Fahrten",
                column: "BuchungId");

            // FahrzeugId comes first, so this index serves lookups of one vehicle over a date
            // range. A filter on Datum alone cannot use it as a leading column.
            migrationBuilder.CreateIndex(
                name: "IX_Fahrten_FahrzeugId_Datum",
                table: "Fahrten",
                columns: ["FahrzeugId", "Datum"]);

            // GoBD: eine festgeschriebene Fahrt nicht nachtraeglich aendern — auch nicht per
            // Direktzugriff an der Anwendung vorbei.
            migrationBuilder.Sql($"""
                CREATE TRIGGER "trg_Fahrten_Update" BEFORE UPDATE ON "Fahrten"
                WHEN OLD."Festgeschrieben" = 1 AND ({string.Join(" OR ", GeschuetzteSpalten.Select(
                    c => $"NEW.\"{c}\" IS NOT OLD.\"{c}\""))})
                BEGIN SELECT RAISE(ABORT, 'GoBD: Eine festgeschriebene Fahrt darf nicht geaendert werden.'); END;
                """);

            // This trigger checks no columns: deleting any row with Festgeschrieben = 1 aborts,
            // and trips that are not finalised can still be deleted. The update trigger above ORs
            // one NEW."c" IS NOT OLD."c" test per protected column. Example: changing KmEnde from
            // 120 to 130 on a finalised trip makes one test true and aborts. Changing only
            // GeaendertAm passes. Changing Festgeschrieben from 0 to 1 passes because OLD is 0,
            // but changing it from 1 to 0 is blocked.
            migrationBuilder.Sql("""
                CREATE TRIGGER "trg_Fahrten_Delete" BEFORE DELETE ON "Fahrten"
                WHEN OLD."Festgeschrieben" = 1
                BEGIN SELECT RAISE(ABORT, 'GoBD: Eine festgeschriebene Fahrt darf nicht geloescht werden.'); END;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The triggers are dropped before their table. IF EXISTS keeps Down from failing if a
            // trigger is already gone.
            migrationBuilder.Sql("""DROP TRIGGER IF EXISTS "trg_Fahrten_Update";""");
            migrationBuilder.Sql("""DROP TRIGGER IF EXISTS "trg_Fahrten_Delete";""");

            // Discards every recorded trip, including finalised ones.
            migrationBuilder.DropTable(name: "Fahrten");

            migrationBuilder.DropTable(name: "Fahrzeuge");

            // Removed last, the reverse of Up. Any customised rate is lost.
            migrationBuilder.DropColumn(
                name: "FahrtPauschaleSatz",
                table: "Firmenprofile");
        }
    }
}
