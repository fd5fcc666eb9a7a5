/*
 * Moves the SQLite schema one step forward and back. Up adds a required text column to Kunden and
 * a required boolean column to Belege. It then drops the update trigger
 * trg_Belege_Festschreibung_Update and creates it again from ERechnungAusgang.BelegTrigger, using
 * a column list that now ends in Uebernommen. Down runs the mirror image: it first restores the
 * trigger from the shorter list and only then drops both columns. Both directions read the static
 * BisherigeBelegSpalten, so the list Down hands to the trigger builder is the Up list without its
 * last entry. BuildTargetModel describes every table, key, index, declared trigger name and
 * relationship as they stand once Up has run.
 */
using System;
using System.Collections.Generic;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814

namespace Gewerbe.Data.Migrationen;

/// <summary>
/// Fügt für die Datenübernahme die Spalten <c>Kunden.BisherigeKundennummer</c>
/// und <c>Belege.Uebernommen</c> hinzu.
/// </summary>
/// <remarks>
/// Die Festschreibungs-Trigger, die die GoBD-relevanten Belegspalten schützen,
/// nennen ihre Spalten namentlich — eine neue Spalte muss deshalb in Trigger
/// <em>und</em> Modell gleichzeitig kommen. Die Spaltenliste liegt aber in
/// genau einer Quelle: <see cref="GoBDSchutz.GeschuetzteBelegSpalten" />. Die
/// Trigger werden hier über <see cref="ERechnungAusgang.BelegTrigger" />
/// erzeugt.
/// </remarks>
[DbContext(typeof(GewerbeDbContext))]
[Migration("20261129135440_Uebernahme")]
public class Uebernahme : Migration
{
    // Die geschützten Belegspalten vor dieser Migration, also ohne "Uebernommen".
    private static readonly string[] BisherigeBelegSpalten =
        [.. GoBDSchutz.GeschuetzteBelegSpalten, "ERechnung", "Rechnungsart", "Abschlagsnummer"];

    /// <summary>
    /// The order matters: both columns are added before the trigger is rebuilt, so the new trigger
    /// is created only after Uebernommen exists as a column. Per the remarks, trigger and model
    /// must take a new column together, and this step does that. The model side is the Uebernommen
    /// property in BuildTargetModel. The list for the trigger is built fresh from
    /// BisherigeBelegSpalten plus one name. If BisherigeBelegSpalten holds n names, the trigger is
    /// built from n + 1 names, with Uebernommen last.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQLite only accepts ALTER TABLE ADD COLUMN with NOT NULL when a non-null default is
        // given, so the empty-string default is required here. Every customer row that already
        // exists reads back as "" after Up. No index is placed on this column, unique or
        // otherwise, so any number of customers can share "" or the same former number. nameof
        // ties the column name to the Kunde property: renaming that property later would also
        // change the name this migration adds here and drops in Down.
        migrationBuilder.AddColumn<string>(
            name: nameof(Kunde.BisherigeKundennummer),
            table: "Kunden",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // SQLite has no boolean type, so the flag is stored as INTEGER and the default false
        // becomes 0. Every document present before Up therefore counts as not imported. The same
        // default is what lets NOT NULL pass on a table that already holds rows. Like the customer
        // column, the name comes from nameof on the Beleg property, so Up, Down and the model all
        // agree only as long as that property keeps its name.
        migrationBuilder.AddColumn<bool>(
            name: nameof(Beleg.Uebernommen),
            table: "Belege",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // SQLite cannot change the body of an existing trigger, so replacing it means dropping it
        // and creating it again. IF EXISTS lets this statement succeed on a database where the
        // trigger is absent, instead of aborting the migration. The quoted name must match the one
        // Down drops and the one declared with HasTrigger on the Belege table in BuildTargetModel.
        // Only the update trigger is rebuilt; trg_Belege_Festschreibung_Delete is not touched by
        // this migration.
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Belege_Festschreibung_Update\";");
        // The collection expression spreads BisherigeBelegSpalten into a new array and appends the
        // name of Beleg.Uebernommen. The static field itself keeps its shorter content, which Down
        // relies on. BelegTrigger turns the array into the SQL text that Sql executes, so the
        // order and spelling of these names decide which Belege columns the update trigger covers.
        migrationBuilder.Sql(
            ERechnungAusgang.BelegTrigger([.. BisherigeBelegSpalten, nameof(Beleg.Uebernommen)]));
    }

    /// <summary>
    /// Down undoes Up in reverse order. The trigger goes back to the list without Uebernommen
    /// before any column is dropped, so when Uebernommen is removed no trigger in the schema still
    /// names it. Data written into the two columns after Up is lost when Down runs.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This is the same statement as in Up, so Down also works when the trigger was already
        // removed by other means. Between this statement and the next one, Belege has no update
        // trigger at all.
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Belege_Festschreibung_Update\";");
        // BisherigeBelegSpalten is passed unchanged. Per its own comment, this is the column set
        // the trigger covered before this migration, so the trigger created here matches the one
        // Up replaced, provided GoBDSchutz.GeschuetzteBelegSpalten has not changed since.
        migrationBuilder.Sql(
            ERechnungAusgang.BelegTrigger(BisherigeBelegSpalten));

        // Dropping the column discards every stored former customer number. A later Up does not
        // bring them back. For example, a customer whose former number was filled in before Down
        // reads "" again after Down followed by Up, because of the default in Up.
        migrationBuilder.DropColumn(
            name: nameof(Kunde.BisherigeKundennummer),
            table: "Kunden");

        // The import flag is dropped only after the trigger was rebuilt above without it. A Down
        // followed by Up resets every document to false, including documents that had been marked
        // as imported.
        migrationBuilder.DropColumn(
            name: nameof(Beleg.Uebernommen),
            table: "Belege");
    }

    /// <summary>
    /// The model is written with entity names as strings and with Property calls that give each
    /// column its CLR type and name explicitly. This way the description does not depend on the
    /// current shape of the domain classes. Warnings CS0612 and CS0618 for obsolete members are
    /// silenced for this body only. The description already contains the two new columns:
    /// Uebernommen under Belege and BisherigeKundennummer under Kunden. Both match the AddColumn
    /// calls in Up in type and nullability.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // The ProductVersion annotation records which EF Core version this model was written for.
        // It is metadata only and creates no schema object.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.15");

        // Every Guid in this model, keys and references alike, is stored as TEXT, as are DateOnly,
        // TimeOnly and DateTime values. SQLite has no native types for them. Of the three Guid
        // references here, only KundeId becomes a real foreign key, in the relationship block near
        // the end. AnliegenId and RechnungId are plain nullable columns with their own indexes.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("AnliegenId")
                    .HasColumnType("TEXT");

                b.Property<string?>("Beschreibung")
                    .HasColumnType("TEXT");

                b.Property<TimeOnly?>("Bis")
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("Datum")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("ErstelltAm")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("GeaendertAm")
                    .HasColumnType("TEXT");

                // Kilometer, Stunden and Stundensatz are long columns stored as INTEGER. The model
                // fixes no unit or scale for them; that follows from how the domain code fills
                // them.
                b.Property<long>("Kilometer")
                    .HasColumnType("INTEGER");

                b.Property<Guid>("KundeId")
                    .HasColumnType("TEXT");

                b.Property<int>("PauseMinuten")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("RechnungId")
                    .HasColumnType("TEXT");

                // SQLite does not enforce the length of a TEXT column, so HasMaxLength(20) is
                // model metadata, not a database limit. A longer value written through plain SQL
                // would be stored unchanged.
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

                // The column is nullable, so a null value is valid here. The DateTime is kept as
                // TEXT like the other timestamps.
                b.Property<DateTime?>("TimerStartUtc")
                    .HasColumnType("TEXT");

                b.Property<TimeOnly?>("Von")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AnliegenId");

                b.HasIndex("RechnungId");

                b.HasIndex("Status");

                // A composite index serves queries that filter on its leading columns. (KundeId,
                // Datum) helps with "entries of customer X between two dates" and with "entries of
                // customer X" alone. It does not help a search on Datum without KundeId.
                b.HasIndex("KundeId", "Datum");

                b.ToTable("Arbeitseintraege");
            });

        // Day-based fields such as Von, Bis and Datum are DateOnly here, unlike the TimeOnly Von
        // and Bis of Arbeitseintrag. EintraegeJson holds its content as a required JSON text
        // column instead of a child table, so the database does not check what it contains.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Leistungsnachweis", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<int>("AnzahlFotos")
                    .HasColumnType("INTEGER");

                b.Property<string?>("Bemerkung")
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("Bis")
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("Datum")
                    .HasColumnType("TEXT");

                // IsRequired makes the column NOT NULL. An empty string still satisfies that
                // constraint; only null is rejected.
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

                // Nummer is required, limited to 40 in the model only, and made unique by the
                // index below.
                b.Property<string>("Nummer")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<string?>("Ort")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("Stunden")
                    .HasColumnType("INTEGER");

                b.Property<DateTime?>("UnterschriebenAm")
                    .HasColumnType("TEXT");

                b.Property<string?>("Unterzeichner")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("Von")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("KundeId");

                // With this unique index, inserting or updating a second Leistungsnachweis with an
                // existing Nummer fails in the database with a constraint error, whatever the code
                // that writes it does.
                b.HasIndex("Nummer")
                    .IsUnique();

                // HasTrigger does not create a trigger. It only tells EF Core that the table has
                // one, so EF Core avoids the RETURNING clause that SQLite does not allow together
                // with such triggers when it writes rows. The triggers themselves have to exist as
                // SQL, the same way Up creates the Belege update trigger.
                b.ToTable("Leistungsnachweise", t =>
                    {
                        t.HasTrigger("trg_Leistungsnachweise_Delete");

                        t.HasTrigger("trg_Leistungsnachweise_Update");
                    });
            });

        // No triggers are declared on this table. ImportId is a required Guid without an index or
        // a foreign key in this model, while ZahlungId gets an index but no relationship.
        modelBuilder.Entity("Gewerbe.Core.Bank.Bankumsatz", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("BelegId")
                    .HasColumnType("TEXT");

                // Betrag is a long stored as INTEGER. The type alone does not tell whether
                // negative values are allowed; nothing in the model restricts the sign.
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

                // Hash is required, limited to 64 in the model, and unique through the index
                // further down. It is the only column of this table that stops the same row from
                // being stored twice.
                b.Property<string>("Hash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                // Iban and Konto share a model length of 34. Like every HasMaxLength here, SQLite
                // does not enforce it.
                b.Property<string?>("Iban")
                    .HasMaxLength(34)
                    .HasColumnType("TEXT");

                b.Property<Guid>("ImportId")
                    .HasColumnType("TEXT");

                b.Property<string?>("Konto")
                    .HasMaxLength(34)
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string?>("Notiz")
                    .HasColumnType("TEXT");

                b.Property<string?>("Referenz")
                    .HasColumnType("TEXT");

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

                // Because Hash is unique, storing a second Bankumsatz with a Hash that already
                // exists fails in the database. Code that feeds in rows must either skip such
                // duplicates or handle the constraint error.
                b.HasIndex("Hash")
                    .IsUnique();

                b.HasIndex("Status");

                b.HasIndex("ZahlungId");

                b.ToTable("Bankumsaetze");
            });

        // GueltigAb is unique, so there is at most one Basiszins row per start date. Satz is a
        // long column whose scale the model does not fix.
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

                // A second row with the same GueltigAb is rejected. Changing the rate for a date
                // therefore means updating the existing row, not adding a new one.
                b.HasIndex("GueltigAb")
                    .IsUnique();

                b.ToTable("Basiszinsen");
            });

        // This is the table that Up and Down work on. It has no shadow or computed columns: the
        // Empfaenger address is spread over extra columns by the complex property below, and
        // Positionen and Zahlungen are child tables linked by the relationships at the end. Which
        // of these columns the update trigger protects is decided only by the list passed to
        // BelegTrigger, not by this model.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                // Abschlagsnummer is one of the three names appended to
                // GoBDSchutz.GeschuetzteBelegSpalten in BisherigeBelegSpalten, so the rebuilt
                // update trigger names it in both Up and Down.
                b.Property<int?>("Abschlagsnummer")
                    .HasColumnType("INTEGER");

                b.Property<string?>("AbsenderJson")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("AnliegenId")
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("Belegdatum")
                    .HasColumnType("TEXT");

                b.Property<string>("Betreff")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // ERechnung is nullable here, while Kunde.ERechnung below is required. It is also
                // one of the names added to the trigger list by BisherigeBelegSpalten.
                b.Property<string?>("ERechnung")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("Einleitung")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("ErstelltAm")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("FaelligAm")
                    .HasColumnType("TEXT");

                // Festgeschrieben is an INTEGER flag and FestgeschriebenAm a nullable timestamp.
                // Nothing in this model makes one depend on the other; any such rule lives in code
                // or in trigger SQL outside this model.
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

                b.Property<string?>("KundenReferenz")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("LeistungBis")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("LeistungVon")
                    .HasColumnType("TEXT");

                // Nummer is nullable. The filtered unique index further down keeps every assigned
                // number unique while allowing any number of rows with no number.
                b.Property<string?>("Nummer")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<Guid?>("QuellBelegId")
                    .HasColumnType("TEXT");

                // Rechnungsart is required and the third name that BisherigeBelegSpalten appends
                // for the trigger. Its values are plain text limited to 20 in the model.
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

                b.Property<string?>("Steuerhinweis")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("StorniertDurchId")
                    .HasColumnType("TEXT");

                // The three totals are separate stored INTEGER columns. No database constraint
                // ties SummeBrutto to SummeNetto plus SummeSteuer, or to the positions.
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

                // This property matches the column Up adds: bool as INTEGER, not nullable, no
                // default in the model. The default false exists only in the AddColumn call, for
                // rows that existed before.
                b.Property<bool>("Uebernommen")
                    .HasColumnType("INTEGER");

                // A complex property stores a value object inside the owner's table, with no key
                // of its own. HasColumnName maps its six parts to the Empfaenger_ columns of
                // Belege. Because it is marked IsRequired and every part is required, all six
                // columns are NOT NULL.
                b.ComplexProperty(typeof(Dictionary<string, object>), "Empfaenger", "Gewerbe.Core.Belege.Beleg.Empfaenger#Anschrift", b1 =>
                    {
                        b1.IsRequired();

                        // Land is limited to 2 in the model only. An empty string satisfies both
                        // IsRequired and the length.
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

                // The filter makes this a partial index that covers only rows whose Nummer is not
                // null. For example, three documents with null Nummer are all allowed, while two
                // documents with the same non-null Nummer cause the second write to fail.
                b.HasIndex("Nummer")
                    .IsUnique()
                    .HasFilter("Nummer IS NOT NULL");

                b.HasIndex("QuellBelegId");

                // This serves lookups of a customer's documents ordered or filtered by Belegdatum.
                // The index on KundeId that the foreign key needs is covered by its leading
                // column.
                b.HasIndex("KundeId", "Belegdatum");

                // Filtering by Typ alone, or by Typ and Status together, can use this index.
                // Filtering by Status alone cannot, because Status is the second column.
                b.HasIndex("Typ", "Status");

                // Both trigger names are only declared here. trg_Belege_Festschreibung_Update is
                // the same name that Up and Down drop and create, so the declaration stays true in
                // both directions of this migration.
                b.ToTable("Belege", t =>
                    {
                        t.HasTrigger("trg_Belege_Festschreibung_Delete");

                        t.HasTrigger("trg_Belege_Festschreibung_Update");
                    });
            });

        // Each position belongs to one Beleg through BelegId and is removed with it by the cascade
        // at the end. AbzugVonBelegId and ArtikelId are plain nullable columns without an index or
        // a foreign key in this model.
        modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("AbzugVonBelegId")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("ArtikelId")
                    .HasColumnType("TEXT");

                b.Property<Guid>("BelegId")
                    .HasColumnType("TEXT");

                b.Property<string?>("Beschreibung")
                    .HasColumnType("TEXT");

                b.Property<string>("Bezeichnung")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Einheit")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Einzelpreis, Gesamt, Menge, RabattProzent and UstSatz are all long. No check in
                // the database ties Gesamt to the other values.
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

                // UstKategorie is a required text of at most 4 characters in the model. SQLite
                // does not enforce the length.
                b.Property<string>("UstKategorie")
                    .IsRequired()
                    .HasMaxLength(4)
                    .HasColumnType("TEXT");

                b.Property<long>("UstSatz")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // (BelegId, Reihenfolge) serves loading the positions of one document in their
                // order. It is not unique, so two positions of the same document can share a
                // Reihenfolge value.
                b.HasIndex("BelegId", "Reihenfolge");

                // This is the only table in this model that declares an insert trigger as well as
                // update and delete triggers. As with all HasTrigger calls, the triggers
                // themselves are created elsewhere in SQL.
                b.ToTable("BelegPositionen", t =>
                    {
                        t.HasTrigger("trg_BelegPositionen_Delete");

                        t.HasTrigger("trg_BelegPositionen_Insert");

                        t.HasTrigger("trg_BelegPositionen_Update");
                    });
            });

        // Mahnung keeps its own copy of the recipient address and of AbsenderJson. The stored
        // values therefore do not change when the customer or the company profile is edited later.
        // It links to both a customer and a Beleg through RechnungId.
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

                // Gebuehren, Gesamt, OffenerBetrag, Pauschale, Zinsen and Zinssatz are stored
                // separately as INTEGER. Any relation between them is kept only by the code that
                // fills them.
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

                // This is the same address mapping as on Belege. The column names repeat the
                // Empfaenger_ prefix but live in the Mahnungen table, so they do not clash.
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

                // Nummer is unique across all Mahnungen, separately from the numbers in Belege and
                // the other tables.
                b.HasIndex("Nummer")
                    .IsUnique();

                // The index is not unique, so the database does not stop two Mahnungen for the
                // same invoice from having the same Stufe.
                b.HasIndex("RechnungId", "Stufe");

                b.ToTable("Mahnungen", t =>
                    {
                        t.HasTrigger("trg_Mahnungen_Delete");

                        t.HasTrigger("trg_Mahnungen_Update");
                    });
            });

        // Schluessel is unique, so each key exists in exactly one row. Jahr, LetzteNummer and
        // JaehrlichZuruecksetzen are plain int and bool columns; how the next number is derived is
        // decided in code, not here.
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

                // Muster is stored as text limited to 40 in the model. Its format is not checked
                // by the database.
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

                b.ToTable("Nummernkreise");
            });

        // PositionenJson holds the positions as JSON text, not as rows in BelegPositionen, so the
        // BelegPositionen triggers do not apply to them. Ende and LetzteErzeugung are nullable;
        // Beginn and NaechstesDatum are required.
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

                // Putting Aktiv first lets a query for active entries with NaechstesDatum up to a
                // given day read a single index range.
                b.HasIndex("Aktiv", "NaechstesDatum");

                b.ToTable("WiederkehrendeRechnungen");
            });

        // A Zahlung needs a Beleg and is deleted together with it through the cascade at the end.
        // Its Datum has its own index for date-range queries across all documents.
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

                b.Property<string?>("Notiz")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("BelegId");

                b.HasIndex("Datum");

                b.ToTable("Zahlungen");
            });

        // Fahrt carries its own Festgeschrieben flag and timestamp and declares Delete and Update
        // triggers, like Belege. Only FahrzeugId, ArbeitseintragId and BuchungId are indexed;
        // KundeId is a nullable column with no index and no foreign key in this model.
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

                b.Property<long>("Kilometer")
                    .HasColumnType("INTEGER");

                // KmStart and KmEnde are nullable, while Kilometer is required. No check ties
                // Kilometer to the difference between the two readings.
                b.Property<long?>("KmEnde")
                    .HasColumnType("INTEGER");

                b.Property<long?>("KmStart")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("KundeId")
                    .HasColumnType("TEXT");

                b.Property<string?>("Notiz")
                    .HasColumnType("TEXT");

                // Start and Ziel are limited to 200 in the model and Zweck to 300. All three are
                // required, so only null is rejected.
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

                // (FahrzeugId, Datum) serves listing a vehicle's trips by date. Searching by Datum
                // alone does not use it.
                b.HasIndex("FahrzeugId", "Datum");

                b.ToTable("Fahrten", t =>
                    {
                        t.HasTrigger("trg_Fahrten_Delete");

                        t.HasTrigger("trg_Fahrten_Update");
                    });
            });

        // Fahrzeug has no index besides the key and no triggers. The Archiviert flag is not
        // indexed here, unlike on Kunden.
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

                b.Property<string?>("Kennzeichen")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Fahrzeuge");
            });

        // Buchung has no triggers declared in this model, even though it carries Storniert and
        // StornoGrund. The unique index on Nummer and the indexes on Belegdatum and BezahltAm are
        // its only constraints besides the key.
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

                b.Property<string?>("Belegnummer")
                    .HasColumnType("TEXT");

                b.Property<string>("Beschreibung")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("BezahltAm")
                    .HasColumnType("TEXT");

                b.Property<long>("Brutto")
                    .HasColumnType("INTEGER");

                b.Property<string?>("ERechnungFormat")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("ErstelltAm")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("FaelligAm")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("GeaendertAm")
                    .HasColumnType("TEXT");

                // Infotext is limited to 150 in the model only. ERechnungFormat has no length
                // limit at all.
                b.Property<string?>("Infotext")
                    .HasMaxLength(150)
                    .HasColumnType("TEXT");

                b.Property<bool>("IstERechnung")
                    .HasColumnType("INTEGER");

                b.Property<string>("Kategorie")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<string?>("Notiz")
                    .HasColumnType("TEXT");

                b.Property<string>("Nummer")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                // Nutzungsdauer is a nullable int, so rows without a value store null rather than
                // 0.
                b.Property<int?>("Nutzungsdauer")
                    .HasColumnType("INTEGER");

                b.Property<string>("Partner")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<long>("Steuer")
                    .HasColumnType("INTEGER");

                b.Property<bool>("Storniert")
                    .HasColumnType("INTEGER");

                b.Property<string?>("StornoGrund")
                    .HasColumnType("TEXT");

                b.Property<long>("UstSatz")
                    .HasColumnType("INTEGER");

                b.Property<bool>("Wiederkehrend")
                    .HasColumnType("INTEGER");

                b.Property<string?>("Zahlungsart")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("Belegdatum");

                b.HasIndex("BezahltAm");

                b.HasIndex("Nummer")
                    .IsUnique();

                b.ToTable("Buchungen");
            });

        // Artikel.Nummer is required, but unlike the other Nummer columns it has no unique index.
        // Two articles can share a number as far as the database is concerned.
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

                b.ToTable("Artikel");
            });

        // BezugTyp and BezugId are nullable and form no foreign key, so an Ereignis can point to a
        // row of any table or to none. The index (KundeId, Zeitpunkt) serves a customer's timeline
        // in time order.
        modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("BezugId")
                    .HasColumnType("TEXT");

                b.Property<string?>("BezugTyp")
                    .HasColumnType("TEXT");

                b.Property<string?>("Details")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("ErstelltAm")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("GeaendertAm")
                    .HasColumnType("TEXT");

                b.Property<Guid>("KundeId")
                    .HasColumnType("TEXT");

                // ManuellErfasst is a bool stored as INTEGER. The model gives it no default, so
                // the value comes from the code that creates the row.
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

                b.ToTable("Ereignisse", t =>
                    {
                        t.HasTrigger("trg_Ereignisse_Delete");

                        t.HasTrigger("trg_Ereignisse_Update");
                    });
            });

        // Nearly every text column of Kunde is required. Unused fields must therefore be stored as
        // empty strings rather than null; ZahlungszielTage is the only nullable value.
        modelBuilder.Entity("Gewerbe.Core.Kunden.Kunde", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<string>("Anrede")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("Archiviert")
                    .HasColumnType("INTEGER");

                // This is the column Up adds: TEXT, required, with no length limit and no index,
                // so the model places no uniqueness rule on it. The model carries no default; the
                // "" from Up applies only to rows that already existed.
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

                // Kundennummer is unique through the index below and limited to 40 in the model. A
                // second customer with the same number is rejected by the database.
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

                // An index on a single flag column helps when archived and non-archived customers
                // are listed separately.
                b.HasIndex("Archiviert");

                b.HasIndex("Kundennummer")
                    .IsUnique();

                b.ToTable("Kunden");
            });

        // Anliegen has a unique Nummer, an index on Status, and an index on (KundeId, EingangAm)
        // for a customer's requests by date of receipt. Other tables reference it only through
        // plain AnliegenId columns without a foreign key.
        modelBuilder.Entity("Gewerbe.Core.Kundenanliegen.Anliegen", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("AbgeschlossenAm")
                    .HasColumnType("TEXT");

                b.Property<string?>("Beschreibung")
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

                b.Property<string?>("Notiz")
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

                b.ToTable("Anliegen");
            });

        // The company profile is one wide row type with no index besides the key. Nothing in the
        // model limits how many rows the table holds. Most texts are required, so unset values are
        // stored as empty strings.
        modelBuilder.Entity("Gewerbe.Core.Profil.Firmenprofil", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                // Akzentfarbe is limited to 9 in the model only. Its format is not checked by the
                // database.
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

                b.Property<string?>("LogoPfad")
                    .HasColumnType("TEXT");

                // MahngebuehrStufe1 and MahngebuehrStufe2 are long amounts. The three MahnungTage
                // values are int day counts whose use is decided in code.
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

                // SmtpPasswort is one of the few nullable texts in this table, together with
                // LogoPfad and VerfahrensdokuJson.
                b.Property<string?>("SmtpPasswort")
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

                b.Property<string?>("VerfahrensdokuJson")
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

                // ZugferdStandard is a bool column. Like the other flags in this table it gets no
                // default in the model.
                b.Property<bool>("ZugferdStandard")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.ToTable("Firmenprofile");
            });

        // Archivdatei points to its owner through BezugTyp and BezugId without a foreign key. The
        // index on the pair serves finding all files of one owner. The triggers declared below
        // cover updates and deletes, not inserts.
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

                // 64 characters is exactly the length of a SHA-256 digest written as hexadecimal.
                // The length is not enforced by SQLite.
                b.Property<string>("Sha256")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // RelativerPfad is unique, so two archive entries cannot point to the same stored
                // path.
                b.HasIndex("RelativerPfad")
                    .IsUnique();

                b.HasIndex("BezugTyp", "BezugId");

                b.ToTable("Archivdateien", t =>
                    {
                        t.HasTrigger("trg_Archivdateien_Delete");

                        t.HasTrigger("trg_Archivdateien_Update");
                    });
            });

        // AuditEintrag is the only entity here with a long key instead of a Guid. With
        // ValueGeneratedOnAdd, the database assigns the value on insert, so new entries must not
        // set Id themselves. EntitaetTyp and EntitaetId are plain text and are indexed together
        // for finding the history of one row.
        modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Aktion")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string?>("AlteWerteJson")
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

                // Hash and VorgaengerHash are both required and limited to 64 in the model. The
                // database does not check how the two relate; that depends on the code writing the
                // entries.
                b.Property<string>("Hash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string?>("NeueWerteJson")
                    .HasColumnType("TEXT");

                b.Property<string>("VorgaengerHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("Zeitpunkt")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("EntitaetTyp", "EntitaetId");

                b.ToTable("AuditEintraege", t =>
                    {
                        t.HasTrigger("trg_AuditEintraege_Delete");

                        t.HasTrigger("trg_AuditEintraege_Update");
                    });
            });

        // KundeId and AnliegenId are nullable columns without a foreign key, so a Termin may
        // belong to neither. The index (Erledigt, Datum) serves listing open or finished
        // appointments by date.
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

                b.Property<string?>("Notiz")
                    .HasColumnType("TEXT");

                b.Property<string>("Titel")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<TimeOnly?>("Uhrzeit")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("KundeId");

                b.HasIndex("Erledigt", "Datum");

                b.ToTable("Termine");
            });

        // Relationships follow the entity blocks. Each one refers to its principal only by name
        // and without a navigation property on the dependent side. Restrict means that, with
        // foreign keys enforced, deleting a Kunde that still has any Arbeitseintrag fails instead
        // of removing those rows. IsRequired makes KundeId non-optional for the relationship.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // The same Restrict rule applies to Leistungsnachweise. A customer with any
        // Leistungsnachweis cannot be deleted until those rows are gone.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Leistungsnachweis", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Belege also block deleting their customer. Together with the other Restrict
        // relationships, a Kunde can only be deleted when none of the seven tables tied to it with
        // Restrict still reference it.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Cascade makes deleting a Beleg also delete its positions. WithMany("Positionen") binds
        // this relationship to the Positionen navigation declared on Beleg at the end of the
        // model. The name must match there.
        modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
            {
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany("Positionen")
                    .HasForeignKey("BelegId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        // A Mahnung blocks deletion of both its customer and its invoice. The second relationship
        // uses RechnungId as the key column pointing to Belege.
        modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany()
                    .HasForeignKey("RechnungId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // WiederkehrendeRechnung blocks deletion of its customer in the same way. Its
        // PositionenJson is not covered by any relationship.
        modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Cascade makes deleting a Beleg also delete its Zahlungen. The name "Zahlungen" links
        // this relationship to the navigation declared on Beleg below.
        modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
            {
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany("Zahlungen")
                    .HasForeignKey("BelegId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        // Ereignisse block deletion of their customer. Their BezugId link, in contrast, has no
        // relationship at all.
        modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Anliegen are the last of the seven tables whose KundeId is a required foreign key with
        // Restrict.
        modelBuilder.Entity("Gewerbe.Core.Kundenanliegen.Anliegen", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // The two navigation names declared here must match the strings given to WithMany in the
        // BelegPosition and Zahlung relationships above. Otherwise the model would describe
        // separate, unrelated relationships.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.Navigation("Positionen");

                b.Navigation("Zahlungen");
            });
#pragma warning restore 612, 618
    }
}
