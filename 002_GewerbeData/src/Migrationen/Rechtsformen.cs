/*
 * Moves the Firmenprofile table to a new shape and carries the existing rows along. Up renames
 * Handelsregister to Registernummer and adds four required text columns that start as empty
 * strings. It then splits a "number, court" entry at its first comma into Registernummer and
 * Registergericht, and rewrites Rechtsform so it holds one of six fixed names. Down joins number
 * and court back into one string, drops the four columns and restores the old column name, in
 * reverse order so each SQL statement still finds the columns it names. BuildTargetModel describes
 * the whole model as it stands once Up has run, which EF Core reads as the model this migration
 * leads to.
 */
using System;
using System.Collections.Generic;
using Gewerbe.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <summary>
    /// The DbContext attribute ties this migration to GewerbeDbContext. The Migration attribute
    /// gives the id that EF Core sorts by when it decides which migrations are still pending and in
    /// what order they run.
    /// </summary>
    [DbContext(typeof(GewerbeDbContext))]
    [Migration("20261128172856_Rechtsformen")]
    public class Rechtsformen : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The rename comes first because both SQL steps below read and write the column under
            // its new name "Registernummer". Renaming keeps the stored values, so the split below
            // works on the old register text.
            migrationBuilder.RenameColumn(
                name: "Handelsregister",
                table: "Firmenprofile",
                newName: "Registernummer");

            // The same four names are dropped again in Down. Changing the list here without
            // changing it there would leave a column behind on rollback.
            foreach (var spalte in new[] { "Geschaeftsfuehrer", "Gesellschafter", "Registergericht", "Sitz" })
            {
                // Each column is NOT NULL, and the empty-string default fills it in every existing
                // row so the constraint holds at once. The split and the Down step both rely on an
                // empty Registergericht meaning "no court known".
                migrationBuilder.AddColumn<string>(
                    name: spalte,
                    table: "Firmenprofile",
                    type: "TEXT",
                    nullable: false,
                    defaultValue: "");
            }

            // INSTR finds the first comma. Both SET expressions read the row's original
            // Registernummer, so the order of the two assignments does not matter. Example: "HRB
            // 12345, Amtsgericht Musterstadt" gives Registernummer "HRB 12345" and Registergericht
            // "Amtsgericht Musterstadt". With more than one comma, all text after the first one
            // goes to the court, and ", AG X" gives an empty number. Rows without a comma are not
            // touched, so their court stays "".
            migrationBuilder.Sql(
                """
                UPDATE "Firmenprofile"
                SET "Registergericht" = TRIM(SUBSTR("Registernummer", INSTR("Registernummer", ',') + 1)),
                    "Registernummer"  = TRIM(SUBSTR("Registernummer", 1, INSTR("Registernummer", ',') - 1))
                WHERE INSTR("Registernummer", ',') > 0;
                """);

            // The CASE branches are tested top to bottom and the first match wins, so the order is
            // part of the mapping. Values already equal to one of the six names are kept as they
            // are. SQLite's LIKE ignores case for ASCII letters, so "ug (haftungsbeschränkt)"
            // matches "UG%" and becomes UG before the GmbH test is reached. "GmbH & Co. KG"
            // contains GmbH and becomes GmbH. "e.K." and "Einzelkaufmann" both become
            // EingetragenerKaufmann. Anything unmatched, the empty string included, falls to
            // Einzelunternehmen.
            migrationBuilder.Sql(
                """
                UPDATE "Firmenprofile" SET "Rechtsform" = CASE
                    WHEN "Rechtsform" IN ('Einzelunternehmen','Freiberufler','EingetragenerKaufmann','GbR','UG','GmbH') THEN "Rechtsform"
                    WHEN "Rechtsform" LIKE 'UG%' OR "Rechtsform" LIKE 'Unternehmergesellschaft%' THEN 'UG'
                    WHEN "Rechtsform" LIKE '%GmbH%' THEN 'GmbH'
                    WHEN "Rechtsform" LIKE '%GbR%' THEN 'GbR'
                    WHEN "Rechtsform" LIKE 'Freiberuf%' THEN 'Freiberufler'
                    WHEN "Rechtsform" LIKE '%e.K%' OR "Rechtsform" LIKE '%e. K%' OR "Rechtsform" LIKE '%Kaufm%' OR "Rechtsform" LIKE '%Kauff%' THEN 'EingetragenerKaufmann'
                    ELSE 'Einzelunternehmen' END;
                """);

            // This runs after the CASE so it also catches rows the CASE has just sent to
            // Einzelunternehmen. For example, a free-text "Einzelunternehmer" with Taetigkeitsart
            // "Freiberuflich" first becomes Einzelunternehmen and then Freiberufler. Rows with any
            // other Rechtsform keep their mapped value whatever their Taetigkeitsart.
            migrationBuilder.Sql(
                """
                UPDATE "Firmenprofile" SET "Rechtsform" = 'Freiberufler'
                WHERE "Rechtsform" = 'Einzelunternehmen' AND "Taetigkeitsart" = 'Freiberuflich';
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This must run before Registergericht is dropped, because it reads that column. ", "
            // and the court are appended only when the court is not empty. "HRB 12345" with court
            // "Amtsgericht Musterstadt" gives "HRB 12345, Amtsgericht Musterstadt", and an empty
            // court leaves the number alone. An empty number with court "AG X" gives ", AG X",
            // because TRIM removes spaces but not the comma. Rechtsform keeps its mapped value,
            // since no Down step touches it.
            migrationBuilder.Sql(
                """
                UPDATE "Firmenprofile" SET "Registernummer" = TRIM("Registernummer" || CASE WHEN "Registergericht" <> '' THEN ', ' || "Registergericht" ELSE '' END);
                """);

            // The values in Geschaeftsfuehrer, Gesellschafter and Sitz are lost with their
            // columns. Registergericht's content has been folded back into Registernummer just
            // above.
            foreach (var spalte in new[] { "Geschaeftsfuehrer", "Gesellschafter", "Registergericht", "Sitz" })
            {
                migrationBuilder.DropColumn(name: spalte, table: "Firmenprofile");
            }

            // The rename runs last in Down because the SQL above still addresses the column as
            // "Registernummer".
            migrationBuilder.RenameColumn(
                name: "Registernummer",
                table: "Firmenprofile",
                newName: "Handelsregister");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The version string records which EF Core release described this model. It takes no
            // part in the schema itself.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            // Each Entity block lists columns in name order, not in table order. Guid keys,
            // DateOnly and DateTime values are all mapped to SQLite TEXT, and bool to INTEGER.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("AbsenderJson")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Belegdatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("Betreff")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // The recipient address is a complex property with no table of its own. Its
                    // six parts are stored as columns of Belege with an Empfaenger_ prefix, and
                    // all of them are required, Land being at most two characters.
                    b.ComplexProperty(typeof(Dictionary<string, object>), "Empfaenger", "Gewerbe.Core.Belege.Beleg.Empfaenger#Anschrift", b1 =>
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

                    b.Property<string>("Einleitung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("FaelligAm")
                        .HasColumnType("TEXT");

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

                    b.Property<string>("Nummer")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("QuellBelegId")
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

                    // The three totals are whole-number INTEGER columns, not decimals. The same
                    // holds for Einzelpreis, Gesamt, Menge, RabattProzent and UstSatz on
                    // positions, Betrag on payments, and Einzelpreis and UstSatz on articles.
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

                    b.HasKey("Id");

                    // The filter keeps rows without a number out of the unique index. Any number
                    // of unnumbered Belege can then exist side by side, while each number that is
                    // set appears only once.
                    b.HasIndex("Nummer")
                        .IsUnique()
                        .HasFilter("Nummer IS NOT NULL");

                    b.HasIndex("QuellBelegId");

                    b.HasIndex("KundeId", "Belegdatum");

                    b.HasIndex("Typ", "Status");

                    // HasTrigger tells EF Core that the table carries database triggers, so it
                    // takes them into account when it writes its save statements. The model
                    // records only the trigger names, not their bodies.
                    b.ToTable("Belege", t =>
                        {
                            t.HasTrigger("trg_Belege_Festschreibung_Delete");

                            t.HasTrigger("trg_Belege_Festschreibung_Update");
                        });
                });

            // Positions belong to a Beleg through BelegId, as set up further down. ArtikelId is
            // nullable, so a position can exist without a catalogue article.
            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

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

                    b.Property<string>("UstKategorie")
                        .IsRequired()
                        .HasMaxLength(4)
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The index covers BelegId plus Reihenfolge, matching a lookup of one Beleg's
                    // positions in their stored order.
                    b.HasIndex("BelegId", "Reihenfolge");

                    // Insert, update and delete on this table each have a trigger registered with
                    // EF Core.
                    b.ToTable("BelegPositionen", t =>
                        {
                            t.HasTrigger("trg_BelegPositionen_Delete");

                            t.HasTrigger("trg_BelegPositionen_Insert");

                            t.HasTrigger("trg_BelegPositionen_Update");
                        });
                });

            // The unique index on Schluessel allows at most one row per key. LetzteNummer, Jahr
            // and JaehrlichZuruecksetzen are plain columns, and nothing in this model enforces how
            // they change.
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

                    b.HasIndex("Schluessel")
                        .IsUnique();

                    b.ToTable("Nummernkreise", (string)null);
                });

            // Payments belong to a Beleg through BelegId and are indexed by BelegId and by Datum,
            // giving lookups per Beleg and per date.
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

                    b.HasIndex("BelegId");

                    b.HasIndex("Datum");

                    b.ToTable("Zahlungen", (string)null);
                });

            // Artikel has no index besides its key, so Nummer is required but not unique in this
            // model.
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

            // BezugId and BezugTyp are optional, with no foreign key declared, so an Ereignis may
            // point at nothing. KundeId is required and joined to Kunden below.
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

                    b.HasIndex("KundeId", "Zeitpunkt");

                    // Update and delete on Ereignisse each have a trigger registered with EF Core,
                    // but inserts have none.
                    b.ToTable("Ereignisse", t =>
                        {
                            t.HasTrigger("trg_Ereignisse_Delete");

                            t.HasTrigger("trg_Ereignisse_Update");
                        });
                });

            modelBuilder.Entity("Gewerbe.Core.Kunden.Kunde", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Anrede")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Archiviert")
                        .HasColumnType("INTEGER");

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

                    b.HasIndex("Archiviert");

                    b.HasIndex("Kundennummer")
                        .IsUnique();

                    b.ToTable("Kunden", (string)null);
                });

            // Firmenprofil is the table that Up changes. Its description here has to match the
            // schema Up produces: Registernummer instead of Handelsregister, plus the four added
            // required columns.
            modelBuilder.Entity("Gewerbe.Core.Profil.Firmenprofil", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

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

                    b.Property<string>("Bankname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bic")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Finanzamt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Firmenname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Geschaeftsfuehrer, Gesellschafter, Registergericht and Sitz are the four
                    // columns added in Up, all required TEXT as in AddColumn.
                    b.Property<string>("Geschaeftsfuehrer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Gesellschafter")
                        .IsRequired()
                        .HasColumnType("TEXT");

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

                    b.Property<DateOnly?>("KleinunternehmerSeit")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kontoinhaber")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Land")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LogoPfad")
                        .HasColumnType("TEXT");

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

                    // Rechtsform is unbounded TEXT at database level. The six fixed names come
                    // only from the UPDATE in Up, not from a constraint.
                    b.Property<string>("Rechtsform")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Registergericht")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Registernummer is the renamed Handelsregister. After Up it holds only the
                    // part before the first comma for rows that had one.
                    b.Property<string>("Registernummer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Sitz")
                        .IsRequired()
                        .HasColumnType("TEXT");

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

                    b.Property<string>("Website")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Firmenprofile", (string)null);
                });

            // BezugTyp plus BezugId point at the archived file's owner without a foreign key. The
            // composite index serves lookups by that pair.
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

                    // 64 characters is the length of a SHA-256 digest written as hex.
                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Each RelativerPfad may belong to only one Archivdatei row.
                    b.HasIndex("RelativerPfad")
                        .IsUnique();

                    b.HasIndex("BezugTyp", "BezugId");

                    b.ToTable("Archivdateien", t =>
                        {
                            t.HasTrigger("trg_Archivdateien_Delete");

                            t.HasTrigger("trg_Archivdateien_Update");
                        });
                });

            // AuditEintrag is the one entity here with a long key. ValueGeneratedOnAdd leaves the
            // number to the database, so new entries get ascending ids without the application
            // choosing them.
            modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
                {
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

                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("NeueWerteJson")
                        .HasColumnType("TEXT");

                    // Both Hash and VorgaengerHash are required and capped at 64 characters. Every
                    // entry, including the first, must therefore carry a non-null predecessor
                    // value.
                    b.Property<string>("VorgaengerHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("EntitaetTyp", "EntitaetId");

                    // Update and delete on AuditEintraege each have a trigger registered with EF
                    // Core.
                    b.ToTable("AuditEintraege", t =>
                        {
                            t.HasTrigger("trg_AuditEintraege_Delete");

                            t.HasTrigger("trg_AuditEintraege_Update");
                        });
                });

            // Relationships are declared in a second pass, after all entities exist, so each
            // HasOne can name its target type.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    // Restrict blocks deleting a Kunde while any Beleg still references it. The
                    // Beleg must be removed or moved first.
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    // Cascade means deleting a Beleg also deletes its positions. Positionen is the
                    // collection on Beleg that holds them.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Positionen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
                {
                    // Payments are deleted together with their Beleg, and Zahlungen is the
                    // matching collection on Beleg.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Zahlungen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // As with Belege, Restrict stops a Kunde from being deleted while Ereignisse still
            // point to it.
            modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // These register Positionen and Zahlungen as navigations on Beleg, linking the two
            // collections named in the relationships above to properties of the Beleg type.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Navigation("Positionen");

                    b.Navigation("Zahlungen");
                });
#pragma warning restore 612, 618
        }
    }
}
