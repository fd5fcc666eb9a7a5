/*
 * Adds the Lizenzstand table and records the whole data model that the database should match once
 * that table exists. Up creates the table with its key and six columns. Down drops it again.
 * BuildTargetModel rebuilds every entity, column, index, trigger name and relationship of the
 * schema, using string entity names instead of CLR types. EF Core orders migrations by the id in
 * the Migration attribute and ties this one to GewerbeDbContext through the DbContext attribute.
 * Only Up and Down change the database; BuildTargetModel only describes the state they leave
 * behind.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <inheritdoc />
    [DbContext(typeof(GewerbeDbContext))]
    [Migration("20261212093230_Lizenzierung")]
    public class Lizenzierung : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Lizenzstand has no foreign key and no index apart from its primary key. Nothing in
            // the schema ties it to another table or limits how many rows it holds. As everywhere
            // in this SQLite model, Guid, DateOnly and DateTime values are stored in TEXT columns,
            // which is why every column here declares that type. Testbeginn and ZuletztGesehen are
            // required dates, while Code may be null.
            migrationBuilder.CreateTable(
                name: "Lizenzstand",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Testbeginn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ZuletztGesehen = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid Id is the table's only key. The column has no default, and the
                    // model does not mark it as generated, so the entity must carry its Id before
                    // it is saved. Any row whose Id matches an existing row is rejected by this
                    // constraint.
                    table.PrimaryKey("PK_Lizenzstand", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down only removes the table, and every stored Testbeginn, ZuletztGesehen and Code
            // value goes with it. Rolling back past this step and applying it again therefore
            // starts with an empty Lizenzstand. No other table references Lizenzstand, so the drop
            // needs no earlier step to remove dependencies.
            migrationBuilder.DropTable(
                name: "Lizenzstand");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.15");

            // Entities are named by full type-name strings rather than CLR types, so this model
            // does not depend on the current shape of those classes. Only KundeId gets a foreign
            // key in the relationship section further down. AnliegenId and RechnungId are plain
            // nullable columns, and the database does not check them against any other table.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .HasColumnType("TEXT");

                    // Von and Bis are optional times of day, while Datum is a required date. The
                    // schema does not require Bis to be later than Von, or either to be present
                    // when the other is.
                    b.Property<TimeOnly?>("Bis")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Kilometer, Stunden and Stundensatz are signed 64-bit integers, not decimals.
                    // The column cannot hold a fraction as such, and the schema places no lower
                    // bound, so negative values are accepted.
                    b.Property<long>("Kilometer")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    // PauseMinuten is a 32-bit integer with no range constraint in the schema, so
                    // zero or negative values are stored as given.
                    b.Property<int>("PauseMinuten")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("RechnungId")
                        .HasColumnType("TEXT");

                    // Status is required text limited to 20 characters in the model. SQLite does
                    // not enforce declared text lengths, and the column type is plain TEXT, so a
                    // longer value would still be stored unless it is rejected before saving.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("Stunden")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Stundensatz")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Taetigkeit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // TimerStartUtc is a nullable DateTime kept as TEXT like every DateTime here.
                    // The column has no time-zone information of its own, so the stored value
                    // keeps whatever kind the writing code gave it.
                    b.Property<DateTime?>("TimerStartUtc")
                        .HasColumnType("TEXT");

                    b.Property<TimeOnly?>("Von")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // AnliegenId and RechnungId are indexed even though they have no foreign keys,
                    // so lookups by either value can seek instead of scanning the table. The
                    // indexes are not unique, so many entries may share one AnliegenId or
                    // RechnungId.
                    b.HasIndex("AnliegenId");

                    b.HasIndex("RechnungId");

                    b.HasIndex("Status");

                    // This composite index is ordered KundeId first, then Datum. A filter such as
                    // KundeId = X with Datum between two dates can use it fully. A filter on Datum
                    // alone cannot seek on it, because Datum is not the leading column.
                    b.HasIndex("KundeId", "Datum");

                    // Passing null as the schema name fits SQLite, which has no schemas, so the
                    // table is simply named Arbeitseintraege.
                    b.ToTable("Arbeitseintraege", (string)null);
                });

            // Leistungsnachweis keeps its listed entries in one required JSON text column,
            // EintraegeJson, not in a child table. The database therefore cannot index, query or
            // constrain single entries. Von, Bis and Datum are required dates, while
            // UnterschriebenAm and Unterzeichner may be null.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Leistungsnachweis", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<int>("AnzahlFotos")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Bemerkung")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Bis")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    // IsRequired only forbids null, so an empty string or an empty JSON array
                    // would still be accepted by the database.
                    b.Property<string>("EintraegeJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Kilometer and Stunden are stored totals on this row, not sums that the
                    // database computes. They keep the value last written even if related rows
                    // change.
                    b.Property<long>("Kilometer")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Ort")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("Stunden")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UnterschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Unterzeichner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Von")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // Nummer is required and its index is unique with no filter, so every row
                    // needs its own number. Saving a second Leistungsnachweis with a number that
                    // already exists fails with a unique-constraint error.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    // HasTrigger only tells EF that triggers with these names exist on the table,
                    // so it can take them into account when it builds save commands. It holds none
                    // of their logic. Updates and deletes on Leistungsnachweise therefore also run
                    // database-side code whose effect is not expressed in this model.
                    b.ToTable("Leistungsnachweise", null, t =>
                        {
                            t.HasTrigger("trg_Leistungsnachweise_Delete");

                            t.HasTrigger("trg_Leistungsnachweise_Update");
                        });
                });

            // Bankumsatz links optionally to a Beleg, a Buchung and a Zahlung through nullable
            // Guid columns, and to an import through the required ImportId. None of these columns
            // has a foreign key in this model, so the database accepts any Guid value in them,
            // including one that matches no row.
            modelBuilder.Entity("Gewerbe.Core.Bank.Bankumsatz", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BelegId")
                        .HasColumnType("TEXT");

                    // Betrag is a signed 64-bit integer, so incoming and outgoing amounts can both
                    // be stored. Waehrung is a separate required text column with no length limit.
                    b.Property<long>("Betrag")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("BuchungId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Buchungsdatum")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Hash is required, limited to 64 characters in the model, and backed by the
                    // unique index below. SQLite does not enforce that length.
                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Iban and Konto are optional and limited to 34 characters in the model. The
                    // schema checks neither their format nor their length.
                    b.Property<string>("Iban")
                        .HasMaxLength(34)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ImportId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Konto")
                        .HasMaxLength(34)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Referenz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // Valuta is optional, while Buchungsdatum is required, so every row has a
                    // booking date even when no value date is known.
                    b.Property<DateOnly?>("Valuta")
                        .HasColumnType("TEXT");

                    b.Property<string>("Verwendungszweck")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Waehrung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ZahlungId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The provider writes DateOnly as year-month-day text, so text order equals
                    // date order. For example, 2026-01-05 sorts before 2026-11-30. That lets this
                    // index serve date-range filters on Buchungsdatum.
                    b.HasIndex("Buchungsdatum");

                    // The unique Hash index means two bank lines with the same Hash value cannot
                    // both be stored. The second insert fails with a constraint violation, so
                    // importing a line twice raises an error unless the caller checks for the Hash
                    // first.
                    b.HasIndex("Hash")
                        .IsUnique();

                    // Status and ZahlungId are indexed separately, not together. A filter on both
                    // can seek on only one of them and must check the other row by row.
                    b.HasIndex("Status");

                    b.HasIndex("ZahlungId");

                    b.ToTable("Bankumsaetze", (string)null);
                });

            // Basiszins stores one Satz per GueltigAb start date. The unique index on GueltigAb
            // allows just one row per date, so a second rate for an existing date is rejected and
            // the existing row has to be updated instead.
            modelBuilder.Entity("Gewerbe.Core.Belege.Basiszins", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("GueltigAb")
                        .HasColumnType("TEXT");

                    // Satz is a 64-bit integer, so it holds no fractional part as such.
                    b.Property<long>("Satz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("GueltigAb")
                        .IsUnique();

                    b.ToTable("Basiszinsen", (string)null);
                });

            // Beleg holds document header fields and stored totals (SummeNetto, SummeSteuer,
            // SummeBrutto and Nachlass) as 64-bit integers. Its positions and payments live in
            // child tables linked in the relationship section. Typ, Status and Rechnungsart are
            // required text of up to 20 characters, while Nummer may be null.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // Abschlagsnummer is an optional integer with no uniqueness rule, so several
                    // Belege may carry the same value.
                    b.Property<int?>("Abschlagsnummer")
                        .HasColumnType("INTEGER");

                    // AbsenderJson is optional free JSON text. The database does not validate its
                    // content, and the column holds no structured fields.
                    b.Property<string>("AbsenderJson")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Belegdatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("Betreff")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ERechnung")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Einleitung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("FaelligAm")
                        .HasColumnType("TEXT");

                    // Festgeschrieben is a bool stored as INTEGER 0 or 1, and FestgeschriebenAm is
                    // a separate optional timestamp. The schema does not force FestgeschriebenAm
                    // to be set when the flag is 1, or cleared when it is 0.
                    b.Property<bool>("Festgeschrieben")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("FestgeschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("GueltigBis")
                        .HasColumnType("TEXT");

                    // IstKleinunternehmer is stored on each Beleg as its own column, so a later
                    // change to the flag of the same name in Firmenprofil does not alter rows
                    // already written.
                    b.Property<bool>("IstKleinunternehmer")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("KundenReferenz")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("LeistungBis")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("LeistungVon")
                        .HasColumnType("TEXT");

                    b.Property<long>("Nachlass")
                        .HasColumnType("INTEGER");

                    // Nummer is optional here, unlike the Nummer of most other entities in this
                    // model. See the filtered unique index below for how null values are treated.
                    b.Property<string>("Nummer")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // QuellBelegId and StorniertDurchId hold Guids of other Belege but have no
                    // foreign keys. The database does not check them, and deleting a referenced
                    // Beleg leaves these values unchanged.
                    b.Property<Guid?>("QuellBelegId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Rechnungsart")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Schlusstext")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Steuerhinweis")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("StorniertDurchId")
                        .HasColumnType("TEXT");

                    b.Property<long>("SummeBrutto")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SummeNetto")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SummeSteuer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Typ")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Uebernommen")
                        .HasColumnType("INTEGER");

                    // ComplexProperty maps the Empfaenger address into columns of the Belege table
                    // itself, each prefixed Empfaenger_, with no separate table or key. The
                    // Dictionary type is the placeholder this model uses, so it does not need the
                    // CLR address type.
                    b.ComplexProperty(typeof(Dictionary<string, object>), "Empfaenger", "Gewerbe.Core.Belege.Beleg.Empfaenger#Anschrift", b1 =>
                        {
                            // The address as a whole is required, and each of its six text parts
                            // is required too. A Beleg therefore always has all six Empfaenger_
                            // columns non-null, though any of them may be an empty string.
                            b1.IsRequired();

                            // Land is limited to two characters in the model. SQLite does not
                            // enforce this, so a longer value is stored unless it is rejected
                            // before saving.
                            b1.Property<string>("Land")
                                .IsRequired()
                                .HasMaxLength(2)
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Land");

                            b1.Property<string>("Ort")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Ort");

                            b1.Property<string>("Plz")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Plz");

                            b1.Property<string>("Strasse")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Strasse");

                            b1.Property<string>("Zeile1")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Zeile1");

                            b1.Property<string>("Zeile2")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Zeile2");
                        });

                    b.HasKey("Id");

                    b.HasIndex("AnliegenId");

                    // Nummer is unique only among rows where it is not null. Many Belege can have
                    // no number yet, but once two rows carry the same number the second save
                    // fails. SQLite already lets NULLs repeat in a unique index, and the filter
                    // also keeps rows without a number out of the index.
                    b.HasIndex("Nummer")
                        .IsUnique()
                        .HasFilter("Nummer IS NOT NULL");

                    // QuellBelegId is indexed so rows derived from a given Beleg can be found by
                    // seeking. The index is not unique, so one source can have several derived
                    // Belege.
                    b.HasIndex("QuellBelegId");

                    // This index is ordered KundeId first, then Belegdatum. It serves per-customer
                    // date filters, but not a filter on Belegdatum alone.
                    b.HasIndex("KundeId", "Belegdatum");

                    // This index is ordered Typ first, then Status. A filter on Typ, or on Typ
                    // with Status, can seek on it. A filter on Status alone cannot.
                    b.HasIndex("Typ", "Status");

                    // These two trigger names are declared so EF accounts for them when saving.
                    // Updates and deletes on Belege therefore also run database-side logic that
                    // this model does not describe.
                    b.ToTable("Belege", null, t =>
                        {
                            t.HasTrigger("trg_Belege_Festschreibung_Delete");

                            t.HasTrigger("trg_Belege_Festschreibung_Update");
                        });
                });

            // Each position stores Menge, Einzelpreis, RabattProzent, UstSatz and Gesamt as 64-bit
            // integers. Gesamt is a stored value, not a column the database computes, so it keeps
            // whatever was written even if the other fields change later.
            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // AbzugVonBelegId is an optional Guid that points at another Beleg without a
                    // foreign key, so the database does not check that it exists.
                    b.Property<Guid?>("AbzugVonBelegId")
                        .HasColumnType("TEXT");

                    // ArtikelId is likewise unchecked. Bezeichnung, Einheit and Einzelpreis are
                    // stored on the position itself, so editing the Artikel later does not change
                    // existing positions.
                    b.Property<Guid?>("ArtikelId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("BelegId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Einheit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Einzelpreis")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<long>("Gesamt")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Menge")
                        .HasColumnType("INTEGER");

                    b.Property<long>("RabattProzent")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Reihenfolge")
                        .HasColumnType("INTEGER");

                    // UstKategorie is required and limited to four characters in the model. The
                    // limit is not enforced by SQLite.
                    b.Property<string>("UstKategorie")
                        .IsRequired()
                        .HasMaxLength(4)
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The index is ordered BelegId first, then Reihenfolge, so the positions of
                    // one Beleg can be read in order with one seek. It is not unique, so two
                    // positions of the same Beleg may share a Reihenfolge value.
                    b.HasIndex("BelegId", "Reihenfolge");

                    // This table declares three triggers, one more than the other tables in this
                    // model: on delete, insert and update. Inserting positions therefore also runs
                    // database-side logic.
                    b.ToTable("BelegPositionen", null, t =>
                        {
                            t.HasTrigger("trg_BelegPositionen_Delete");

                            t.HasTrigger("trg_BelegPositionen_Insert");

                            t.HasTrigger("trg_BelegPositionen_Update");
                        });
                });

            // Mahnung stores a snapshot of amounts (OffenerBetrag, Gebuehren, Pauschale, Zinsen
            // and Gesamt), its own Empfaenger address columns and a required AbsenderJson.
            // RechnungId and KundeId both get enforced foreign keys in the relationship section.
            modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("AbsenderJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<long>("Gebuehren")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Gesamt")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    // NeueFrist is a required date on every Mahnung. The schema does not require
                    // it to fall after Datum.
                    b.Property<DateOnly>("NeueFrist")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("OffenerBetrag")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Pauschale")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("RechnungId")
                        .HasColumnType("TEXT");

                    // Stufe is a plain integer with no range check, so the schema accepts any
                    // level, including zero or negative values.
                    b.Property<int>("Stufe")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Zinsen and Zinssatz are 64-bit integers and Zinstage is a 32-bit integer,
                    // all stored as written. The database does not derive Zinsen from the other
                    // two.
                    b.Property<long>("Zinsen")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Zinssatz")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Zinstage")
                        .HasColumnType("INTEGER");

                    b.ComplexProperty(typeof(Dictionary<string, object>), "Empfaenger", "Gewerbe.Core.Belege.Mahnung.Empfaenger#Anschrift", b1 =>
                        {
                            b1.IsRequired();

                            b1.Property<string>("Land")
                                .IsRequired()
                                .HasMaxLength(2)
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Land");

                            b1.Property<string>("Ort")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Ort");

                            b1.Property<string>("Plz")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Plz");

                            b1.Property<string>("Strasse")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Strasse");

                            b1.Property<string>("Zeile1")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Zeile1");

                            b1.Property<string>("Zeile2")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("Empfaenger_Zeile2");
                        });

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    b.HasIndex("Nummer")
                        .IsUnique();

                    // This index is ordered RechnungId first, then Stufe, and is not unique. One
                    // Rechnung can therefore have several Mahnungen, even two at the same Stufe.
                    b.HasIndex("RechnungId", "Stufe");

                    // The declared delete and update triggers mean changes to Mahnungen also run
                    // database-side logic that this model does not express.
                    b.ToTable("Mahnungen", null, t =>
                        {
                            t.HasTrigger("trg_Mahnungen_Delete");

                            t.HasTrigger("trg_Mahnungen_Update");
                        });
                });

            // Nummernkreis keeps a counter per Schluessel: LetzteNummer, the Jahr it belongs to, a
            // Muster text and a JaehrlichZuruecksetzen flag stored as INTEGER 0 or 1. The schema
            // only stores these values and does not increment or reset anything itself.
            modelBuilder.Entity("Gewerbe.Core.Belege.Nummernkreis", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<bool>("JaehrlichZuruecksetzen")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Jahr")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LetzteNummer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Muster")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Schluessel")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The unique index allows one Nummernkreis per Schluessel, so creating a
                    // second row for an existing key fails instead of starting a parallel counter.
                    b.HasIndex("Schluessel")
                        .IsUnique();

                    b.ToTable("Nummernkreise", (string)null);
                });

            // WiederkehrendeRechnung stores its positions as required JSON text, PositionenJson,
            // not as rows. Ende and LetzteErzeugung may be null, while Beginn and NaechstesDatum
            // are required.
            modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    // AnzahlErzeugt is a 32-bit counter with no constraint, so the database
                    // neither increments nor bounds it.
                    b.Property<int>("AnzahlErzeugt")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("Beginn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Betreff")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("Ende")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Intervall")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("LetzteErzeugung")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("NaechstesDatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("PositionenJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // This index is ordered Aktiv first, then NaechstesDatum. A filter on Aktiv
                    // plus a range on NaechstesDatum, such as Aktiv = 1 and NaechstesDatum up to a
                    // given day, can be served by one seek over the index.
                    b.HasIndex("Aktiv", "NaechstesDatum");

                    b.ToTable("WiederkehrendeRechnungen", (string)null);
                });

            // Zahlung records a payment against a required BelegId. Betrag is a signed 64-bit
            // integer, and Art is required text of up to 20 characters.
            modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("BelegId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Betrag")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // BelegId and Datum are indexed separately. One seeks payments of a Beleg, the
                    // other filters payments by date.
                    b.HasIndex("BelegId");

                    b.HasIndex("Datum");

                    b.ToTable("Zahlungen", (string)null);
                });

            // Fahrt records a trip with Start, Ziel and Zweck, optional odometer readings and a
            // required Kilometer value. It has Festgeschrieben and FestgeschriebenAm columns like
            // Beleg.
            modelBuilder.Entity("Gewerbe.Core.Fahrten.Fahrt", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ArbeitseintragId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BuchungId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    // FahrzeugId is required but has no foreign key in this model, so the database
                    // does not check that the Fahrzeug exists. ArbeitseintragId, BuchungId and
                    // KundeId are optional and unchecked as well.
                    b.Property<Guid>("FahrzeugId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Festgeschrieben")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("FestgeschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Kilometer is stored separately from KmStart and KmEnde. The schema does not
                    // require it to equal KmEnde minus KmStart, and the two readings may be null
                    // while Kilometer is set.
                    b.Property<long>("Kilometer")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("KmEnde")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("KmStart")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Start")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Ziel")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Zweck")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ArbeitseintragId");

                    b.HasIndex("BuchungId");

                    // This index is ordered FahrzeugId first, then Datum, so the trips of one
                    // vehicle can be read by date. It does not serve a filter on Datum alone.
                    b.HasIndex("FahrzeugId", "Datum");

                    // The declared delete and update triggers mean changes to Fahrten also run
                    // database-side logic that this model does not express.
                    b.ToTable("Fahrten", null, t =>
                        {
                            t.HasTrigger("trg_Fahrten_Delete");

                            t.HasTrigger("trg_Fahrten_Update");
                        });
                });

            // Fahrzeug has no index besides its key. Kennzeichen is optional and not unique, so
            // two vehicles may share one.
            modelBuilder.Entity("Gewerbe.Core.Fahrten.Fahrzeug", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Archiviert")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kennzeichen")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Fahrzeuge", (string)null);
                });

            // Buchung stores Brutto, Steuer and UstSatz as 64-bit integers, along with optional
            // dates for payment and due date. Its Nummer is required and unique, so a duplicate
            // number fails on save.
            modelBuilder.Entity("Gewerbe.Core.Finanzen.Buchung", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Belegdatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("Belegnummer")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("BezahltAm")
                        .HasColumnType("TEXT");

                    b.Property<long>("Brutto")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ERechnungFormat")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("FaelligAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Infotext")
                        .HasMaxLength(150)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IstERechnung")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kategorie")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // Nutzungsdauer is an optional integer. The schema links it to no other
                    // column, such as Kategorie or Art.
                    b.Property<int?>("Nutzungsdauer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Partner")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Steuer")
                        .HasColumnType("INTEGER");

                    // Storniert is a flag stored as 0 or 1, and StornoGrund is separate optional
                    // text. The schema neither requires a reason when the flag is set nor clears
                    // it when the flag is not.
                    b.Property<bool>("Storniert")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StornoGrund")
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Wiederkehrend")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Zahlungsart")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Belegdatum and BezahltAm are indexed separately. Because BezahltAm is
                    // nullable, unpaid rows, where it is null, are also kept in its index.
                    b.HasIndex("Belegdatum");

                    b.HasIndex("BezahltAm");

                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.ToTable("Buchungen", (string)null);
                });

            // Artikel has no index besides its key. Its Nummer is required but not unique, so two
            // articles may carry the same number.
            modelBuilder.Entity("Gewerbe.Core.Katalog.Artikel", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Archiviert")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Beschreibung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Einheit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Einzelpreis")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Artikel", (string)null);
                });

            // Ereignis refers to a related record through a BezugTyp text plus a BezugId Guid,
            // both optional and without a foreign key. Only KundeId is checked against another
            // table.
            modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BezugId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BezugTyp")
                        .HasColumnType("TEXT");

                    b.Property<string>("Details")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ManuellErfasst")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Titel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Typ")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // This index is ordered KundeId first, then Zeitpunkt, so the events of one
                    // customer can be read in time order.
                    b.HasIndex("KundeId", "Zeitpunkt");

                    // The declared delete and update triggers mean changes to Ereignisse also run
                    // database-side logic that this model does not express.
                    b.ToTable("Ereignisse", null, t =>
                        {
                            t.HasTrigger("trg_Ereignisse_Delete");

                            t.HasTrigger("trg_Ereignisse_Update");
                        });
                });

            // Kunde declares nearly all of its text fields as required, so the database rejects
            // null for them but accepts an empty string. ZahlungszielTage is the only nullable
            // value among them, so a customer can have no payment term of its own.
            modelBuilder.Entity("Gewerbe.Core.Kunden.Kunde", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Anrede")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Archiviert")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BisherigeKundennummer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ERechnung")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Firmenname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kundennummer")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Land")
                        .IsRequired()
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    b.Property<string>("LeitwegId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Nachname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Ort")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Plz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Strasse")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Telefon")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Typ")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("UstIdNr")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Vorname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Website")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("ZahlungszielTage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Zusatz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Archiviert is indexed so a filter on the flag can seek. With only two
                    // values, the index narrows a query to at most two groups.
                    b.HasIndex("Archiviert");

                    // Kundennummer is required and unique, so two customers cannot share a number.
                    // The second save fails with a constraint error.
                    b.HasIndex("Kundennummer")
                        .IsUnique();

                    b.ToTable("Kunden", (string)null);
                });

            // Anliegen has a unique required Nummer, optional dates for completion, Wiedervorlage
            // and Wunschtermin, and required Kanal, Prioritaet and Status text of up to 20
            // characters.
            modelBuilder.Entity("Gewerbe.Core.Kundenanliegen.Anliegen", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("AbgeschlossenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("EingangAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kanal")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Prioritaet")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Titel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("Wiedervorlage")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("Wunschtermin")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.HasIndex("Status");

                    // This index is ordered KundeId first, then EingangAm. It serves per-customer
                    // date filters, but not a filter on EingangAm alone.
                    b.HasIndex("KundeId", "EingangAm");

                    b.ToTable("Anliegen", (string)null);
                });

            // This entry must match the table that Up creates. Properties are listed here in name
            // order, while CreateTable lists them in its own column order; the resulting columns
            // are the same.
            modelBuilder.Entity("Gewerbe.Core.Lizenzierung.Lizenzstand", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // Code is the only optional column of Lizenzstand. Null means no code is
                    // stored. The 1000-character limit exists only in the model, because SQLite
                    // stores longer TEXT values as given.
                    b.Property<string>("Code")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Testbeginn and ZuletztGesehen are required dates, so each row must have both
                    // set when it is first saved.
                    b.Property<DateOnly>("Testbeginn")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("ZuletztGesehen")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Lizenzstand", (string)null);
                });

            // Firmenprofil holds company data, document texts, e-mail templates, SMTP settings and
            // default rates in one wide table with no index besides its key. Nothing in the schema
            // limits how many profiles exist.
            modelBuilder.Entity("Gewerbe.Core.Profil.Firmenprofil", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // Akzentfarbe is required and limited to nine characters in the model. SQLite
                    // does not enforce the limit.
                    b.Property<string>("Akzentfarbe")
                        .IsRequired()
                        .HasMaxLength(9)
                        .HasColumnType("TEXT");

                    b.Property<string>("AngebotEinleitung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("AngebotGueltigkeitTage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AngebotSchluss")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AuftragEinleitung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AuftragSchluss")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bankname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bic")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DatevBeraternummer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DatevMandantennummer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Dauerfristverlaengerung")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailBetreffAbschlag")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailBetreffAngebot")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailBetreffAuftrag")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailBetreffMahnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailBetreffNachweis")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailBetreffRechnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailTextAbschlag")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailTextAngebot")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailTextAuftrag")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailTextMahnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailTextNachweis")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailTextRechnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailVersandweg")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<bool>("EstVorauszahlung")
                        .HasColumnType("INTEGER");

                    // FahrtPauschaleSatz, KilometerSatz, the two Mahngebuehr values and the
                    // Standard rates are 64-bit integers, so they hold no fractions as such.
                    b.Property<long>("FahrtPauschaleSatz")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Finanzamt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Firmenname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Geschaeftsfuehrer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Gesellschafter")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("GewStVorauszahlung")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Gewerbeamt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Iban")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InhaberNachname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InhaberVorname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IstKleinunternehmer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kammer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("KilometerSatz")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly?>("KleinunternehmerSeit")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kontenrahmen")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kontoinhaber")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Land")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LogoPfad")
                        .HasColumnType("TEXT");

                    b.Property<long>("MahngebuehrStufe1")
                        .HasColumnType("INTEGER");

                    b.Property<long>("MahngebuehrStufe2")
                        .HasColumnType("INTEGER");

                    // MahnungAbstandTage, MahnungFristTage and MahnungNachTagen are plain 32-bit
                    // day counts with no range checks, so zero or negative values are accepted.
                    b.Property<int>("MahnungAbstandTage")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MahnungFristTage")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MahnungNachTagen")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("MitSteuerberatung")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Mobil")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Ort")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Plz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RechnungEinleitung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RechnungSchluss")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Rechtsform")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Registergericht")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Registernummer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Sitz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SmtpAbsenderAdresse")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SmtpAbsenderName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SmtpBenutzer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("SmtpKopieAnMich")
                        .HasColumnType("INTEGER");

                    // SmtpPasswort is nullable, unlike SmtpServer, SmtpBenutzer and the other
                    // required SMTP text columns, so a profile can be saved without it.
                    b.Property<string>("SmtpPasswort")
                        .HasColumnType("TEXT");

                    b.Property<int>("SmtpPort")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SmtpServer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SmtpSicherheit")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("StandardStundensatz")
                        .HasColumnType("INTEGER");

                    b.Property<long>("StandardUstSatz")
                        .HasColumnType("INTEGER");

                    b.Property<int>("StandardZahlungszielTage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Steuernummer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Strasse")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Taetigkeit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Taetigkeitsart")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("Taetigkeitsbeginn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Telefon")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("UstIdNr")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("VerfahrensdokuJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Voranmeldung")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Website")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ZeittaktMinuten is an integer with no range check in the schema, so zero is
                    // accepted like any other value.
                    b.Property<int>("ZeittaktMinuten")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ZugferdStandard")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Firmenprofile", (string)null);
                });

            // Archivdatei describes a stored file by RelativerPfad, Dateiname, MimeType, Groesse
            // and a required Sha256 text of up to 64 characters. It links to a record through
            // BezugTyp and BezugId, which have no foreign key.
            modelBuilder.Entity("Gewerbe.Core.Protokoll.Archivdatei", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ArchiviertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("AufbewahrenBis")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("BezugId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BezugTyp")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Dateiname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<long>("Groesse")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MimeType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RelativerPfad")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // RelativerPfad is unique, so two rows cannot point at the same path. A second
                    // save with an existing path fails.
                    b.HasIndex("RelativerPfad")
                        .IsUnique();

                    // This index is ordered BezugTyp first, then BezugId, so all files for one
                    // related record can be found with one seek.
                    b.HasIndex("BezugTyp", "BezugId");

                    // The declared delete and update triggers mean changes to Archivdateien also
                    // run database-side logic that this model does not express.
                    b.ToTable("Archivdateien", null, t =>
                        {
                            t.HasTrigger("trg_Archivdateien_Delete");

                            t.HasTrigger("trg_Archivdateien_Update");
                        });
                });

            // AuditEintrag records an Aktion on an entity named by EntitaetTyp and EntitaetId,
            // with optional old and new values as JSON text. It also has two required 64-character
            // hash columns, Hash and VorgaengerHash, and the schema links them to no other row.
            modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
                {
                    // This is the only key here that is a long with ValueGeneratedOnAdd. SQLite
                    // assigns an increasing integer on insert, so new rows get their Id from the
                    // database, not from code.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Aktion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AlteWerteJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Benutzer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // EntitaetId is text, not a Guid, so it can hold keys of any type. It has no
                    // foreign key.
                    b.Property<string>("EntitaetId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EntitaetTyp")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("NeueWerteJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("VorgaengerHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("EntitaetTyp", "EntitaetId");

                    // The declared delete and update triggers mean changes to AuditEintraege also
                    // run database-side logic that this model does not express.
                    b.ToTable("AuditEintraege", null, t =>
                        {
                            t.HasTrigger("trg_AuditEintraege_Delete");

                            t.HasTrigger("trg_AuditEintraege_Update");
                        });
                });

            // Termin has a required Datum, optional times and a BisDatum, optional Regel and
            // Ausnahmen text, and Erledigt fields. KundeId and AnliegenId are optional and have no
            // foreign keys.
            modelBuilder.Entity("Gewerbe.Core.Termine.Termin", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Ausnahmen")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("BisDatum")
                        .HasColumnType("TEXT");

                    b.Property<TimeOnly?>("BisUhrzeit")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Erledigt")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly?>("ErledigtAm")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("ErledigtBis")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ort")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Regel")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Titel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<TimeOnly?>("Uhrzeit")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // This index is ordered Erledigt first, then Datum, so open or done
                    // appointments can be read by date with one seek.
                    b.HasIndex("Erledigt", "Datum");

                    b.ToTable("Termine", (string)null);
                });

            // This second pass over entities already defined above adds only relationships, so
            // every entity a foreign key refers to already exists in the model. The first argument
            // names the principal entity, and passing null means the dependent has no navigation
            // property back to it.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
                {
                    // Restrict means deleting a Kunde that still has Arbeitseintraege is refused
                    // instead of removing them. Seven dependents point at Kunde this way:
                    // Arbeitseintrag, Leistungsnachweis, Beleg, Mahnung, WiederkehrendeRechnung,
                    // Ereignis and Anliegen. Fahrt and Termin keep KundeId without a foreign key.
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Arbeit.Leistungsnachweis", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    // Cascade means deleting a Beleg also deletes its BelegPositionen, both at the
                    // database level and for positions EF is tracking. WithMany names the
                    // Positionen collection on Beleg.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Positionen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Mahnung points at Beleg through RechnungId with Restrict. A Beleg that has
                    // any Mahnung cannot be deleted, even though its positions and payments would
                    // otherwise be removed with it.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany()
                        .HasForeignKey("RechnungId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
                {
                    // Zahlungen cascade from Beleg in the same way as positions: deleting a Beleg
                    // removes its payments. WithMany names the Zahlungen collection on Beleg.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Zahlungen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Kundenanliegen.Anliegen", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // The navigations are declared after the relationships they belong to, because each
            // needs its foreign key to be defined first. This gives Beleg its two collections,
            // Positionen and Zahlungen.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Navigation("Positionen");

                    b.Navigation("Zahlungen");
                });
#pragma warning restore 612, 618
        }
    }
}
