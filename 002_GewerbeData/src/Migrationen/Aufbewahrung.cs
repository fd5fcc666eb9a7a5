/*
 * Moves the SQLite schema forward for record retention and can take it back again. Up adds
 * nullable blocking dates to Kunden and adds redaction, content-hash, salt and version columns to
 * AuditEintraege. It creates the approval table Loeschfreigaben and the path table
 * Dateiloeschungen, then swaps the protective triggers for the set that Trigger(neu: true) yields.
 * Each delete trigger in that set looks up Loeschfreigaben through Frei, so a listed row can be
 * deleted while an unlisted protected row still aborts. Down replays Trigger(neu: false) before
 * dropping the new tables and columns, and BuildTargetModel states the model EF Core expects once
 * Up has run.
 */
namespace Gewerbe.Data.Migrationen;

using System;
using System.Collections.Generic;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <summary>
/// Löschregeln, Datenschutz-Sperre, Hash-Kette und Löschfreigabe.
/// <para>
///  <b>Löschfreigabe:</b> Die Triggerbedingung erlaubt das Löschen einer <i>freigegebenen</i> ID
///  (Eintrag in «Loeschfreigaben»), hält aber <i>jedes</i> andere Löschen fest.
/// </para>
/// </summary>
[DbContext(typeof(GewerbeDbContext))]
[Migration("20261213075223_Aufbewahrung")]
public class Aufbewahrung : Migration
{
    /// <summary>
    /// Runs in a fixed order: the new columns and tables first, then the trigger swap, then the
    /// removal of the old table. The audit update trigger created in the swap compares
    /// NEW.InhaltHash, NEW.Salz, NEW.Version and NEW.GeschwaerztAm, so it names columns that the
    /// first statements of this method add.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both blocking dates are nullable, so every existing customer starts with NULL in
        // GesperrtAm and GesperrtBis. GesperrtAm holds a timestamp and GesperrtBis a date, and
        // both are stored as TEXT like the other date columns of this schema. No trigger here
        // reads them.
        migrationBuilder.AddColumn<DateTime>("GesperrtAm", "Kunden", "TEXT", nullable: true);
        migrationBuilder.AddColumn<DateOnly>("GesperrtBis", "Kunden", "TEXT", nullable: true);
        // GeschwaerztAm starts as NULL on every existing audit row. The audit update trigger lets
        // a row through only when an update sets it to a non-null value, which makes this column
        // the marker that a redacting update took place.
        migrationBuilder.AddColumn<DateTime>("GeschwaerztAm", "AuditEintraege", "TEXT", nullable: true);
        // InhaltHash is nullable and starts as NULL on existing rows. In a redacting update the
        // trigger compares it with IS, so the value must stay unchanged, and NULL compared with
        // NULL counts as unchanged.
        migrationBuilder.AddColumn<string>("InhaltHash", "AuditEintraege", "TEXT", nullable: true);
        // The audit update trigger wraps an EXISTS lookup for ('Protokoll', OLD.EntitaetId) and
        // the unchanged-column checks in NOT(...); the EXISTS comes from Frei with NOT EXISTS
        // replaced. Example: with ('Protokoll', 'X') listed, an update to an entry for entity X
        // that sets both JSON columns and Salz to NULL and GeschwaerztAm to a time passes. The
        // same update aborts if it also alters Hash, or if the approval row is missing. The
        // approval applies per entity id, so it covers every audit entry of that entity.
        migrationBuilder.AddColumn<string>("Salz", "AuditEintraege", "TEXT", nullable: true);
        // Version is NOT NULL, so SQLite needs the default to fill the existing rows, and every
        // audit entry written before this step reads Version 1. The redaction trigger requires
        // Version to stay the same.
        migrationBuilder.AddColumn<int>("Version", "AuditEintraege", "INTEGER", nullable: false,
            defaultValue: 1);

        // Loeschfreigaben holds one row per approved record, keyed by a table key string and the
        // record's id as text. The composite primary key makes a second insert of the same pair
        // fail. WITHOUT ROWID stores the rows in the primary-key b-tree itself, which is the order
        // that Frei's lookup by (Tabelle, Id) searches. The id is compared as text, so it must
        // match the stored id text exactly under SQLite's default binary collation.
        migrationBuilder.Sql(
            "CREATE TABLE \"Loeschfreigaben\" (\"Tabelle\" TEXT NOT NULL, \"Id\" TEXT NOT NULL, PRIMARY KEY (\"Tabelle\", \"Id\")) WITHOUT ROWID;");

        // Dateiloeschungen keys each row by Pfad, so a path can appear only once, and Seit is a
        // required text value. No trigger or statement in this migration reads or writes this
        // table apart from creating and dropping it.
        migrationBuilder.Sql(
            "CREATE TABLE \"Dateiloeschungen\" (\"Pfad\" TEXT NOT NULL PRIMARY KEY, \"Seit\" TEXT NOT NULL);");

        // Die bisherigen Trigger werden ersetzt.
        foreach (var (trigger, sql) in Trigger(neu: true))
        {
            // CREATE TRIGGER without IF NOT EXISTS fails when the name is already taken, so each
            // name is dropped first. IF EXISTS keeps the drop harmless on a database where that
            // trigger is absent. This works only if the name in the tuple matches the name inside
            // its SQL; otherwise the drop hits a different trigger and the create may fail.
            migrationBuilder.Sql($"DROP TRIGGER IF EXISTS \"{trigger}\";");
            // The pairs are applied one at a time in the order in which Trigger yields them, each
            // as a drop followed directly by its create.
            migrationBuilder.Sql(sql);
        }

        // DatenschutzLoeschungen is dropped together with its rows. Down recreates the table
        // empty, so those rows do not come back.
        migrationBuilder.Sql("DROP TABLE IF EXISTS \"DatenschutzLoeschungen\";");
    }

    /// <summary>Zusatzbedingung: Der Datensatz ist nicht zum Löschen freigegeben.</summary>
    private static string Frei(string tabelle, string id)
        => $"NOT EXISTS (SELECT 1 FROM \"Loeschfreigaben\" " +
           $"f WHERE f.\"Tabelle\" = '{tabelle}' AND f.\"Id\" = {id})";

    /// <summary>
    /// Yields (trigger name, CREATE TRIGGER statement) pairs: the neu: true set is used by Up and
    /// the neu: false set by Down. Being an iterator, the body runs only as the caller enumerates
    /// it. The delete conditions come from Frei, which turns a table key and a raw SQL expression
    /// into a NOT EXISTS lookup. For example, Frei("Belege", "OLD.\"Id\"") gives NOT EXISTS (SELECT
    /// 1 FROM "Loeschfreigaben" f WHERE f."Tabelle" = 'Belege' AND f."Id" = OLD."Id"). The key goes
    /// in as a quoted literal and the id as an unquoted expression.
    /// </summary>
    internal static IEnumerable<(string Trigger, string Sql)> Trigger(bool neu)
    {
        // neu: false rebuilds the trigger set that Down returns to: the pairs from
        // Datenschutz.Trigger(true) come first, followed by three statements that contain no
        // approval lookup.
        if (!neu)
        {
            // These pairs are passed on unchanged and in their order. If one of them shares a name
            // with a statement yielded after it, the later one is what remains, because the caller
            // drops and recreates per pair.
            foreach (var trigger in Datenschutz.Trigger(true))
            {
                // Each pair is yielded as it comes, so the caller applies them in the same
                // sequence.
                yield return trigger;
            }

            // In this form a position update aborts only when the position's OLD parent document
            // is fixed. The Up form also checks the NEW parent, which blocks moving a position
            // into a fixed document.
            yield return (
                "trg_BelegPositionen_Update",
                """
                CREATE TRIGGER "trg_BelegPositionen_Update" BEFORE UPDATE ON "BelegPositionen"
                WHEN (SELECT "Festgeschrieben" FROM "Belege" WHERE "Id" = OLD."BelegId") = 1
                BEGIN SELECT RAISE(ABORT, 'GoBD: Positionen eines festgeschriebenen Belegs sind unveraenderlich.'); END;
                """);

            // In this form a fixed trip cannot be deleted at all, because there is no approval
            // lookup. Trips with Festgeschrieben = 0 can be deleted freely.
            yield return (
                "trg_Fahrten_Delete",
                """
                CREATE TRIGGER "trg_Fahrten_Delete" BEFORE DELETE ON "Fahrten"
                WHEN OLD."Festgeschrieben" = 1
                BEGIN SELECT RAISE(ABORT, 'GoBD: Eine festgeschriebene Fahrt darf nicht geloescht werden.'); END;
                """);

            // This form has no WHEN clause, so every update of an audit row aborts without
            // exception, including a redacting one.
            yield return (
                "trg_AuditEintraege_Update",
                """
                CREATE TRIGGER "trg_AuditEintraege_Update" BEFORE UPDATE ON "AuditEintraege"
                BEGIN SELECT RAISE(ABORT, 'Das Aenderungsprotokoll ist unveraenderlich.'); END;
                """);

            // Stops the iterator here so that the Up statements below are never part of Down's
            // set.
            yield break;
        }

        // A document with Festgeschrieben = 1 can be deleted only when Loeschfreigaben holds
        // ('Belege', its Id); documents with 0 are never stopped by this trigger. Example:
        // deleting a fixed document with Id X aborts with the GoBD message unless the row
        // ('Belege', X) exists. The interpolated name resolves to
        // trg_Belege_Festschreibung_Delete, the same name as in the SQL.
        yield return (
            $"trg_{"Belege"}_Festschreibung_Delete",
            $"""
            CREATE TRIGGER "trg_Belege_Festschreibung_Delete" BEFORE DELETE ON "Belege"
            WHEN OLD."Festgeschrieben" = 1 AND {Frei("Belege", "OLD.\"Id\"")}
            BEGIN SELECT RAISE(ABORT, 'GoBD: Ein festgeschriebener Beleg darf nicht geloescht werden.'); END;
            """);

        // The approval is looked up under the parent: the key is 'Belege' with OLD.BelegId, so
        // approving a fixed document also releases its positions, and a position has no approval
        // of its own. If no Belege row matches OLD.BelegId, the subquery yields NULL. NULL = 1 is
        // not true, so the trigger does not fire and the delete goes through.
        yield return (
            $"trg_{"BelegPositionen"}_Delete",
            $"""
            CREATE TRIGGER "trg_BelegPositionen_Delete" BEFORE DELETE ON "BelegPositionen"
            WHEN (SELECT "Festgeschrieben" FROM "Belege" WHERE "Id" = OLD."BelegId") = 1 AND {Frei("Belege", "OLD.\"BelegId\"")}
            BEGIN SELECT RAISE(ABORT, 'GoBD: Positionen eines festgeschriebenen Belegs sind unveraenderlich.'); END;
            """);

        // Checks both sides of the update. OLD.BelegId catches edits to a position of a fixed
        // document, and NEW.BelegId catches moving a position into one. Example: changing BelegId
        // from an open document A to a fixed document B aborts because the second subquery returns
        // 1. Updates have no approval exemption. A BelegId without a matching document yields NULL
        // on that side, which does not abort.
        yield return (
            "trg_BelegPositionen_Update",
            """
            CREATE TRIGGER "trg_BelegPositionen_Update" BEFORE UPDATE ON "BelegPositionen"
            WHEN (SELECT "Festgeschrieben" FROM "Belege" WHERE "Id" = OLD."BelegId") = 1
              OR (SELECT "Festgeschrieben" FROM "Belege" WHERE "Id" = NEW."BelegId") = 1
            BEGIN SELECT RAISE(ABORT, 'GoBD: Positionen eines festgeschriebenen Belegs sind unveraenderlich.'); END;
            """);

        // Events with ManuellErfasst = 1 are never stopped. All other events can be deleted only
        // when their customer is approved, that is, when Loeschfreigaben holds ('Kunden',
        // OLD.KundeId). One customer approval therefore releases all of that customer's system
        // events at once.
        yield return (
            $"trg_{"Ereignisse"}_Delete",
            $"""
            CREATE TRIGGER "trg_Ereignisse_Delete" BEFORE DELETE ON "Ereignisse"
            WHEN OLD."ManuellErfasst" = 0 AND {Frei("Kunden", "OLD.\"KundeId\"")}
            BEGIN SELECT RAISE(ABORT, 'Systemereignisse der Kundenhistorie sind unveraenderlich.'); END;
            """);

        // Unlike Belege and Fahrten, every reminder is protected whatever its state, because the
        // WHEN clause consists of the approval lookup alone. A delete aborts unless ('Mahnungen',
        // Id) is listed.
        yield return (
            $"trg_{"Mahnungen"}_Delete",
            $"""
            CREATE TRIGGER "trg_Mahnungen_Delete" BEFORE DELETE ON "Mahnungen"
            WHEN {Frei("Mahnungen", "OLD.\"Id\"")}
            BEGIN SELECT RAISE(ABORT, 'GoBD: Eine Mahnung darf nicht geloescht werden.'); END;
            """);

        // Follows the Mahnungen pattern under the key 'Leistungsnachweise': there is no state
        // condition, and the row's own Id must be approved before it can be deleted.
        yield return (
            $"trg_{"Leistungsnachweise"}_Delete",
            $"""
            CREATE TRIGGER "trg_Leistungsnachweise_Delete" BEFORE DELETE ON "Leistungsnachweise"
            WHEN {Frei("Leistungsnachweise", "OLD.\"Id\"")}
            BEGIN SELECT RAISE(ABORT, 'GoBD: Ein Leistungsnachweis darf nicht geloescht werden.'); END;
            """);

        // Archive rows follow the same rule under the key 'Archivdateien'. The trigger guards only
        // the table row and does not read or write Dateiloeschungen.
        yield return (
            $"trg_{"Archivdateien"}_Delete",
            $"""
            CREATE TRIGGER "trg_Archivdateien_Delete" BEFORE DELETE ON "Archivdateien"
            WHEN {Frei("Archivdateien", "OLD.\"Id\"")}
            BEGIN SELECT RAISE(ABORT, 'GoBD: Archiveintraege duerfen nicht geloescht werden.'); END;
            """);

        // Has the same name as the Down form, so Up replaces it. A fixed trip becomes deletable
        // once ('Fahrten', Id) is listed, and trips with Festgeschrieben = 0 stay freely
        // deletable.
        yield return (
            $"trg_{"Fahrten"}_Delete",
            $"""
            CREATE TRIGGER "trg_Fahrten_Delete" BEFORE DELETE ON "Fahrten"
            WHEN OLD."Festgeschrieben" = 1 AND {Frei("Fahrten", "OLD.\"Id\"")}
            BEGIN SELECT RAISE(ABORT, 'GoBD: Eine festgeschriebene Fahrt darf nicht geloescht werden.'); END;
            """);

        // Schwärzen: Ein freigegebener Eintrag darf nur seine Werte und das Salz leeren und
        // GeschwaerztAm setzen; alles andere bleibt unveränderlich.
        yield return (
            $"trg_{"AuditEintraege"}_Update",
            $"""
            CREATE TRIGGER "trg_AuditEintraege_Update" BEFORE UPDATE ON "AuditEintraege"
            WHEN NOT ({Frei("Protokoll", "OLD.\"EntitaetId\"").Replace("NOT EXISTS", "EXISTS")}
              AND NEW."Id" = OLD."Id" AND NEW."Zeitpunkt" IS OLD."Zeitpunkt" AND NEW."Benutzer" IS OLD."Benutzer"
              AND NEW."Aktion" IS OLD."Aktion" AND NEW."EntitaetTyp" IS OLD."EntitaetTyp" AND NEW."EntitaetId" IS OLD."EntitaetId"
              AND NEW."VorgaengerHash" IS OLD."VorgaengerHash" AND NEW."Hash" IS OLD."Hash" AND NEW."Version" IS OLD."Version"
              AND NEW."InhaltHash" IS OLD."InhaltHash" AND NEW."AlteWerteJson" IS NULL AND NEW."NeueWerteJson" IS NULL
              AND NEW."Salz" IS NULL AND NEW."GeschwaerztAm" IS NOT NULL)
            BEGIN SELECT RAISE(ABORT, 'Das Aenderungsprotokoll ist unveraenderlich.'); END;
            """);
    }

    /// <summary>
    /// Reverses Up: the old table and trigger set come back first, then the new tables are dropped,
    /// then the new columns. Any rows in Loeschfreigaben and Dateiloeschungen and the values of the
    /// dropped columns are lost. DatenschutzLoeschungen comes back with only its KundeId key column
    /// and no rows.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Auf den Zustand der Datenschutz-Migration zurück.
        migrationBuilder.Sql(
            "CREATE TABLE IF NOT EXISTS \"DatenschutzLoeschungen\" (\"KundeId\" TEXT NOT NULL PRIMARY KEY);");

        // Uses the same drop-then-create step as Up for each pair of Trigger(neu: false). Only
        // names that this set yields are dropped and recreated here.
        foreach (var (trigger, sql) in Trigger(neu: false))
        {
            // IF EXISTS keeps the drop from failing for a name that is not present in the
            // database.
            migrationBuilder.Sql($"DROP TRIGGER IF EXISTS \"{trigger}\";");
            migrationBuilder.Sql(sql);
        }

        // Dropped after the trigger swap, so every approval row goes with the table.
        migrationBuilder.Sql("DROP TABLE IF EXISTS \"Loeschfreigaben\";");
        // Discards the listed paths. This statement affects only the table and not any file on
        // disk.
        migrationBuilder.Sql("DROP TABLE IF EXISTS \"Dateiloeschungen\";");

        // The blocking dates of every customer are lost here. Kunden carries no trigger in the
        // model below.
        migrationBuilder.DropColumn("GesperrtAm", "Kunden");
        migrationBuilder.DropColumn("GesperrtBis", "Kunden");
        // Redaction timestamps go with this column. Audit rows that were redacted under Up keep
        // their cleared JSON values, because Down writes nothing back into them.
        migrationBuilder.DropColumn("GeschwaerztAm", "AuditEintraege");
        // Content hashes and, on the next lines, salts and versions are removed. The Hash and
        // VorgaengerHash columns are not touched by Down.
        migrationBuilder.DropColumn("InhaltHash", "AuditEintraege");
        migrationBuilder.DropColumn("Salz", "AuditEintraege");
        migrationBuilder.DropColumn("Version", "AuditEintraege");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // Records the EF Core version stamped on this model. It does not change the schema.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

        // Time entries. Id is a Guid stored as TEXT, counts and amounts are long values in INTEGER
        // columns, and optional times are nullable TimeOnly values stored as TEXT.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("AnliegenId")
                    .HasColumnType("TEXT");

                b.Property<string>("Beschreibung")
                    .HasColumnType("TEXT");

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

                // Status is required and capped at 20 characters in the model. SQLite itself does
                // not enforce declared lengths, so the cap is a model rule and not a database
                // check.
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

                // TimerStartUtc is nullable, so an entry can exist without a running start time.
                b.Property<DateTime?>("TimerStartUtc")
                    .HasColumnType("TEXT");

                b.Property<TimeOnly?>("Von")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AnliegenId");

                b.HasIndex("RechnungId");

                b.HasIndex("Status");

                // Composite index on (KundeId, Datum). A b-tree index is used from its leading
                // column, so it serves lookups by customer alone or by customer and date, but not
                // by Datum alone.
                b.HasIndex("KundeId", "Datum");

                // No trigger is declared for Arbeitseintraege, so rows here are not guarded by any
                // delete or update trigger from this migration.
                b.ToTable("Arbeitseintraege");
            });

        // Service records. EintraegeJson is required text, and Von and Bis are dates stored as
        // TEXT.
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

                // Nummer is required, and the unique index below rejects a second row with the
                // same value.
                b.Property<string>("Nummer")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<string>("Ort")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("Stunden")
                    .HasColumnType("INTEGER");

                // UnterschriebenAm and Unterzeichner are both optional, so a record can be stored
                // unsigned.
                b.Property<DateTime?>("UnterschriebenAm")
                    .HasColumnType("TEXT");

                b.Property<string>("Unterzeichner")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("Von")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("KundeId");

                b.HasIndex("Nummer")
                    .IsUnique();

                // HasTrigger only records in the model that the table carries a trigger of that
                // name; the trigger itself comes from the raw SQL in Up. The delete trigger here
                // requires ('Leistungsnachweise', Id) in Loeschfreigaben before a row can be
                // deleted.
                b.ToTable("Leistungsnachweise", t =>
                    {
                        t.HasTrigger("trg_Leistungsnachweise_Delete");

                        t.HasTrigger("trg_Leistungsnachweise_Update");
                    });
            });

        // Bank transactions. Hash is required and uniquely indexed, so inserting a second row with
        // the same Hash is rejected by the database.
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

                // Iban and Konto are optional and capped at 34 characters in the model.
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

                b.Property<DateOnly?>("Valuta")
                    .HasColumnType("TEXT");

                b.Property<string>("Verwendungszweck")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Waehrung")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // BelegId, BuchungId and ZahlungId are nullable Guids, and no foreign key is
                // declared for them in this model.
                b.Property<Guid?>("ZahlungId")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("Buchungsdatum");

                b.HasIndex("Hash")
                    .IsUnique();

                b.HasIndex("Status");

                b.HasIndex("ZahlungId");

                b.ToTable("Bankumsaetze");
            });

        // Base rates. The unique index on GueltigAb allows at most one rate row per start date.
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

                b.ToTable("Basiszinsen");
            });

        // Documents. Festgeschrieben is a bool stored as INTEGER 0 or 1, and it is the column that
        // the Belege and BelegPositionen triggers compare with 1.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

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

                // Once this is 1, deleting the row or its positions needs an approval row in
                // Loeschfreigaben under the key 'Belege', and updating its positions aborts.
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

                b.Property<long>("Nachlass")
                    .HasColumnType("INTEGER");

                b.Property<string>("Nummer")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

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

                // The three sums are long values in INTEGER columns, with no check tying them to
                // the positions.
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

                // The recipient address is a required complex value stored in this same table as
                // the six Empfaenger_* columns, each of them required. Land is capped at 2
                // characters.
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

                // Nummer is unique only where it is set. The filter lets any number of rows have a
                // NULL Nummer, while two rows with the same non-null Nummer are rejected.
                b.HasIndex("Nummer")
                    .IsUnique()
                    .HasFilter("Nummer IS NOT NULL");

                b.HasIndex("QuellBelegId");

                b.HasIndex("KundeId", "Belegdatum");

                // The (Typ, Status) index serves queries that filter on Typ, or on Typ and Status
                // together.
                b.HasIndex("Typ", "Status");

                // Declares two trigger names for Belege; the delete one matches the name that Up
                // creates.
                b.ToTable("Belege", t =>
                    {
                        t.HasTrigger("trg_Belege_Festschreibung_Delete");

                        t.HasTrigger("trg_Belege_Festschreibung_Update");
                    });
            });

        // Document positions. BelegId is required and points to the parent Beleg, whose
        // Festgeschrieben flag the position triggers read.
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

                // UstKategorie is required and capped at 4 characters in the model.
                b.Property<string>("UstKategorie")
                    .IsRequired()
                    .HasMaxLength(4)
                    .HasColumnType("TEXT");

                b.Property<long>("UstSatz")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // The (BelegId, Reihenfolge) index serves reading a document's positions in
                // Reihenfolge order.
                b.HasIndex("BelegId", "Reihenfolge");

                // Declares delete, insert and update trigger names. Up replaces the delete and
                // update triggers, and the update trigger checks both the old and the new parent
                // document.
                b.ToTable("BelegPositionen", t =>
                    {
                        t.HasTrigger("trg_BelegPositionen_Delete");

                        t.HasTrigger("trg_BelegPositionen_Insert");

                        t.HasTrigger("trg_BelegPositionen_Update");
                    });
            });

        // Reminders reference both a customer (KundeId) and a document (RechnungId), each through
        // a Restrict foreign key declared below. They also carry the same six-column Empfaenger
        // address as Beleg.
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

                // The (RechnungId, Stufe) index is not unique, so two reminders with the same
                // Stufe for one document are not prevented by it.
                b.HasIndex("RechnungId", "Stufe");

                // The delete trigger has only the approval condition, so every reminder needs
                // ('Mahnungen', Id) listed before it can be deleted.
                b.ToTable("Mahnungen", t =>
                    {
                        t.HasTrigger("trg_Mahnungen_Delete");

                        t.HasTrigger("trg_Mahnungen_Update");
                    });
            });

        // Number ranges. The unique index on Schluessel means each key maps to exactly one row,
        // and no trigger is declared for this table.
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

                b.ToTable("Nummernkreise");
            });

        // Recurring invoices. PositionenJson is required text, and the (Aktiv, NaechstesDatum)
        // index serves finding active rows by their next date.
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

                b.HasIndex("Aktiv", "NaechstesDatum");

                b.ToTable("WiederkehrendeRechnungen");
            });

        // Payments. BelegId is required and cascades from Beleg through the relationship below;
        // Art is capped at 20 characters.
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

                b.ToTable("Zahlungen");
            });

        // Trips. Festgeschrieben here is the flag that trg_Fahrten_Delete tests. KundeId and
        // ArbeitseintragId are nullable, and no foreign key is declared for them in this model.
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

                // A trip with 1 here can be deleted only when ('Fahrten', Id) is listed in
                // Loeschfreigaben.
                b.Property<bool>("Festgeschrieben")
                    .HasColumnType("INTEGER");

                b.Property<DateTime?>("FestgeschriebenAm")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("GeaendertAm")
                    .HasColumnType("TEXT");

                b.Property<long>("Kilometer")
                    .HasColumnType("INTEGER");

                // KmStart and KmEnde are optional, while Kilometer is always present.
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

                b.HasIndex("FahrzeugId", "Datum");

                // The delete trigger name matches the one Up recreates with the approval lookup.
                b.ToTable("Fahrten", t =>
                    {
                        t.HasTrigger("trg_Fahrten_Delete");

                        t.HasTrigger("trg_Fahrten_Update");
                    });
            });

        // Vehicles. Archiviert is a bool flag, and Kennzeichen is optional and capped at 20
        // characters.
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

                b.ToTable("Fahrzeuge");
            });

        // Bookings. Nummer is required and unique, and Storniert and StornoGrund are stored on the
        // row itself.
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

                // Infotext is optional and capped at 150 characters in the model.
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

                b.Property<int?>("Zugehoerigkeitsjahr")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("Belegdatum");

                b.HasIndex("BezahltAm");

                b.HasIndex("Nummer")
                    .IsUnique();

                b.ToTable("Buchungen");
            });

        // Catalogue items. No index exists besides the key, so Nummer is not unique in the
        // database.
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

        // Customer history events. ManuellErfasst is the column that trg_Ereignisse_Delete tests,
        // and KundeId is the id that trigger looks up under the key 'Kunden'.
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

                // 0 marks an event that can be deleted only after its customer has been approved;
                // 1 marks an event that can be deleted freely.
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

        // Customers. Kundennummer is unique, and no trigger is declared for Kunden.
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

                // GesperrtAm and GesperrtBis are the two nullable columns that Up adds to this
                // table.
                b.Property<DateTime?>("GesperrtAm")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("GesperrtBis")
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

                // Kundennummer is unique, while BisherigeKundennummer has no index.
                b.HasIndex("Kundennummer")
                    .IsUnique();

                b.ToTable("Kunden");
            });

        // Requests. Nummer is unique, and the (KundeId, EingangAm) index serves lookups by
        // customer and by customer and date.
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

                b.ToTable("Anliegen");
            });

        // A licence state row with an optional Code capped at 1000 characters and two date columns
        // stored as TEXT.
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

                b.Property<DateOnly>("Testbeginn")
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("ZuletztGesehen")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Lizenzstand");
            });

        // Company settings held in one wide row per profile. Among the SMTP settings, SmtpPasswort
        // is the only string that is not required.
        modelBuilder.Entity("Gewerbe.Core.Profil.Firmenprofil", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                // Akzentfarbe is required and capped at 9 characters in the model.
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

                b.Property<int>("ZeittaktMinuten")
                    .HasColumnType("INTEGER");

                b.Property<bool>("ZugferdStandard")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.ToTable("Firmenprofile");
            });

        // Archive entries. RelativerPfad is unique, and deleting a row needs ('Archivdateien', Id)
        // in Loeschfreigaben. AufbewahrenBis is a date column that no trigger here compares.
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

                // Sha256 is required and capped at 64 characters in the model.
                b.Property<string>("Sha256")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("RelativerPfad")
                    .IsUnique();

                b.HasIndex("BezugTyp", "BezugId");

                b.ToTable("Archivdateien", t =>
                    {
                        t.HasTrigger("trg_Archivdateien_Delete");

                        t.HasTrigger("trg_Archivdateien_Update");
                    });
            });

        // Audit entries. The trigger on this table allows only redacting updates, and only for
        // entities approved under the key 'Protokoll'.
        modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
            {
                // ValueGeneratedOnAdd on an INTEGER key lets SQLite assign the id on insert. The
                // redaction trigger requires NEW.Id = OLD.Id.
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Aktion")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // AlteWerteJson and NeueWerteJson are nullable, which lets a redacting update set
                // both to NULL as the trigger demands.
                b.Property<string>("AlteWerteJson")
                    .HasColumnType("TEXT");

                b.Property<string>("Benutzer")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // EntitaetId is the value the redaction trigger looks up in Loeschfreigaben under
                // the key 'Protokoll'.
                b.Property<string>("EntitaetId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EntitaetTyp")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("GeschwaerztAm")
                    .HasColumnType("TEXT");

                // Hash and VorgaengerHash are required and must keep their values in a redacting
                // update, because the trigger compares both with IS.
                b.Property<string>("Hash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string>("InhaltHash")
                    .HasColumnType("TEXT");

                b.Property<string>("NeueWerteJson")
                    .HasColumnType("TEXT");

                // Salz must become NULL in a redacting update, and GeschwaerztAm must become
                // non-null.
                b.Property<string>("Salz")
                    .HasColumnType("TEXT");

                // Version is required, and existing rows received 1 from the default set in Up.
                b.Property<int>("Version")
                    .HasColumnType("INTEGER");

                b.Property<string>("VorgaengerHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("Zeitpunkt")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // The (EntitaetTyp, EntitaetId) index serves lookups of one entity's entries,
                // while the redaction approval is keyed by EntitaetId alone.
                b.HasIndex("EntitaetTyp", "EntitaetId");

                // Declares delete and update trigger names; Up replaces the update trigger with
                // the redaction rule.
                b.ToTable("AuditEintraege", t =>
                    {
                        t.HasTrigger("trg_AuditEintraege_Delete");

                        t.HasTrigger("trg_AuditEintraege_Update");
                    });
            });

        // Appointments. Regel and Ort are capped at 200 characters, and the (Erledigt, Datum)
        // index serves listing open or finished appointments by date.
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

                b.HasIndex("Erledigt", "Datum");

                b.ToTable("Termine");
            });

        // Relationships follow once all entities are defined. Every Kunde reference in this
        // section uses Restrict, so deleting a customer that still has such rows is refused by the
        // foreign key.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Restrict here as well: a customer with service records cannot be deleted while they
        // exist.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Leistungsnachweis", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Documents reference their customer with Restrict, so the customer row has to outlive its
        // documents.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Cascade means that removing a Beleg also removes its positions.
        modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
            {
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany("Positionen")
                    .HasForeignKey("BelegId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        // Reminders keep both their customer and their document in place through Restrict.
        modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // A Beleg referenced by a Mahnung through RechnungId cannot be deleted while that
                // reminder exists.
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany()
                    .HasForeignKey("RechnungId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // A recurring invoice blocks the deletion of its customer through Restrict.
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
                // Cascade means that removing a Beleg also removes its payments.
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany("Zahlungen")
                    .HasForeignKey("BelegId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        // Events reference their customer with Restrict, alongside the approval lookup under
        // 'Kunden' in their delete trigger.
        modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Requests reference their customer with Restrict.
        modelBuilder.Entity("Gewerbe.Core.Kundenanliegen.Anliegen", b =>
            {
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        // Positionen and Zahlungen are the collection navigations on Beleg that the two Cascade
        // relationships above are bound to.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.Navigation("Positionen");

                b.Navigation("Zahlungen");
            });
#pragma warning restore 612, 618
    }
}
