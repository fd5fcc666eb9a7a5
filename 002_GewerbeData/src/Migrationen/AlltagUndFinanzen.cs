/*
 * Undoes the schema step in a single Down pass, running raw SQL first and then the builder's drop
 * operations in the order written. Two triggers are removed, then seven tables, then the index on
 * the document table's matter link, then the company-profile setting columns, and last the matter
 * link column itself. The index goes before its column, so that column is no longer indexed by the
 * time it is removed. No data is kept, so rows and setting values in the dropped tables and
 * columns are lost on rollback.
 */
namespace Gewerbe.Data.Migrationen{
    using Microsoft.EntityFrameworkCore.Migrations;
    using Gewerbe.Data;


    /// <inheritdoc />
    public partial class AlltagUndFinanzen : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "DatevBeraternummer",
                table: "Firmenprofile",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "DatevMandantennummer",
                table: "Firmenprofile",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "Dauerfristverlaengerung",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "EmailBetreffAngebot",
                table: "Firmenprofile",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailBetreffMahnung",
                table: "Firmenprofile",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailBetreffRechnung",
                table: "Firmenprofile",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailTextAngebot",
                table: "Firmenprofile",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailTextMahnung",
                table: "Firmenprofile",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailTextRechnung",
                table: "Firmenprofile",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "EstVorauszahlung",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "GewStVorauszahlung",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<long>(
                name: "KilometerSatz",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<string>(
                name: "Kontenrahmen",
                table: "Firmenprofile",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<long>(
                name: "MahngebuehrStufe1",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "MahngebuehrStufe2",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<int>(
                name: "MahnungAbstandTage",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MahnungFristTage",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MahnungNachTagen",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "MitSteuerberatung",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<long>(
                name: "StandardStundensatz",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<string>(
                name: "Voranmeldung",
                table: "Firmenprofile",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "ZeittaktMinuten",
                table: "Firmenprofile",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<Guid>(
                name: "AnliegenId",
                table: "Belege",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "Anliegen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AbgeschlossenAm = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Beschreibung = table.Column<string>(type: "TEXT", nullable: true),
                    EingangAm = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Kanal = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    KundeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Notiz = table.Column<string>(type: "TEXT", nullable: true),
                    Nummer = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Prioritaet = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Titel = table.Column<string>(type: "TEXT", nullable: false),
                    Wiedervorlage = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Wunschtermin = table.Column<DateOnly>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Anliegen", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Anliegen_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Arbeitseintraege",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AnliegenId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Beschreibung = table.Column<string>(type: "TEXT", nullable: true),
                    Bis = table.Column<TimeOnly>(type: "TEXT", nullable: true),
                    Datum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Kilometer = table.Column<long>(type: "INTEGER", nullable: false),
                    KundeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PauseMinuten = table.Column<int>(type: "INTEGER", nullable: false),
                    RechnungId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Stunden = table.Column<long>(type: "INTEGER", nullable: false),
                    Stundensatz = table.Column<long>(type: "INTEGER", nullable: false),
                    Taetigkeit = table.Column<string>(type: "TEXT", nullable: false),
                    TimerStartUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Von = table.Column<TimeOnly>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Arbeitseintraege", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Arbeitseintraege_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Bankumsaetze",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BelegId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Betrag = table.Column<long>(type: "INTEGER", nullable: false),
                    BuchungId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Buchungsdatum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Iban = table.Column<string>(type: "TEXT", maxLength: 34, nullable: true),
                    ImportId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Konto = table.Column<string>(type: "TEXT", maxLength: 34, nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notiz = table.Column<string>(type: "TEXT", nullable: true),
                    Referenz = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Valuta = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Verwendungszweck = table.Column<string>(type: "TEXT", nullable: false),
                    Waehrung = table.Column<string>(type: "TEXT", nullable: false),
                    ZahlungId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Bankumsaetze", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Basiszinsen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GueltigAb = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Satz = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Basiszinsen", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Buchungen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Art = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Belegdatum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Belegnummer = table.Column<string>(type: "TEXT", nullable: true),
                    Beschreibung = table.Column<string>(type: "TEXT", nullable: false),
                    BezahltAm = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Brutto = table.Column<long>(type: "INTEGER", nullable: false),
                    ERechnungFormat = table.Column<string>(type: "TEXT", nullable: true),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FaelligAm = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IstERechnung = table.Column<bool>(type: "INTEGER", nullable: false),
                    Kategorie = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Notiz = table.Column<string>(type: "TEXT", nullable: true),
                    Nummer = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Nutzungsdauer = table.Column<int>(type: "INTEGER", nullable: true),
                    Partner = table.Column<string>(type: "TEXT", nullable: false),
                    Steuer = table.Column<long>(type: "INTEGER", nullable: false),
                    Storniert = table.Column<bool>(type: "INTEGER", nullable: false),
                    StornoGrund = table.Column<string>(type: "TEXT", nullable: true),
                    UstSatz = table.Column<long>(type: "INTEGER", nullable: false),
                    Wiederkehrend = table.Column<bool>(type: "INTEGER", nullable: false),
                    Zahlungsart = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Buchungen", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Mahnungen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AbsenderJson = table.Column<string>(type: "TEXT", nullable: false),
                    Datum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Gebuehren = table.Column<long>(type: "INTEGER", nullable: false),
                    Gesamt = table.Column<long>(type: "INTEGER", nullable: false),
                    KundeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    NeueFrist = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Nummer = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    OffenerBetrag = table.Column<long>(type: "INTEGER", nullable: false),
                    Pauschale = table.Column<long>(type: "INTEGER", nullable: false),
                    RechnungId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Stufe = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    Zinsen = table.Column<long>(type: "INTEGER", nullable: false),
                    Zinssatz = table.Column<long>(type: "INTEGER", nullable: false),
                    Zinstage = table.Column<int>(type: "INTEGER", nullable: false),
                    Empfaenger_Land = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    Empfaenger_Ort = table.Column<string>(type: "TEXT", nullable: false),
                    Empfaenger_Plz = table.Column<string>(type: "TEXT", nullable: false),
                    Empfaenger_Strasse = table.Column<string>(type: "TEXT", nullable: false),
                    Empfaenger_Zeile1 = table.Column<string>(type: "TEXT", nullable: false),
                    Empfaenger_Zeile2 = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Mahnungen", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Mahnungen_Belege_RechnungId",
                        column: x => x.RechnungId,
                        principalTable: "Belege",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Mahnungen_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Termine",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AnliegenId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Art = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Datum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Erledigt = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErledigtAm = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    KundeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Notiz = table.Column<string>(type: "TEXT", nullable: true),
                    Titel = table.Column<string>(type: "TEXT", nullable: false),
                    Uhrzeit = table.Column<TimeOnly>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Termine", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "WiederkehrendeRechnungen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Aktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    AnzahlErzeugt = table.Column<int>(type: "INTEGER", nullable: false),
                    Beginn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Betreff = table.Column<string>(type: "TEXT", nullable: false),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Ende = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Intervall = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    KundeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LetzteErzeugung = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    NaechstesDatum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PositionenJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WiederkehrendeRechnungen", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WiederkehrendeRechnungen_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Belege_AnliegenId",
                table: "Belege",
                column: "AnliegenId");

            migrationBuilder.CreateIndex(
                name: "IX_Anliegen_KundeId_EingangAm",
                table: "Anliegen",
                columns: new[] { "KundeId", "EingangAm" });

            migrationBuilder.CreateIndex(
                name: "IX_Anliegen_Nummer",
                table: "Anliegen",
                column: "Nummer",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Anliegen_Status",
                table: "Anliegen",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_Arbeitseintraege_AnliegenId",
                table: "Arbeitseintraege",
                column: "AnliegenId");

            migrationBuilder.CreateIndex(
                name: "IX_Arbeitseintraege_KundeId_Datum",
                table: "Arbeitseintraege",
                columns: new[] { "KundeId", "Datum" });

            migrationBuilder.CreateIndex(
                name: "IX_Arbeitseintraege_RechnungId",
                table: "Arbeitseintraege",
                column: "RechnungId");

            migrationBuilder.CreateIndex(
                name: "IX_Arbeitseintraege_Status",
                table: "Arbeitseintraege",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_Bankumsaetze_Buchungsdatum",
                table: "Bankumsaetze",
                column: "Buchungsdatum");

            migrationBuilder.CreateIndex(
                name: "IX_Bankumsaetze_Hash",
                table: "Bankumsaetze",
                column: "Hash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Bankumsaetze_Status",
                table: "Bankumsaetze",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_Bankumsaetze_ZahlungId",
                table: "Bankumsaetze",
                column: "ZahlungId");

            migrationBuilder.CreateIndex(
                name: "IX_Basiszinsen_GueltigAb",
                table: "Basiszinsen",
                column: "GueltigAb",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Buchungen_Belegdatum",
                table: "Buchungen",
                column: "Belegdatum");

            migrationBuilder.CreateIndex(
                name: "IX_Buchungen_BezahltAm",
                table: "Buchungen",
                column: "BezahltAm");

            migrationBuilder.CreateIndex(
                name: "IX_Buchungen_Nummer",
                table: "Buchungen",
                column: "Nummer",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Mahnungen_KundeId",
                table: "Mahnungen",
                column: "KundeId");

            migrationBuilder.CreateIndex(
                name: "IX_Mahnungen_Nummer",
                table: "Mahnungen",
                column: "Nummer",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Mahnungen_RechnungId_Stufe",
                table: "Mahnungen",
                columns: new[] { "RechnungId", "Stufe" });

            migrationBuilder.CreateIndex(
                name: "IX_Termine_Erledigt_Datum",
                table: "Termine",
                columns: new[] { "Erledigt", "Datum" });

            migrationBuilder.CreateIndex(
                name: "IX_Termine_KundeId",
                table: "Termine",
                column: "KundeId");

            migrationBuilder.CreateIndex(
                name: "IX_WiederkehrendeRechnungen_Aktiv_NaechstesDatum",
                table: "WiederkehrendeRechnungen",
                columns: new[] { "Aktiv", "NaechstesDatum" });

            migrationBuilder.CreateIndex(
                name: "IX_WiederkehrendeRechnungen_KundeId",
                table: "WiederkehrendeRechnungen",
                column: "KundeId");

            // Mahnungen sind GoBD-Belege: weder änderbar noch löschbar (Down entfernt beide Trigger).
            migrationBuilder.Sql("CREATE TRIGGER \"trg_Mahnungen_Update\" BEFORE UPDATE ON \"Mahnungen\" BEGIN SELECT RAISE(ABORT, 'GoBD: Eine Mahnung darf nicht geaendert werden.'); END;");
            migrationBuilder.Sql("CREATE TRIGGER \"trg_Mahnungen_Delete\" BEFORE DELETE ON \"Mahnungen\" BEGIN SELECT RAISE(ABORT, 'GoBD: Eine Mahnung darf nicht geloescht werden.'); END;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // MigrationBuilder has no trigger operation, so triggers are dropped with raw SQL; IF
            // EXISTS makes each statement a no-op when the trigger is already gone, so rollback
            // does not stop here.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Mahnungen_Update\";");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Mahnungen_Delete\";");
            // The seven tables are dropped one after another; each DropTable removes the table
            // with all of its rows, and none of the later steps in this method refer to these
            // tables by name.
            migrationBuilder.DropTable(
                name: "Anliegen");

            migrationBuilder.DropTable(
                name: "Arbeitseintraege");

            migrationBuilder.DropTable(
                name: "Bankumsaetze");

            migrationBuilder.DropTable(
                name: "Basiszinsen");

            migrationBuilder.DropTable(
                name: "Mahnungen");

            migrationBuilder.DropTable(
                name: "Termine");

            migrationBuilder.DropTable(
                name: "WiederkehrendeRechnungen");

            // The index on Belege.AnliegenId is removed well before the column it covers, which is
            // dropped at the end of the method.
            migrationBuilder.DropIndex(
                name: "IX_Belege_AnliegenId",
                table: "Belege");

            // Each setting column on Firmenprofile is dropped separately, and the values stored in
            // it are discarded; the other columns and rows of the profile table stay.
            migrationBuilder.DropColumn(
                name: "DatevBeraternummer",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "DatevMandantennummer",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "Dauerfristverlaengerung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailBetreffAngebot",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailBetreffMahnung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailBetreffRechnung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailTextAngebot",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailTextMahnung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailTextRechnung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EstVorauszahlung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "GewStVorauszahlung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "KilometerSatz",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "Kontenrahmen",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahngebuehrStufe1",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahngebuehrStufe2",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahnungAbstandTage",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahnungFristTage",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahnungNachTagen",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MitSteuerberatung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "StandardStundensatz",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "Voranmeldung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "ZeittaktMinuten",
                table: "Firmenprofile");


            // The link column on Belege goes last, after its index; documents keep their rows but
            // lose their matter reference.
            migrationBuilder.DropColumn(
                name: "AnliegenId",
                table: "Belege");
        }

        
    }
}
