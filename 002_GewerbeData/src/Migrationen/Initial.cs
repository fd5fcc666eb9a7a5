/*
 * Creates the initial schema (Up). When this migration is rolled back, Entity Framework Core calls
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Archivdateien",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ArchiviertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Art = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    AufbewahrenBis = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    BezugId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BezugTyp = table.Column<string>(type: "TEXT", nullable: false),
                    Dateiname = table.Column<string>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Groesse = table.Column<long>(type: "INTEGER", nullable: false),
                    MimeType = table.Column<string>(type: "TEXT", nullable: false),
                    RelativerPfad = table.Column<string>(type: "TEXT", nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Archivdateien", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Artikel",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Archiviert = table.Column<bool>(type: "INTEGER", nullable: false),
                    Beschreibung = table.Column<string>(type: "TEXT", nullable: false),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Einheit = table.Column<string>(type: "TEXT", nullable: false),
                    Einzelpreis = table.Column<long>(type: "INTEGER", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Nummer = table.Column<string>(type: "TEXT", nullable: false),
                    UstSatz = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Artikel", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AuditEintraege",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Aktion = table.Column<string>(type: "TEXT", nullable: false),
                    AlteWerteJson = table.Column<string>(type: "TEXT", nullable: true),
                    Benutzer = table.Column<string>(type: "TEXT", nullable: false),
                    EntitaetId = table.Column<string>(type: "TEXT", nullable: false),
                    EntitaetTyp = table.Column<string>(type: "TEXT", nullable: false),
                    Hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    NeueWerteJson = table.Column<string>(type: "TEXT", nullable: true),
                    VorgaengerHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Zeitpunkt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditEintraege", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Firmenprofile",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Akzentfarbe = table.Column<string>(type: "TEXT", maxLength: 9, nullable: false),
                    AngebotEinleitung = table.Column<string>(type: "TEXT", nullable: false),
                    AngebotGueltigkeitTage = table.Column<int>(type: "INTEGER", nullable: false),
                    AngebotSchluss = table.Column<string>(type: "TEXT", nullable: false),
                    Bankname = table.Column<string>(type: "TEXT", nullable: false),
                    Bic = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Finanzamt = table.Column<string>(type: "TEXT", nullable: false),
                    Firmenname = table.Column<string>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Gewerbeamt = table.Column<string>(type: "TEXT", nullable: false),
                    Handelsregister = table.Column<string>(type: "TEXT", nullable: false),
                    Iban = table.Column<string>(type: "TEXT", nullable: false),
                    InhaberNachname = table.Column<string>(type: "TEXT", nullable: false),
                    InhaberVorname = table.Column<string>(type: "TEXT", nullable: false),
                    IstKleinunternehmer = table.Column<bool>(type: "INTEGER", nullable: false),
                    Kammer = table.Column<string>(type: "TEXT", nullable: false),
                    KleinunternehmerSeit = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Kontoinhaber = table.Column<string>(type: "TEXT", nullable: false),
                    Land = table.Column<string>(type: "TEXT", nullable: false),
                    LogoPfad = table.Column<string>(type: "TEXT", nullable: true),
                    Mobil = table.Column<string>(type: "TEXT", nullable: false),
                    Ort = table.Column<string>(type: "TEXT", nullable: false),
                    Plz = table.Column<string>(type: "TEXT", nullable: false),
                    RechnungEinleitung = table.Column<string>(type: "TEXT", nullable: false),
                    RechnungSchluss = table.Column<string>(type: "TEXT", nullable: false),
                    Rechtsform = table.Column<string>(type: "TEXT", nullable: false),
                    StandardUstSatz = table.Column<long>(type: "INTEGER", nullable: false),
                    StandardZahlungszielTage = table.Column<int>(type: "INTEGER", nullable: false),
                    Steuernummer = table.Column<string>(type: "TEXT", nullable: false),
                    Strasse = table.Column<string>(type: "TEXT", nullable: false),
                    Taetigkeit = table.Column<string>(type: "TEXT", nullable: false),
                    Taetigkeitsart = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Taetigkeitsbeginn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Telefon = table.Column<string>(type: "TEXT", nullable: false),
                    UstIdNr = table.Column<string>(type: "TEXT", nullable: false),
                    Website = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Firmenprofile", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Kunden",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Anrede = table.Column<string>(type: "TEXT", nullable: false),
                    Archiviert = table.Column<bool>(type: "INTEGER", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Firmenname = table.Column<string>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Kundennummer = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Land = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    LeitwegId = table.Column<string>(type: "TEXT", nullable: false),
                    Nachname = table.Column<string>(type: "TEXT", nullable: false),
                    Notiz = table.Column<string>(type: "TEXT", nullable: false),
                    Ort = table.Column<string>(type: "TEXT", nullable: false),
                    Plz = table.Column<string>(type: "TEXT", nullable: false),
                    Strasse = table.Column<string>(type: "TEXT", nullable: false),
                    Telefon = table.Column<string>(type: "TEXT", nullable: false),
                    Typ = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    UstIdNr = table.Column<string>(type: "TEXT", nullable: false),
                    Vorname = table.Column<string>(type: "TEXT", nullable: false),
                    Website = table.Column<string>(type: "TEXT", nullable: false),
                    ZahlungszielTage = table.Column<int>(type: "INTEGER", nullable: true),
                    Zusatz = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Kunden", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Nummernkreise",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    JaehrlichZuruecksetzen = table.Column<bool>(type: "INTEGER", nullable: false),
                    Jahr = table.Column<int>(type: "INTEGER", nullable: false),
                    LetzteNummer = table.Column<int>(type: "INTEGER", nullable: false),
                    Muster = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Schluessel = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Nummernkreise", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Belege",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AbsenderJson = table.Column<string>(type: "TEXT", nullable: true),
                    Belegdatum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Betreff = table.Column<string>(type: "TEXT", nullable: false),
                    Einleitung = table.Column<string>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FaelligAm = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Festgeschrieben = table.Column<bool>(type: "INTEGER", nullable: false),
                    FestgeschriebenAm = table.Column<DateTime>(type: "TEXT", nullable: true),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GueltigBis = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    IstKleinunternehmer = table.Column<bool>(type: "INTEGER", nullable: false),
                    KundeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    KundenReferenz = table.Column<string>(type: "TEXT", nullable: true),
                    LeistungBis = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    LeistungVon = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Nummer = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    QuellBelegId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Schlusstext = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Steuerhinweis = table.Column<string>(type: "TEXT", nullable: true),
                    StorniertDurchId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SummeBrutto = table.Column<long>(type: "INTEGER", nullable: false),
                    SummeNetto = table.Column<long>(type: "INTEGER", nullable: false),
                    SummeSteuer = table.Column<long>(type: "INTEGER", nullable: false),
                    Typ = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Empfaenger_Land = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    Empfaenger_Ort = table.Column<string>(type: "TEXT", nullable: false),
                    Empfaenger_Plz = table.Column<string>(type: "TEXT", nullable: false),
                    Empfaenger_Strasse = table.Column<string>(type: "TEXT", nullable: false),
                    Empfaenger_Zeile1 = table.Column<string>(type: "TEXT", nullable: false),
                    Empfaenger_Zeile2 = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Belege", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Belege_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Ereignisse",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BezugId = table.Column<Guid>(type: "TEXT", nullable: true),
                    BezugTyp = table.Column<string>(type: "TEXT", nullable: true),
                    Details = table.Column<string>(type: "TEXT", nullable: true),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    KundeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ManuellErfasst = table.Column<bool>(type: "INTEGER", nullable: false),
                    Titel = table.Column<string>(type: "TEXT", nullable: false),
                    Typ = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Zeitpunkt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ereignisse", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Ereignisse_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "BelegPositionen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ArtikelId = table.Column<Guid>(type: "TEXT", nullable: true),
                    BelegId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Beschreibung = table.Column<string>(type: "TEXT", nullable: true),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Einheit = table.Column<string>(type: "TEXT", nullable: false),
                    Einzelpreis = table.Column<long>(type: "INTEGER", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Gesamt = table.Column<long>(type: "INTEGER", nullable: false),
                    Menge = table.Column<long>(type: "INTEGER", nullable: false),
                    RabattProzent = table.Column<long>(type: "INTEGER", nullable: false),
                    Reihenfolge = table.Column<int>(type: "INTEGER", nullable: false),
                    UstKategorie = table.Column<string>(type: "TEXT", maxLength: 4, nullable: false),
                    UstSatz = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BelegPositionen", x => x.Id);
                    table.ForeignKey(
                        name: "FK_BelegPositionen_Belege_BelegId",
                        column: x => x.BelegId,
                        principalTable: "Belege",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Zahlungen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Art = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    BelegId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Betrag = table.Column<long>(type: "INTEGER", nullable: false),
                    Datum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Notiz = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Zahlungen", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Zahlungen_Belege_BelegId",
                        column: x => x.BelegId,
                        principalTable: "Belege",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Archivdateien_BezugTyp_BezugId",
                table: "Archivdateien",
                columns: new[] { "BezugTyp", "BezugId" });

            migrationBuilder.CreateIndex(
                name: "IX_Archivdateien_RelativerPfad",
                table: "Archivdateien",
                column: "RelativerPfad",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AuditEintraege_EntitaetTyp_EntitaetId",
                table: "AuditEintraege",
                columns: new[] { "EntitaetTyp", "EntitaetId" });

            migrationBuilder.CreateIndex(
                name: "IX_Belege_KundeId_Belegdatum",
                table: "Belege",
                columns: new[] { "KundeId", "Belegdatum" });

            migrationBuilder.CreateIndex(
                name: "IX_Belege_Nummer",
                table: "Belege",
                column: "Nummer",
                unique: true,
                filter: "Nummer IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Belege_QuellBelegId",
                table: "Belege",
                column: "QuellBelegId");

            migrationBuilder.CreateIndex(
                name: "IX_Belege_Typ_Status",
                table: "Belege",
                columns: new[] { "Typ", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_BelegPositionen_BelegId_Reihenfolge",
                table: "BelegPositionen",
                columns: new[] { "BelegId", "Reihenfolge" });

            migrationBuilder.CreateIndex(
                name: "IX_Ereignisse_KundeId_Zeitpunkt",
                table: "Ereignisse",
                columns: new[] { "KundeId", "Zeitpunkt" });

            migrationBuilder.CreateIndex(
                name: "IX_Kunden_Archiviert",
                table: "Kunden",
                column: "Archiviert");

            migrationBuilder.CreateIndex(
                name: "IX_Kunden_Kundennummer",
                table: "Kunden",
                column: "Kundennummer",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Nummernkreise_Schluessel",
                table: "Nummernkreise",
                column: "Schluessel",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Zahlungen_BelegId",
                table: "Zahlungen",
                column: "BelegId");

            migrationBuilder.CreateIndex(
                name: "IX_Zahlungen_Datum",
                table: "Zahlungen",
                column: "Datum");
        }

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
