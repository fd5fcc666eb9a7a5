/*
 * Extends the invoicing schema in one EF Core migration. Up adds four required text columns to
 * Firmenprofile, one nullable GUID column to BelegPositionen and two columns to Belege. It then
 * fills the four profile columns for every existing profile row with a raw SQL UPDATE. Finally it
 * drops the update trigger on Belege and recreates it with a column list that now also names
 * Rechnungsart and Abschlagsnummer. Down rebuilds that trigger with the shorter list first and
 * only then drops the seven columns. BuildTargetModel records the full entity model as it stands
 * once Up has run.
 */
namespace Gewerbe.Data.Migrationen;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

/// <summary>
/// DbContext binds the migration to GewerbeDbContext. EF Core sorts migrations by the Migration id
/// and writes that id to its history table once Up succeeds. A database that already ran this
/// migration knows it only by this exact string, so changing the id makes the migration look
/// unapplied there.
/// </summary>
[DbContext(typeof(GewerbeDbContext))]
[Migration("20261129050611_Auftraege")]
public class Auftraege : Migration
{
    /// <summary>
    /// The column additions come first because both later steps depend on them. The UPDATE writes
    /// into the four new profile columns, and the rebuilt trigger's column list includes
    /// Rechnungsart and Abschlagsnummer, which must exist on Belege by then. Every AddColumn here
    /// targets an existing table, so no data is moved or copied.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Declared non-null with a default value, so each Firmenprofile row present when the
        // column is added receives that default instead of breaking the NOT NULL rule. The UPDATE
        // further down then overwrites it with the standard opening text.
        migrationBuilder.AddColumn<string>(
            name: "AuftragEinleitung",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // Same pattern as AuftragEinleitung. The UPDATE fills it with a closing text in which two
        // newlines leave a blank line before the greeting.
        migrationBuilder.AddColumn<string>(
            name: "AuftragSchluss",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // Subject template for the order-confirmation mail. Its prefilled value carries the
        // placeholder {Nummer} as plain text in the column.
        migrationBuilder.AddColumn<string>(
            name: "EmailBetreffAuftrag",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // Body template for that mail. The prefilled value stores {Anrede}, {Nummer}, {Betrag},
        // {Name} and {Firma} as literal text inside one multi-line string.
        migrationBuilder.AddColumn<string>(
            name: "EmailTextAuftrag",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // Nullable, so every line item that exists before the upgrade keeps NULL here, and so does
        // any later item that refers to no other Beleg. Like the other GUID keys in this schema,
        // it is stored as TEXT. This migration creates no foreign key or index for it, so the
        // database does not compare the value against Belege.
        migrationBuilder.AddColumn<Guid>(
            name: "AbzugVonBelegId",
            table: "BelegPositionen",
            type: "TEXT",
            nullable: true);

        // Nullable integer, so every Beleg present before the upgrade gets NULL. It is one of the
        // two columns added to the trigger's column list at the end of Up.
        migrationBuilder.AddColumn<int>(
            name: "Abschlagsnummer",
            table: "Belege",
            type: "INTEGER",
            nullable: true);

        // Required, with Standard as the default, so each existing Beleg reads as Standard once
        // the column exists. The 20-character limit lives in the EF model; SQLite does not enforce
        // a length on a TEXT column.
        migrationBuilder.AddColumn<string>(
            name: "Rechnungsart",
            table: "Belege",
            type: "TEXT",
            maxLength: 20,
            nullable: false,
            defaultValue: "Standard");

        // Writes all four new profile columns in a single statement. With no WHERE clause it
        // updates every Firmenprofile row present at migration time; on an empty table it changes
        // nothing. Text doubles single quotes, so it's would become 'it''s'; none of these four
        // texts contains one, so Text only wraps each in quotes. Placeholders such as {Nummer} sit
        // inside ordinary C# literals within the interpolation holes, so they reach SQLite as
        // literal braces. The \n escapes become real line breaks inside the SQL literals.
        migrationBuilder.Sql(
            // Vorbefüllung der Auftragstexte mit Standardtexten:
            // Einleitung, Schlusstext und E-Mail getrennt vorbelegt.
            $"""
            UPDATE "Firmenprofile" SET
              "AuftragEinleitung" = {Text("vielen Dank für Ihren Auftrag. Hiermit bestätige ich Ihnen die folgenden Leistungen:")},
              "AuftragSchluss" = {Text("Die Abrechnung erfolgt nach Ausführung der Leistungen bzw. wie vereinbart. Ich freue mich auf die Zusammenarbeit.\n\nMit freundlichen Grüßen")},
              "EmailBetreffAuftrag" = {Text("Auftragsbestätigung {Nummer}")},
              "EmailTextAuftrag" = {Text("{Anrede}\n\nvielen Dank für Ihren Auftrag. Im Anhang erhalten Sie meine Auftragsbestätigung {Nummer} über {Betrag}.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}")};
            """);

        // Die Festschreibung schützt die Beleg-Kopfzeile gegen nachträgliche Änderungen.
        // Neue Beleg-Spalten (hier Rechnungsart und Abschlagsnummer) müssen in die Liste der geschützten Spalten,
        // sonst ließe sich z. B. die Rechnungsart am festgeschriebenen Beleg ändern.
        // Der Update-Trigger wird verworfen und mit der erweiterten Spaltenliste neu angelegt.
        migrationBuilder.Sql(
            "DROP TRIGGER IF EXISTS \"trg_Belege_Festschreibung_Update\";");
        // The collection expression spreads GoBDSchutz.GeschuetzteBelegSpalten first and appends
        // ERechnung, Rechnungsart and Abschlagsnummer. With n base entries, Up passes n+3 names
        // and Down passes n+1. BelegTrigger builds SQL from this list, and that SQL runs right
        // after the DROP above. Because the DROP uses IF EXISTS, this step also works on a
        // database that lacks the trigger. The two lists differ only in the two Belege columns
        // this migration adds.
        migrationBuilder.Sql(ERechnungAusgang.BelegTrigger(
            [..GoBDSchutz.GeschuetzteBelegSpalten, "ERechnung", "Rechnungsart", "Abschlagsnummer"]));
    }

    /// Baut ein SQL-String-Literal; einfache Anführungszeichen werden verdoppelt.
    private static string Text(string wert) => "'" + wert.Replace("'", "''") + "'";

    /// <summary>
    /// Undoes Up in reverse dependency order. The trigger is rebuilt without Rechnungsart and
    /// Abschlagsnummer before any column is dropped, so no trigger still names those columns when
    /// they go. The prefilled texts are not kept anywhere; they vanish with their columns, and
    /// running Up again writes the standard texts afresh.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // IF EXISTS lets Down continue even on a database where the update trigger is absent.
        migrationBuilder.Sql(
            "DROP TRIGGER IF EXISTS \"trg_Belege_Festschreibung_Update\";");
        // Rebuilds the trigger from the base list plus ERechnung only. ERechnung stays because
        // this migration did not add that column, and Down leaves it in place.
        migrationBuilder.Sql(ERechnungAusgang.BelegTrigger(
            [..GoBDSchutz.GeschuetzteBelegSpalten, "ERechnung"]));

        // The four profile columns are dropped in any order among themselves, since nothing in
        // Down refers to them after this point.
        migrationBuilder.DropColumn(
            name: "AuftragEinleitung",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "AuftragSchluss",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "EmailBetreffAuftrag",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "EmailTextAuftrag",
            table: "Firmenprofile");

        // Removes the line-item reference along with every value stored in it. Up created no index
        // or key for this column, so none has to be dropped first.
        migrationBuilder.DropColumn(
            name: "AbzugVonBelegId",
            table: "BelegPositionen");

        // Dropped only after the trigger above was recreated without this column.
        migrationBuilder.DropColumn(
            name: "Abschlagsnummer",
            table: "Belege");

        // Dropping Rechnungsart also discards the Standard values that Up filled into existing
        // Belege.
        migrationBuilder.DropColumn(
            name: "Rechnungsart",
            table: "Belege");
    }

    /// <summary>
    /// Describes the whole entity model after Up, one entity at a time: property types, lengths,
    /// requiredness, keys, indexes, table names, registered trigger names and relationships. EF
    /// Core reads it as this migration's TargetModel; building it issues no SQL. Entity types are
    /// named by strings, so the description does not depend on the current shape of those classes.
    /// Warnings 612 and 618, which flag obsolete members, are switched off around the body.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // ProductVersion records which EF Core tooling produced this model. It is only an
        // annotation and has no effect on any table.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.15");

        // Every Guid in this model is stored as TEXT, and the long amounts and counts are stored
        // as INTEGER. Of the three GUID references here, only KundeId becomes a relationship, in
        // the block near the end. AnliegenId and RechnungId are optional and are merely indexed.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("AnliegenId")
                    .HasColumnType("TEXT");

                b.Property<string>("Beschreibung")
                    .HasColumnType("TEXT");

                // Bis and Von are nullable TimeOnly values kept as TEXT, so an entry can exist
                // with a date but without a time span.
                b.Property<TimeOnly?>("Bis")
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("Datum")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("ErstelltAm")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("GeaendertAm")
                    .HasColumnType("TEXT");

                b.Property<long>("Kilometer")
                    .HasColumnType("INTEGER");

                b.Property<Guid>("KundeId")
                    .HasColumnType("TEXT");

                b.Property<int>("PauseMinuten")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("RechnungId")
                    .HasColumnType("TEXT");

                // Status is required and capped at 20 characters in the model. It has its own
                // index below for filtering by status.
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

                // Nullable, so an entry without a running timer holds NULL here.
                b.Property<DateTime?>("TimerStartUtc")
                    .HasColumnType("TEXT");

                b.Property<TimeOnly?>("Von")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AnliegenId");

                b.HasIndex("RechnungId");

                b.HasIndex("Status");

                // KundeId leads this composite index, so a lookup by customer alone or by customer
                // and Datum can both use it.
                b.HasIndex("KundeId", "Datum");

                b.ToTable("Arbeitseintraege", (string?)null);
            });

        // EintraegeJson holds the listed entries as one JSON text value rather than as rows of a
        // child table. Nummer is required, at most 40 characters and unique. Unterzeichner and
        // UnterschriebenAm are both optional.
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

                b.Property<DateTime?>("UnterschriebenAm")
                    .HasColumnType("TEXT");

                b.Property<string>("Unterzeichner")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("Von")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("KundeId");

                // Unique across all rows, so inserting a second Leistungsnachweis with an existing
                // Nummer fails with a constraint error.
                b.HasIndex("Nummer")
                    .IsUnique();

                // HasTrigger only records the trigger names in the model so EF Core knows the
                // table has triggers; it does not create any trigger.
                b.ToTable("Leistungsnachweise", t =>
                    {
                        t.HasTrigger("trg_Leistungsnachweise_Delete");

                        t.HasTrigger("trg_Leistungsnachweise_Update");
                    });
            });

        // Hash is required, 64 characters at most, and carries a unique index, so a second row
        // with the same Hash is rejected. BelegId, BuchungId and ZahlungId are optional links
        // without relationships. Of these, only ZahlungId is indexed.
        modelBuilder.Entity("Gewerbe.Core.Bank.Bankumsatz", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("BelegId")
                    .HasColumnType("TEXT");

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

                b.Property<string>("Hash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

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

                // Required status text capped at 20 characters and indexed below, like the Status
                // columns on other tables.
                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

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

                b.HasIndex("ZahlungId");

                b.ToTable("Bankumsaetze", (string?)null);
            });

        // Satz is a long INTEGER. The unique index on GueltigAb allows at most one row per start
        // date.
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

                b.Property<long>("Satz")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("GueltigAb")
                    .IsUnique();

                b.ToTable("Basiszinsen", (string?)null);
            });

        // Main document table. Typ, Status and Rechnungsart are required strings of at most 20
        // characters, and the three sums are long integers. Festgeschrieben is a boolean stored as
        // INTEGER, with FestgeschriebenAm as its nullable time stamp. Nummer is optional, so a
        // Beleg can exist before a number is assigned.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                // Matches the nullable INTEGER column that Up adds to Belege.
                b.Property<int?>("Abschlagsnummer")
                    .HasColumnType("INTEGER");

                b.Property<string>("AbsenderJson")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("AnliegenId")
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("Belegdatum")
                    .HasColumnType("TEXT");

                b.Property<string>("Betreff")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Optional, at most 20 characters. It is part of the trigger column list in both
                // Up and Down.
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

                // QuellBelegId and StorniertDurchId hold GUIDs of other Belege without a declared
                // relationship. Only QuellBelegId is indexed.
                b.Property<Guid?>("QuellBelegId")
                    .HasColumnType("TEXT");

                // Required here, matching the NOT NULL column with default Standard that Up adds.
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

                // Empfaenger is a complex property, so its six parts are stored as Empfaenger_*
                // columns on Belege itself rather than in a separate table. IsRequired means every
                // Beleg carries one. All six parts are required strings, and Land is limited to
                // two characters.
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

                b.HasKey("Id");

                b.HasIndex("AnliegenId");

                // The filter makes the index partial: each assigned Nummer may occur only once,
                // while any number of Belege may exist with a NULL Nummer.
                b.HasIndex("Nummer")
                    .IsUnique()
                    .HasFilter("Nummer IS NOT NULL");

                b.HasIndex("QuellBelegId");

                // KundeId leads, so a list of a customer's Belege ordered or filtered by
                // Belegdatum can use this index.
                b.HasIndex("KundeId", "Belegdatum");

                // Typ leads, so a filter by type alone or by type and Status can both use it.
                b.HasIndex("Typ", "Status");

                // trg_Belege_Festschreibung_Update is the trigger name that Up and Down drop
                // before calling BelegTrigger. The delete trigger is only registered here and is
                // not touched by this migration.
                b.ToTable("Belege", (string?)null, t =>
                    {
                        t.HasTrigger("trg_Belege_Festschreibung_Delete");

                        t.HasTrigger("trg_Belege_Festschreibung_Update");
                    });
            });

        // Line items of a Beleg. Menge, Einzelpreis, RabattProzent, UstSatz and Gesamt are long
        // integers. UstKategorie is required and at most four characters. AbzugVonBelegId is the
        // nullable column added in Up, and the only relationship declared for this entity runs
        // through BelegId.
        modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                // A plain nullable property with no relationship or index in this model.
                b.Property<Guid?>("AbzugVonBelegId")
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

                // Helps load a Beleg's items in Reihenfolge order. The index is not unique, so two
                // items of one Beleg may share a Reihenfolge value.
                b.HasIndex("BelegId", "Reihenfolge");

                // Unlike the other tables, BelegPositionen has an insert trigger registered as
                // well as the update and delete triggers.
                b.ToTable("BelegPositionen", (string?)null, t =>
                    {
                        t.HasTrigger("trg_BelegPositionen_Delete");

                        t.HasTrigger("trg_BelegPositionen_Insert");

                        t.HasTrigger("trg_BelegPositionen_Update");
                    });
            });

        // Each Mahnung keeps its own amount columns: OffenerBetrag, Gebuehren, Pauschale, Zinsen
        // and Gesamt, alongside Zinssatz and Zinstage. Its Empfaenger is mapped the same way as on
        // Beleg. RechnungId refers to a Beleg through the relationship declared near the end.
        // Nummer is required and unique, and AbsenderJson is required here, whereas it is optional
        // on Beleg.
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

                // Mapped into Empfaenger_* columns of Mahnungen with the same six required parts
                // as on Beleg.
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

                // RechnungId leads, so all Mahnungen of one invoice can be found together, ordered
                // by Stufe. The index is not unique.
                b.HasIndex("RechnungId", "Stufe");

                b.ToTable("Mahnungen", (string?)null, t =>
                    {
                        t.HasTrigger("trg_Mahnungen_Delete");

                        t.HasTrigger("trg_Mahnungen_Update");
                    });
            });

        // Schluessel is required, at most 40 characters and unique, so there is one row per key.
        // Muster, Jahr, LetzteNummer and JaehrlichZuruecksetzen are plain columns; the model puts
        // no constraint on how they change.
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

                b.ToTable("Nummernkreise", (string?)null);
            });

        // PositionenJson holds the line items as a single JSON text value. NaechstesDatum is
        // required, while Ende and LetzteErzeugung are optional.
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

                // Aktiv leads, so a query for active entries due by a given NaechstesDatum can use
                // this index.
                b.HasIndex("Aktiv", "NaechstesDatum");

                b.ToTable("WiederkehrendeRechnungen", (string?)null);
            });

        // Payments against a Beleg. BelegId is required, and the relationship near the end deletes
        // payments together with their Beleg. Art is required and at most 20 characters.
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

                b.ToTable("Zahlungen", (string?)null);
            });

        // Buchung has a required, unique Nummer of at most 40 characters. Infotext is capped at
        // 150 characters, and Nutzungsdauer is a nullable int. It declares no relationships;
        // Belegnummer is free text rather than a reference.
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

                b.HasKey("Id");

                b.HasIndex("Belegdatum");

                b.HasIndex("BezahltAm");

                b.HasIndex("Nummer")
                    .IsUnique();

                b.ToTable("Buchungen", (string?)null);
            });

        // Artikel has no index besides its key. Its Nummer is required but not unique in this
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

                b.ToTable("Artikel", (string?)null);
            });

        // Ereignis rows point to a Kunde through a required relationship. BezugTyp and BezugId
        // form an optional, undeclared reference. Update and delete triggers are registered for
        // the table.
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

                b.ToTable("Ereignisse", (string?)null, t =>
                    {
                        t.HasTrigger("trg_Ereignisse_Delete");

                        t.HasTrigger("trg_Ereignisse_Update");
                    });
            });

        // Almost every Kunde text column is required. ZahlungszielTage is the nullable exception,
        // alongside the fixed fields. Kundennummer is unique and at most 40 characters, and
        // Archiviert is indexed for filtering archived customers.
        modelBuilder.Entity("Gewerbe.Core.Kunden.Kunde", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<string>("Anrede")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("Archiviert")
                    .HasColumnType("INTEGER");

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

                b.HasIndex("Archiviert");

                b.HasIndex("Kundennummer")
                    .IsUnique();

                b.ToTable("Kunden", (string?)null);
            });

        // Anliegen has a unique Nummer and a required Kanal, Prioritaet and Status of at most 20
        // characters each. AbgeschlossenAm, Wiedervorlage and Wunschtermin are optional dates.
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

                b.HasIndex("KundeId", "EingangAm");

                b.ToTable("Anliegen", (string?)null);
            });

        // The single entity that holds the company-wide settings, text templates and defaults. Its
        // text fields are mostly required, and LogoPfad and VerfahrensdokuJson are the optional
        // exceptions.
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

                // AuftragEinleitung, AuftragSchluss, EmailBetreffAuftrag and EmailTextAuftrag are
                // the four columns added by Up. All four are required, matching their NOT NULL
                // columns.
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

                b.Property<string>("EmailBetreffAngebot")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EmailBetreffAuftrag")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EmailBetreffMahnung")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EmailBetreffRechnung")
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

                b.Property<string>("EmailTextRechnung")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("ErstelltAm")
                    .HasColumnType("TEXT");

                b.Property<bool>("EstVorauszahlung")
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

                b.Property<int>("ZeittaktMinuten")
                    .HasColumnType("INTEGER");

                b.Property<bool>("ZugferdStandard")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.ToTable("Firmenprofile", (string?)null);
            });

        // RelativerPfad is unique, so two Archivdatei rows cannot point to the same relative path.
        // BezugTyp and BezugId form an indexed, undeclared reference to the owning record, and
        // update and delete triggers are registered.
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

                b.HasIndex("RelativerPfad")
                    .IsUnique();

                b.HasIndex("BezugTyp", "BezugId");

                b.ToTable("Archivdateien", (string?)null, t =>
                    {
                        t.HasTrigger("trg_Archivdateien_Delete");

                        t.HasTrigger("trg_Archivdateien_Update");
                    });
            });

        // The only entity with a long key instead of a Guid. Hash and VorgaengerHash are both
        // required and at most 64 characters.
        modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
            {
                // ValueGeneratedOnAdd lets the database assign the Id on insert, so a new
                // AuditEintrag is added without setting it.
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

                b.Property<string>("VorgaengerHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("Zeitpunkt")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("EntitaetTyp", "EntitaetId");

                b.ToTable("AuditEintraege", (string?)null, t =>
                    {
                        t.HasTrigger("trg_AuditEintraege_Delete");

                        t.HasTrigger("trg_AuditEintraege_Update");
                    });
            });

        // Both KundeId and AnliegenId are optional, and Termin declares no relationship. Erledigt
        // leads the composite index with Datum.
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

                b.Property<DateOnly>("Datum")
                    .HasColumnType("TEXT");

                b.Property<bool>("Erledigt")
                    .HasColumnType("INTEGER");

                b.Property<DateOnly?>("ErledigtAm")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("ErstelltAm")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("GeaendertAm")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("KundeId")
                    .HasColumnType("TEXT");

                b.Property<string>("Notiz")
                    .HasColumnType("TEXT");

                b.Property<string>("Titel")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<TimeOnly?>("Uhrzeit")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("KundeId");

                b.HasIndex("Erledigt", "Datum");

                b.ToTable("Termine", (string?)null);
            });

        // Relationships are declared in a second pass of Entity calls; calling Entity again with
        // the same name extends the type configured above. Restrict means deleting a Kunde that
        // still has Arbeitseintraege is refused instead of cascading. The null navigation argument
        // means Arbeitseintrag has no navigation to Kunde.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Same required, restricting link to Kunde as for Arbeitseintrag.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Leistungsnachweis", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // A Kunde with any Beleg cannot be deleted while that Beleg exists.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Cascade removes a Beleg's line items when the Beleg is deleted. WithMany("Positionen")
        // ties this link to the collection navigation registered at the end.
        modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
            {
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany("Positionen")
                    .HasForeignKey("BelegId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        // Mahnung depends on both a Kunde and an invoice Beleg, and both links restrict deletion.
        modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Because of Restrict, a Beleg that still has a Mahnung cannot be deleted.
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany()
                    .HasForeignKey("RechnungId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Same restricting customer link as the other customer-owned entities.
        modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Cascade, like BelegPositionen: deleting a Beleg also deletes its Zahlungen, reached
        // through the Zahlungen navigation.
        modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
            {
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany("Zahlungen")
                    .HasForeignKey("BelegId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        // Restricting customer link; Ereignis rows keep their Kunde from being deleted.
        modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Restricting customer link for Anliegen.
        modelBuilder.Entity("Gewerbe.Core.Kundenanliegen.Anliegen", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Registers the two collection navigations on Beleg that the cascading relationships above
        // name. These are the only navigations declared in this model.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.Navigation("Positionen");

                b.Navigation("Zahlungen");
            });
#pragma warning restore 612, 618
    }
}
