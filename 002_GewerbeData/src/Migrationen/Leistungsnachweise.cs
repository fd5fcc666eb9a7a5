/*
 * Migration that adds the Leistungsnachweise table for customer service records and makes its rows
 * write-once. Up creates the table, its foreign key to Kunden, two indexes and two SQLite
 * triggers. Down drops the triggers first and then the table. After Up has run, the triggers abort
 * every UPDATE and DELETE on this table, so rows can only be inserted.
 */
using System;
using Gewerbe.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <inheritdoc />
    public partial class Leistungsnachweise : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Guids and dates are stored as TEXT, and Stunden and Kilometer as INTEGER through
            // long. The entries sit in one JSON string in EintraegeJson instead of a child table,
            // so they are covered by the same triggers.
            migrationBuilder.CreateTable(
                name: "Leistungsnachweise",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Nummer = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    KundeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Datum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Von = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Bis = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    EintraegeJson = table.Column<string>(type: "TEXT", nullable: false),
                    Stunden = table.Column<long>(type: "INTEGER", nullable: false),
                    Kilometer = table.Column<long>(type: "INTEGER", nullable: false),
                    Bemerkung = table.Column<string>(type: "TEXT", nullable: true),
                    Unterzeichner = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Ort = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    UnterschriebenAm = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AnzahlFotos = table.Column<int>(type: "INTEGER", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Leistungsnachweise", x => x.Id);
                    // Restrict refuses to delete a Kunden row while any record points to it.
                    // Records themselves cannot be deleted, so such a customer stays as long as
                    // the triggers exist.
                    table.ForeignKey(
                        name: "FK_Leistungsnachweise_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Serves lookups of one customer's records and the foreign-key check when a customer
            // is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Leistungsnachweise_KundeId",
                table: "Leistungsnachweise",
                column: "KundeId");

            // A second insert with an existing Nummer fails with a unique-constraint error.
            migrationBuilder.CreateIndex(
                name: "IX_Leistungsnachweise_Nummer",
                table: "Leistungsnachweise",
                column: "Nummer",
                unique: true);

            // RAISE(ABORT) cancels the whole statement and returns the message as the error that
            // EF Core throws. The trigger has no WHEN clause, so even an update that only touches
            // GeaendertAm is refused.
            migrationBuilder.Sql(
                "CREATE TRIGGER \"trg_Leistungsnachweise_Update\" BEFORE UPDATE ON \"Leistungsnachweise\"\r\n" +
                "BEGIN SELECT RAISE(ABORT, 'GoBD: Ein Leistungsnachweis darf nicht geaendert werden.'); END;");
            // Deletes are refused the same way, including set-based deletes that bypass the change
            // tracker.
            migrationBuilder.Sql(
                "CREATE TRIGGER \"trg_Leistungsnachweise_Delete\" BEFORE DELETE ON \"Leistungsnachweise\"\r\n" +
                "BEGIN SELECT RAISE(ABORT, 'GoBD: Ein Leistungsnachweis darf nicht geloescht werden.'); END;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS lets Down run even when a trigger is already gone.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Leistungsnachweise_Update\";");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Leistungsnachweise_Delete\";");

            // Every stored record is lost along with the table.
            migrationBuilder.DropTable(
                name: "Leistungsnachweise");
        }
    }
}
