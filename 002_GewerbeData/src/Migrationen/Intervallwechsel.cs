/*
 * Adds the non-null integer column Monatsversatz to the WiederkehrendeRechnungen table, and drops
 * it again when rolled back. It also describes the full entity model as it stands once that column
 * exists. Up and Down are the only steps here that change the database. BuildTargetModel changes
 * nothing and only hands EF Core the model this migration leads to. That model first lists every
 * entity's columns, then adds the foreign keys from Kunde and Beleg to their dependents in
 * separate blocks, and ends with Beleg's two collection navigations. Numeric and boolean values
 * are INTEGER columns, while Guid keys, strings, dates and times are TEXT.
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
    [Migration("20261213110024_Intervallwechsel")]
    public class Intervallwechsel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL with a default of 0, and SQLite refuses ADD COLUMN with NOT
            // NULL unless a non-null default is given. So every existing row reads 0 afterwards: a
            // table holding three templates ends up with Monatsversatz = 0 in all three. Inserts
            // made through EF Core always send the property's value, so the column default only
            // fills rows that existed before Up and raw SQL inserts that leave the column out.
            migrationBuilder.AddColumn<int>(
                name: "Monatsversatz",
                table: "WiederkehrendeRechnungen",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back removes the column together with every offset stored since Up ran.
            // Applying Up again does not bring those values back; it puts 0 into every row.
            migrationBuilder.DropColumn(
                name: "Monatsversatz",
                table: "WiederkehrendeRechnungen");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation records which EF Core release built the model. It is metadata only
            // and produces no schema change.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.16");

            // Work entries. Every column is declared here, including KundeId, while the
            // relationship to Kunde is added in a later block of this method. Guid keys in this
            // model are not marked as generated on add, so EF Core expects the Id to be set on the
            // entity before the row is inserted.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .HasColumnType("TEXT");

                    // Von and Bis are optional times of day, and PauseMinuten is a plain int.
                    // Nothing in the schema ties them to Stunden, so the stored hours are a
                    // separate value and are not derived from the times by the database.
                    b.Property<TimeOnly?>("Bis")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Kilometer, Stunden and Stundensatz are signed 64-bit integers with no
                    // decimal column type. Whatever unit the application uses, stored values carry
                    // no floating-point rounding, and the schema sets no range on them.
                    b.Property<long>("Kilometer")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<int>("PauseMinuten")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("RechnungId")
                        .HasColumnType("TEXT");

                    // Status is required text of at most 20 characters and is indexed below. The
                    // schema does not limit which values it may hold.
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

                    // TimerStartUtc is a nullable timestamp stored as TEXT. Null and a stored time
                    // are the only two states the schema itself can tell apart.
                    b.Property<DateTime?>("TimerStartUtc")
                        .HasColumnType("TEXT");

                    b.Property<TimeOnly?>("Von")
                        .HasColumnType("TEXT");

                    // Id is the primary key. On SQLite a TEXT primary key gets its own automatic
                    // unique index, separate from the table's rowid.
                    b.HasKey("Id");

                    // AnliegenId and RechnungId are indexed, but unlike KundeId they appear in no
                    // HasOne block. The database therefore has no foreign key for them, and
                    // deleting the referenced row leaves the stored Guid in place.
                    b.HasIndex("AnliegenId");

                    b.HasIndex("RechnungId");

                    b.HasIndex("Status");

                    // This composite index has KundeId first. It serves lookups by customer alone
                    // and by customer plus a date range, for example KundeId = X AND Datum BETWEEN
                    // two days, but not lookups by Datum alone. DateOnly values are stored as
                    // ISO-formatted text, so text order matches date order.
                    b.HasIndex("KundeId", "Datum");

                    // The null schema argument keeps the table in the default schema. SQLite has
                    // no schemas, so only the table name matters.
                    b.ToTable("Arbeitseintraege", (string)null);
                });

            // Service records for a customer. Unlike the optional times on work entries, Von and
            // Bis here are required dates. Nummer must be unique across all rows.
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

                    // EintraegeJson holds the covered entries as one required text value instead
                    // of rows linked to Arbeitseintraege. The database cannot see inside it, so
                    // editing or deleting a work entry later does not change what this row stores.
                    b.Property<string>("EintraegeJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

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

                    // UnterschriebenAm and Unterzeichner are both nullable, so a record can exist
                    // with neither set. The schema does not require the two to be filled together.
                    b.Property<DateTime?>("UnterschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Unterzeichner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Von")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // A second record with an existing Nummer fails on save with a constraint
                    // error. Comparison uses SQLite's default BINARY collation, so values that
                    // differ only in letter case count as different numbers.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    // HasTrigger only registers the trigger names with EF Core, so that it builds
                    // its save commands for a table that has triggers. It creates nothing: the
                    // trigger bodies live in the database, not in this model.
                    b.ToTable("Leistungsnachweise", (string)null, t =>
                        {
                            t.HasTrigger("trg_Leistungsnachweise_Delete");

                            t.HasTrigger("trg_Leistungsnachweise_Update");
                        });
                });

            // Bank transactions, each with a required ImportId, a required Hash and a required
            // Waehrung. BelegId, BuchungId and ZahlungId are optional Guid columns that no
            // relationship covers, so the database does not check that they point at existing
            // rows.
            modelBuilder.Entity("Gewerbe.Core.Bank.Bankumsatz", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BelegId")
                        .HasColumnType("TEXT");

                    // Betrag is a signed 64-bit integer, and the schema puts no sign or range rule
                    // on it.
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

                    // Hash is required, at most 64 characters long, and unique through the index
                    // below. Importing a row whose hash already exists makes the save throw, so
                    // the transaction is not stored a second time.
                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Iban and Konto are both capped at 34 characters, the greatest length the
                    // IBAN standard allows. Both may be null.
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

                    // Buchungsdatum is always present and indexed, while Valuta is optional.
                    // Anything that sorts or filters on Valuta must allow for null.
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

                    b.HasIndex("Buchungsdatum");

                    b.HasIndex("Hash")
                        .IsUnique();

                    b.HasIndex("Status");

                    // Of the three link columns, only ZahlungId is indexed. Finding transactions
                    // by BelegId or BuchungId therefore scans the whole table.
                    b.HasIndex("ZahlungId");

                    b.ToTable("Bankumsaetze", (string)null);
                });

            // A dated table of rates. The unique index on GueltigAb allows one row per date, so a
            // second rate for the same day is refused on save.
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

                    // Satz is a 64-bit integer, so the column itself holds no fractional part.
                    b.Property<long>("Satz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("GueltigAb")
                        .IsUnique();

                    b.ToTable("Basiszinsen", (string)null);
                });

            // Documents of several Typ values share this table. Sums, status, numbering and the
            // recipient address are stored on the row itself. Positions and payments hang off it
            // through the cascading relationships declared further down.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // Abschlagsnummer is a nullable int, and the database does not check it for
                    // uniqueness or sequence.
                    b.Property<int?>("Abschlagsnummer")
                        .HasColumnType("INTEGER");

                    // AbsenderJson is optional here but required on Mahnung. A document may
                    // therefore exist without sender text, while every reminder must carry some.
                    b.Property<string>("AbsenderJson")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Belegdatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("Betreff")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ERechnung is optional on the document, though the column of the same name on
                    // Kunde is required.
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
                    // a separate nullable timestamp. The schema does not require the two to agree.
                    b.Property<bool>("Festgeschrieben")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("FestgeschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("GueltigBis")
                        .HasColumnType("TEXT");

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

                    // Nachlass is a signed 64-bit integer kept next to the three sums. The
                    // database derives none of them from the others.
                    b.Property<long>("Nachlass")
                        .HasColumnType("INTEGER");

                    // Unlike the other numbered tables, Nummer is optional here. The filtered
                    // unique index below only checks rows that have a number.
                    b.Property<string>("Nummer")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // QuellBelegId holds the Id of another Beleg but has no relationship. It is
                    // indexed so that the documents sharing one source can be found without a
                    // table scan.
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

                    // StorniertDurchId has neither an index nor a relationship. It is cheap to
                    // read from a loaded row but not to search by.
                    b.Property<Guid?>("StorniertDurchId")
                        .HasColumnType("TEXT");

                    // SummeBrutto, SummeNetto and SummeSteuer are ordinary columns. Nothing in
                    // this model computes them from the positions.
                    b.Property<long>("SummeBrutto")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SummeNetto")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SummeSteuer")
                        .HasColumnType("INTEGER");

                    // Typ is required text of at most 20 characters. Together with Status it forms
                    // the composite index below.
                    b.Property<string>("Typ")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Uebernommen")
                        .HasColumnType("INTEGER");

                    // Empfaenger is a complex property. Its six strings are stored as
                    // Empfaenger_-prefixed columns in Belege itself, with no table or key of their
                    // own. Each document therefore keeps its own copy of the address, independent
                    // of the Kunden row.
                    b.ComplexProperty(typeof(Dictionary<string, object>), "Empfaenger", "Gewerbe.Core.Belege.Beleg.Empfaenger#Anschrift", b1 =>
                        {
                            // The complex property is required, so EF Core expects an Anschrift
                            // value on every Beleg. All six inner strings are required as well, so
                            // none of the six columns accepts null.
                            b1.IsRequired();

                            // Land is the only address field with a length limit, at two
                            // characters.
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

                    // Nummer is unique only among rows that have one. The filter Nummer IS NOT
                    // NULL lets any number of unnumbered documents exist side by side. For
                    // example, two drafts with a null Nummer are both accepted, while a row
                    // carrying a number that already exists fails on save.
                    b.HasIndex("Nummer")
                        .IsUnique()
                        .HasFilter("Nummer IS NOT NULL");

                    b.HasIndex("QuellBelegId");

                    // KundeId leads this index, so it serves per-customer document lists,
                    // optionally limited to a Belegdatum range. SQLite can also use it when it
                    // checks the Restrict foreign key to Kunde on deletion.
                    b.HasIndex("KundeId", "Belegdatum");

                    // This index serves filters on one Typ in one Status, or on one Typ alone. A
                    // filter on Status alone cannot use it.
                    b.HasIndex("Typ", "Status");

                    // Registers the two triggers named after the Festschreibung on Belege, one for
                    // update and one for delete. As with the other tables, their bodies are not
                    // part of this model.
                    b.ToTable("Belege", (string)null, t =>
                        {
                            t.HasTrigger("trg_Belege_Festschreibung_Delete");

                            t.HasTrigger("trg_Belege_Festschreibung_Update");
                        });
                });

            // Line items of a Beleg. Menge, Einzelpreis, RabattProzent, UstSatz and Gesamt are all
            // integers, and Gesamt is stored rather than derived by the database.
            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // AbzugVonBelegId is an optional reference to another Beleg, with no
                    // relationship and no index.
                    b.Property<Guid?>("AbzugVonBelegId")
                        .HasColumnType("TEXT");

                    // ArtikelId is optional and not tied to Artikel by a relationship. The line
                    // keeps its own Bezeichnung, Einheit and Einzelpreis columns, so editing a
                    // catalogue item does not change existing positions.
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

                    // UstKategorie is required text of at most four characters. The schema does
                    // not check it against UstSatz.
                    b.Property<string>("UstKategorie")
                        .IsRequired()
                        .HasMaxLength(4)
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // This index is not unique, so two positions of one document may share a
                    // Reihenfolge value. It still lets the positions of one Beleg be read in
                    // Reihenfolge order without a separate sort.
                    b.HasIndex("BelegId", "Reihenfolge");

                    // Registers three triggers, one each for insert, update and delete, in the
                    // same way as on the other tables.
                    b.ToTable("BelegPositionen", (string)null, t =>
                        {
                            t.HasTrigger("trg_BelegPositionen_Delete");

                            t.HasTrigger("trg_BelegPositionen_Insert");

                            t.HasTrigger("trg_BelegPositionen_Update");
                        });
                });

            // Reminders for a document. Each row references the Beleg through RechnungId and the
            // customer through KundeId, both with Restrict. Each also keeps its own copy of the
            // recipient address and a required sender text.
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

                    // Gebuehren, Pauschale, Zinsen, OffenerBetrag and Gesamt are stored integers
                    // that the database never computes. Zinssatz and Zinstage are kept on the same
                    // row beside them.
                    b.Property<long>("Gebuehren")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Gesamt")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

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

                    // Stufe is a plain int, and the schema does not limit its range.
                    b.Property<int>("Stufe")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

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

                    // This index is not unique, so the database accepts two reminders with the
                    // same Stufe for one document. It lets the reminders of one Beleg be read in
                    // Stufe order.
                    b.HasIndex("RechnungId", "Stufe");

                    b.ToTable("Mahnungen", (string)null, t =>
                        {
                            t.HasTrigger("trg_Mahnungen_Delete");

                            t.HasTrigger("trg_Mahnungen_Update");
                        });
                });

            // Number ranges, with one row per Schluessel. Muster, LetzteNummer, Jahr and
            // JaehrlichZuruecksetzen are plain columns, and no trigger is registered on this
            // table. The database itself therefore does no counting or resetting.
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

                    // LetzteNummer is a C# int. SQLite stores it as a 64-bit INTEGER, but the
                    // property can only hold values up to 2,147,483,647.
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

                    // Schluessel is unique, so creating a second range with an existing key fails
                    // on save.
                    b.HasIndex("Schluessel")
                        .IsUnique();

                    b.ToTable("Nummernkreise", (string)null);
                });

            // Recurring invoice templates for one customer. Positions are kept as one required
            // text value instead of rows. Scheduling state sits in Beginn, Ende, Intervall,
            // NaechstesDatum, LetzteErzeugung and AnzahlErzeugt.
            modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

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

                    // Intervall is required text of at most 20 characters. The schema does not
                    // list the allowed values.
                    b.Property<string>("Intervall")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("LetzteErzeugung")
                        .HasColumnType("TEXT");

                    // This is the column added by Up. No default is configured on the entity side,
                    // so EF Core writes the property's value on every insert.
                    b.Property<int>("Monatsversatz")
                        .HasColumnType("INTEGER");

                    // NaechstesDatum is required, while LetzteErzeugung and Ende are optional.
                    b.Property<DateOnly>("NaechstesDatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("PositionenJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // Aktiv leads this index, so it serves queries such as Aktiv = 1 AND
                    // NaechstesDatum <= a given day. Because dates are ISO text, <= compares them
                    // in date order.
                    b.HasIndex("Aktiv", "NaechstesDatum");

                    b.ToTable("WiederkehrendeRechnungen", (string)null);
                });

            // Payments against a Beleg, which are deleted with it through the cascade declared
            // below. BelegId and Datum are indexed separately.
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

                    // Betrag is a signed 64-bit integer, and Art is required text of at most 20
                    // characters.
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

                    b.HasIndex("BelegId");

                    b.HasIndex("Datum");

                    b.ToTable("Zahlungen", (string)null);
                });

            // Trips. FahrzeugId is required, while ArbeitseintragId, BuchungId and KundeId are
            // optional. None of these four has a relationship in this model.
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

                    b.Property<Guid>("FahrzeugId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Festgeschrieben")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("FestgeschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Kilometer is required, while KmStart and KmEnde are optional. Nothing ties
                    // the three together: a row with KmStart 12000 and KmEnde 12045 can hold any
                    // Kilometer value.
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

                    // Start, Ziel and Zweck are required, with limits of 200, 200 and 300
                    // characters.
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

                    // FahrzeugId leads this index, so it serves per-vehicle trip lists in date
                    // order or within a date range. A filter on Datum alone cannot use it.
                    b.HasIndex("FahrzeugId", "Datum");

                    // Registers the update and delete triggers for Fahrten. Their bodies are not
                    // part of this model.
                    b.ToTable("Fahrten", (string)null, t =>
                        {
                            t.HasTrigger("trg_Fahrten_Delete");

                            t.HasTrigger("trg_Fahrten_Update");
                        });
                });

            // Vehicles have no index beyond the primary key. Archiviert is a flag, so an archived
            // vehicle stays in the table.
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

            // Bookkeeping entries, each with its own unique Nummer. Storniert and StornoGrund are
            // columns on the same row, so an entry marked as reversed can stay in the table.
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

                    // Brutto, Steuer and UstSatz are integers stored side by side. The database
                    // does not check that they agree with each other.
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

                    // Infotext is optional and capped at 150 characters.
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

                    // Nutzungsdauer and Zugehoerigkeitsjahr are nullable ints, so either can be
                    // left empty.
                    b.Property<int?>("Nutzungsdauer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Partner")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Steuer")
                        .HasColumnType("INTEGER");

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

                    b.Property<int?>("Zugehoerigkeitsjahr")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Belegdatum");

                    // BezahltAm is nullable, and rows where it is null are indexed too. A filter
                    // on BezahltAm IS NULL can therefore use this index.
                    b.HasIndex("BezahltAm");

                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.ToTable("Buchungen", (string)null);
                });

            // Catalogue items. Nummer is required but has no index, so the database accepts
            // duplicate item numbers and searches by Nummer scan the table.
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

            // Events recorded for a customer. BezugTyp and BezugId name a related row by type and
            // id without a foreign key, so the database cannot check that this row exists.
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

                    // KundeId leads this index, so it serves per-customer event lists ordered by
                    // Zeitpunkt.
                    b.HasIndex("KundeId", "Zeitpunkt");

                    // Registers the update and delete triggers for Ereignisse. Their bodies are
                    // not part of this model.
                    b.ToTable("Ereignisse", (string)null, t =>
                        {
                            t.HasTrigger("trg_Ereignisse_Delete");

                            t.HasTrigger("trg_Ereignisse_Update");
                        });
                });

            // Customers. Every text column is required, so a missing value cannot be stored as
            // null. GesperrtAm, GesperrtBis and ZahlungszielTage are the only nullable columns.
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

                    b.Property<DateTime?>("GesperrtAm")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("GesperrtBis")
                        .HasColumnType("TEXT");

                    // Kundennummer is capped at 40 characters and is unique through the index
                    // below. Adding a customer with an existing number fails on save.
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

                    // ZahlungszielTage is nullable here, while StandardZahlungszielTage on
                    // Firmenprofil is required.
                    b.Property<int?>("ZahlungszielTage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Zusatz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // This single-column index lets filters on Archiviert avoid a full scan.
                    b.HasIndex("Archiviert");

                    b.HasIndex("Kundennummer")
                        .IsUnique();

                    b.ToTable("Kunden", (string)null);
                });

            // Customer requests, each with a unique Nummer. Kanal, Prioritaet and Status are
            // required text of at most 20 characters.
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

                    // KundeId leads this index, so it serves per-customer request lists limited or
                    // sorted by EingangAm.
                    b.HasIndex("KundeId", "EingangAm");

                    b.ToTable("Anliegen", (string)null);
                });

            // One required pair of dates per row, plus an optional Code of up to 1000 characters
            // and optional Sperren text. The table has no index beyond the key.
            modelBuilder.Entity("Gewerbe.Core.Lizenzierung.Lizenzstand", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Code")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Sperren")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Testbeginn")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("ZuletztGesehen")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Lizenzstand", (string)null);
                });

            // Company profile with sender data, text templates, SMTP settings, reminder rules and
            // default rates. It has no index beyond the key and no relationship to any other
            // table.
            modelBuilder.Entity("Gewerbe.Core.Profil.Firmenprofil", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // Akzentfarbe is required and capped at nine characters.
                    b.Property<string>("Akzentfarbe")
                        .IsRequired()
                        .HasMaxLength(9)
                        .HasColumnType("TEXT");

                    b.Property<string>("AngebotEinleitung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // AngebotGueltigkeitTage is a plain int, and the schema sets no range on it.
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

                    // MahngebuehrStufe1 and MahngebuehrStufe2 are 64-bit integers.
                    // MahnungAbstandTage, MahnungFristTage and MahnungNachTagen are plain ints.
                    // The schema accepts any value for these, including zero and negative numbers.
                    b.Property<long>("MahngebuehrStufe1")
                        .HasColumnType("INTEGER");

                    b.Property<long>("MahngebuehrStufe2")
                        .HasColumnType("INTEGER");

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

                    // SmtpPasswort is the only nullable column among the SMTP settings. All the
                    // other SMTP text columns are required.
                    b.Property<string>("SmtpPasswort")
                        .HasColumnType("TEXT");

                    // SmtpPort is a plain int with no range check.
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

                    // VerfahrensdokuJson is optional text, and the database does not look inside
                    // it.
                    b.Property<string>("VerfahrensdokuJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Voranmeldung")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Website")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ZeittaktMinuten is a plain int, and the schema sets no range or minimum on
                    // it.
                    b.Property<int>("ZeittaktMinuten")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ZugferdStandard")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Firmenprofile", (string)null);
                });

            // Archived files. Each row names its file by RelativerPfad and points at its owner
            // through BezugTyp and BezugId, without a foreign key.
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

                    // AufbewahrenBis is a required date, so every archived file carries one.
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

                    // Sha256 is required and capped at 64 characters, the length of a hex-encoded
                    // SHA-256 digest.
                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // RelativerPfad is unique, so two rows cannot point at the same path. A second
                    // record for an existing path fails on save.
                    b.HasIndex("RelativerPfad")
                        .IsUnique();

                    // BezugTyp leads this index, so it serves "all files of one owner" lookups by
                    // type and id.
                    b.HasIndex("BezugTyp", "BezugId");

                    // Registers the update and delete triggers for Archivdateien. Their bodies are
                    // not part of this model.
                    b.ToTable("Archivdateien", (string)null, t =>
                        {
                            t.HasTrigger("trg_Archivdateien_Delete");

                            t.HasTrigger("trg_Archivdateien_Update");
                        });
                });

            // Audit entries. Old and new values are kept as optional text, and Hash and
            // VorgaengerHash are both required. Update and delete triggers are registered on the
            // table.
            modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
                {
                    // This is the only key in the model that is not a Guid. It is a long generated
                    // on add, so the database assigns the value and EF Core reads it back after
                    // the insert.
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

                    b.Property<string>("EntitaetId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EntitaetTyp")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // GeschwaerztAm, InhaltHash and Salz are all nullable, so an entry may have
                    // none of them set.
                    b.Property<DateTime?>("GeschwaerztAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("InhaltHash")
                        .HasColumnType("TEXT");

                    b.Property<string>("NeueWerteJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Salz")
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    // VorgaengerHash is required and capped at 64 characters, the same as Hash, so
                    // every entry must carry a value in both columns.
                    b.Property<string>("VorgaengerHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // EntitaetId is stored as text, so both Guid and long keys of other tables fit
                    // into this index. EntitaetTyp leads it, so lookups by type alone can use it
                    // too.
                    b.HasIndex("EntitaetTyp", "EntitaetId");

                    // Registers the update and delete triggers for AuditEintraege. Their bodies
                    // are not part of this model.
                    b.ToTable("AuditEintraege", (string)null, t =>
                        {
                            t.HasTrigger("trg_AuditEintraege_Delete");

                            t.HasTrigger("trg_AuditEintraege_Update");
                        });
                });

            // Appointments. Datum is required, and a time, an end date and an end time may be
            // added. KundeId and AnliegenId are optional, with no relationship in this model.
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

                    // Ausnahmen is unbounded optional text, while Regel is optional and capped at
                    // 200 characters.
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

                    // Erledigt leads this index, so it serves queries such as open appointments
                    // ordered by Datum. A filter on Datum alone cannot use it.
                    b.HasIndex("Erledigt", "Datum");

                    b.ToTable("Termine", (string)null);
                });

            // The remaining blocks reopen entities already defined above. They add only foreign
            // keys and navigations.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
                {
                    // Restrict means a Kunde row that still has work entries cannot be deleted.
                    // The delete fails instead of removing or orphaning them. The null navigation
                    // argument means Arbeitseintrag has no navigation property to Kunde, only the
                    // KundeId value.
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Arbeit.Leistungsnachweis", b =>
                {
                    // Uses the same Restrict rule, so a customer with service records cannot be
                    // deleted.
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    // Uses the same Restrict rule for documents. Deleting a customer who still has
                    // any Beleg fails, whatever its Typ or Status.
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    // Deleting a Beleg deletes its positions in the database through this cascade.
                    // EF Core also marks tracked positions for deletion when their parent is
                    // deleted in the same context.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Positionen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
                {
                    // Uses the same Restrict rule, so a customer with reminders cannot be deleted.
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // RechnungId must point at an existing Beleg, and that Beleg cannot be deleted
                    // while a reminder references it. The model does not check the referenced
                    // Beleg's Typ.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany()
                        .HasForeignKey("RechnungId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
                {
                    // Uses the same Restrict rule, so a customer with recurring templates cannot
                    // be deleted, whether or not the templates are active.
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
                {
                    // Deleting a Beleg also deletes its payments. Together with the positions
                    // cascade, one delete removes the document, its lines and its payments. That
                    // delete still fails if a Mahnung references the document, because of the
                    // Restrict above.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Zahlungen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
                {
                    // Uses the same Restrict rule, so a customer with recorded events cannot be
                    // deleted.
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Kundenanliegen.Anliegen", b =>
                {
                    // Uses the same Restrict rule, so a customer with requests cannot be deleted.
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // Registers the two collections on Beleg that the cascading relationships above name,
            // so a loaded Beleg can carry its positions and payments.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Navigation("Positionen");

                    b.Navigation("Zahlungen");
                });
#pragma warning restore 612, 618
        }
    }
}
