/*
 * Adds eleven SQLite triggers that make protected rows read-only in the database itself, and can
 * drop them again. Up builds each CREATE TRIGGER from the trigger-name constants as a BEFORE
 * trigger whose RAISE(ABORT) rejects the statement. The update check for finalized documents is
 * assembled from GeschuetzteBelegSpalten; items check their document's Festgeschrieben flag, and
 * customer-history events check their own ManuellErfasst flag. Down drops the same eleven names
 * with IF EXISTS. BuildTargetModel describes the EF Core model after this migration, and its
 * HasTrigger entries repeat the trigger names as literals, so those literals and the constants
 * must stay identical.
 */
#pragma warning disable CA1861 // Inline collections, generierter Migrationscode
#pragma warning disable IDE0028 // Dictionary-Initialisierung, generierter Migrationscode

using System;
using System.Linq;
using Gewerbe.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen;

/// <summary>
/// GoBD-Härtung der Datenbankschicht: Die Datenbank lässt festgeschriebene Belege, das
/// Änderungsprotokoll, automatisch erfasste Ereignisse und Archiveinträge nicht mehr verändern
/// oder löschen – unabhängig davon, welcher Programmteil den Zugriff versucht hat.
/// </summary>
[DbContext(typeof(GewerbeDbContext))]
[Migration("20261128162615_GoBDSchutz")]
public class GoBDSchutz : Migration
{
    /// <summary>
    /// Up creates a trigger under each of these names and Down drops it by the same name. If a
    /// constant is renamed after the migration has been applied, Down drops a name that does not
    /// exist, which IF EXISTS accepts without error, and the old trigger stays active.
    /// </summary>
    private const string BelegFestschreibungUpdate = "trg_Belege_Festschreibung_Update";
    private const string BelegFestschreibungDelete = "trg_Belege_Festschreibung_Delete";
    /// <summary>
    /// BelegPositionen gets one trigger per write event because INSERT exposes only the NEW row and
    /// DELETE only the OLD row, so each event reads BelegId through a different alias.
    /// </summary>
    private const string PositionInsert = "trg_BelegPositionen_Insert";
    private const string PositionUpdate = "trg_BelegPositionen_Update";
    private const string PositionDelete = "trg_BelegPositionen_Delete";
    /// <summary>
    /// These audit-log triggers have no condition, unlike the document and event triggers, so the
    /// row's content never matters.
    /// </summary>
    private const string AuditAenderung = "trg_AuditEintraege_Update";
    private const string AuditLoeschung = "trg_AuditEintraege_Delete";
    /// <summary>
    /// These event triggers depend only on the row's own ManuellErfasst value, not on any other
    /// table.
    /// </summary>
    private const string EreignisAenderung = "trg_Ereignisse_Update";
    private const string EreignisLoeschung = "trg_Ereignisse_Delete";
    /// <summary>
    /// These archive triggers have no condition either, so every archive row is locked from the
    /// moment it is inserted.
    /// </summary>
    private const string ArchivAenderung = "trg_Archivdateien_Update";
    private const string ArchivLoeschung = "trg_Archivdateien_Delete";

    /// <summary>
    /// Inhaltliche Spalten eines Belegs (ohne Id, Status und Verwaltungsspalten): jede Änderung an
    /// ihnen eines festgeschriebenen Belegs wird vom Trigger abgewiesen.
    /// </summary>
    internal static readonly string[] GeschuetzteBelegSpalten =
    [
        "Festgeschrieben", "Nummer", "Typ", "KundeId", "Belegdatum",
        "LeistungVon", "LeistungBis", "FaelligAm", "GueltigBis", "Betreff", "KundenReferenz",
        "Einleitung", "Schlusstext", "IstKleinunternehmer", "Steuerhinweis",
        "SummeNetto", "SummeSteuer", "SummeBrutto", "FestgeschriebenAm", "QuellBelegId",
        "AbsenderJson",
        "Empfaenger_Zeile1", "Empfaenger_Zeile2", "Empfaenger_Strasse",
        "Empfaenger_Plz", "Empfaenger_Ort", "Empfaenger_Land",
    ];

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Builds one null-safe comparison per protected column and joins them with OR. For
        // example, the first two entries give NEW."Festgeschrieben" IS NOT OLD."Festgeschrieben"
        // OR NEW."Nummer" IS NOT OLD."Nummer". IS NOT is used because a change from NULL to 'R-1'
        // yields true, whereas <> would yield NULL and the WHEN clause would not fire. The column
        // list must not be empty, because the trigger would otherwise end with "AND ()", and no
        // name may contain a double quote.
        string aenderungPruefung = string.Join(" OR ",
            GeschuetzteBelegSpalten.Select(s => $"NEW.\"{s}\" IS NOT OLD.\"{s}\""));

        // --- Belege: festgeschriebene sind unveränderlich und unlöschbar ---
        migrationBuilder.Sql($@"CREATE TRIGGER ""{BelegFestschreibungUpdate}"" BEFORE UPDATE ON ""Belege""
WHEN OLD.""Festgeschrieben"" = 1 AND ({aenderungPruefung})
BEGIN SELECT RAISE(ABORT, 'GoBD: Ein festgeschriebener Beleg darf nicht geaendert werden.'); END;");
        // Only OLD.Festgeschrieben is tested here, so a finalized row cannot be deleted at all,
        // while rows with the flag at 0 delete freely. Because Festgeschrieben is itself a
        // protected column, an update from 1 back to 0 is aborted by the update trigger. An update
        // from 0 to 1 passes, and any content changes made in the same statement pass with it,
        // since OLD still holds 0. Columns left out of the list, such as Status, StorniertDurchId
        // and GeaendertAm, stay writable after finalization.
        migrationBuilder.Sql($@"CREATE TRIGGER ""{BelegFestschreibungDelete}"" BEFORE DELETE ON ""Belege""
WHEN OLD.""Festgeschrieben"" = 1
BEGIN SELECT RAISE(ABORT, 'GoBD: Ein festgeschriebener Beleg darf nicht geloescht werden.'); END;");

        // --- Belegpositionen folgen dem Status ihres Belegs (fachliche Festschreibung) ---
        foreach ((string Name, string Tabelle, string Zeile) in new[]
        {
            (PositionInsert, "INSERT", "NEW"),
            (PositionUpdate, "UPDATE", "OLD"),
            (PositionDelete, "DELETE", "OLD"),
        })
        {
            // The subquery reads the flag of the item's document. NEW.BelegId is used on insert,
            // and OLD.BelegId on update and delete, so an update checks the document the row
            // belonged to before the change. If no document has that Id, the subquery yields NULL,
            // NULL = 1 is not true, and the write goes through. Inserting an item for a document
            // already stored with Festgeschrieben = 1 aborts, so items must be in the database
            // before the flag is set to 1.
            migrationBuilder.Sql($@"CREATE TRIGGER ""{Name}"" BEFORE {Tabelle} ON ""BelegPositionen""
WHEN (SELECT ""Festgeschrieben"" FROM ""Belege"" WHERE ""Id"" = {Zeile}.""BelegId"") = 1
BEGIN SELECT RAISE(ABORT, 'GoBD: Positionen eines festgeschriebenen Belegs sind unveraenderlich.'); END;");
        }

        // --- Änderungsprotokoll: nie wieder änderbar, nie löschbar ---
        migrationBuilder.Sql($@"CREATE TRIGGER ""{AuditAenderung}"" BEFORE UPDATE ON ""AuditEintraege""
BEGIN SELECT RAISE(ABORT, 'Das Aenderungsprotokoll ist unveraenderlich.'); END;");
        // With no WHEN clause, every UPDATE and DELETE on AuditEintraege aborts whatever the row
        // holds. INSERT has no trigger, so new entries can still be written but existing ones
        // never change.
        migrationBuilder.Sql($@"CREATE TRIGGER ""{AuditLoeschung}"" BEFORE DELETE ON ""AuditEintraege""
BEGIN SELECT RAISE(ABORT, 'Das Aenderungsprotokoll ist unveraenderlich.'); END;");

        // --- Kundenhistorie: automatisch erfasste Ereignisse sind unveränderlich ---
        migrationBuilder.Sql($@"CREATE TRIGGER ""{EreignisAenderung}"" BEFORE UPDATE ON ""Ereignisse""
WHEN OLD.""ManuellErfasst"" = 0
BEGIN SELECT RAISE(ABORT, 'Systemereignisse der Kundenhistorie sind unveraenderlich.'); END;");
        // Only rows stored with ManuellErfasst = 0 are guarded, and manually entered events stay
        // editable and deletable. Because the test reads OLD, changing the flag from 0 to 1 is
        // itself an update of a guarded row and aborts. Changing it from 1 to 0 is allowed, and
        // from then on the row is locked.
        migrationBuilder.Sql($@"CREATE TRIGGER ""{EreignisLoeschung}"" BEFORE DELETE ON ""Ereignisse""
WHEN OLD.""ManuellErfasst"" = 0
BEGIN SELECT RAISE(ABORT, 'Systemereignisse der Kundenhistorie sind unveraenderlich.'); END;");

        // --- Archiv: jeder geführte Nachweis bleibt unverändert vorhanden ---
        migrationBuilder.Sql($@"CREATE TRIGGER ""{ArchivAenderung}"" BEFORE UPDATE ON ""Archivdateien""
BEGIN SELECT RAISE(ABORT, 'GoBD: Archiveintraege sind unveraenderlich.'); END;");
        // Every UPDATE and DELETE on Archivdateien aborts. The trigger does not read
        // AufbewahrenBis, so the date stored there has no effect on whether a delete is refused.
        migrationBuilder.Sql($@"CREATE TRIGGER ""{ArchivLoeschung}"" BEFORE DELETE ON ""Archivdateien""
BEGIN SELECT RAISE(ABORT, 'GoBD: Archiveintraege duerfen nicht geloescht werden.'); END;");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Lists the same eleven constants that Up uses, so a full revert removes every protection.
        // The drop order is irrelevant because none of the triggers depends on another.
        foreach (string trigger in new[]
        {
            BelegFestschreibungUpdate, BelegFestschreibungDelete,
            PositionInsert, PositionUpdate, PositionDelete,
            AuditAenderung, AuditLoeschung,
            EreignisAenderung, EreignisLoeschung,
            ArchivAenderung, ArchivLoeschung,
        })
        {
            // IF EXISTS lets the revert run even when some triggers are already missing, instead
            // of failing partway and leaving the others in place.
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS """ + trigger + @""";");
        }
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // Describes the whole EF Core model as it stands after this migration, which EF Core uses
        // as the starting point for the next model comparison. This method doesn't change the
        // database; only Up and Down run SQL.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.15");

        // Entity types are named by strings here, so this description does not depend on the CLR
        // classes.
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

                b.Property<string>("Einleitung")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("ErstelltAm")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("FaelligAm")
                    .HasColumnType("TEXT");

                // Stored as INTEGER, so true and false are held as 1 and 0, the values the
                // triggers compare with.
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

                // Nullable and limited to 40 characters. As a protected column, it cannot change
                // once the document is finalized.
                b.Property<string>("Nummer")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<Guid?>("QuellBelegId")
                    .HasColumnType("TEXT");

                b.Property<string>("Schlusstext")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Status is not in GeschuetzteBelegSpalten, so it can still be changed on a
                // finalized document without the update trigger firing.
                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("Steuerhinweis")
                    .HasColumnType("TEXT");

                // Not protected, so a finalized document can still have this reference set later.
                b.Property<Guid?>("StorniertDurchId")
                    .HasColumnType("TEXT");

                // The three totals are stored as whole numbers in INTEGER columns, and all three
                // are in the protected list.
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

                // The address is a complex property mapped into the Belege table itself. Its
                // HasColumnName values are the Empfaenger_ names listed in
                // GeschuetzteBelegSpalten, so renaming a column here without updating that list
                // would leave the new column outside the check.
                b.ComplexProperty(typeof(System.Collections.Generic.Dictionary<string, object>), "Empfaenger", "Gewerbe.Core.Belege.Beleg.Empfaenger#Anschrift", b1 =>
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

                // The filter exempts NULL, so any number of documents may have no Nummer, while
                // every non-null Nummer must be unique.
                b.HasIndex("Nummer")
                    .IsUnique()
                    .HasFilter("Nummer IS NOT NULL");

                b.HasIndex("QuellBelegId");

                b.HasIndex("KundeId", "Belegdatum");

                b.HasIndex("Typ", "Status");

                // Records in the model that the Belege table has these triggers. The strings must
                // equal the constants used in Up so that the model and the database name the same
                // triggers.
                b.ToTable("Belege", t =>
                    {
                        t.HasTrigger("trg_Belege_Festschreibung_Delete");

                        t.HasTrigger("trg_Belege_Festschreibung_Update");
                    });
            });

        modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                // ArtikelId is a plain nullable column. No relationship to Artikel is configured
                // for it in this model, so deleting an article doesn't touch the items that hold
                // its Id.
                b.Property<Guid?>("ArtikelId")
                    .HasColumnType("TEXT");

                // The column every BelegPositionen trigger uses to look up the document's
                // Festgeschrieben flag.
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

                b.HasIndex("BelegId", "Reihenfolge");

                // All three item triggers are registered here, matching the three events created
                // in Up.
                b.ToTable("BelegPositionen", t =>
                    {
                        t.HasTrigger("trg_BelegPositionen_Delete");

                        t.HasTrigger("trg_BelegPositionen_Insert");

                        t.HasTrigger("trg_BelegPositionen_Update");
                    });
            });

        // Nummernkreise carries no triggers and stays fully writable under this migration.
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

                // Each Schluessel may occur only once.
                b.HasIndex("Schluessel")
                    .IsUnique();

                b.ToTable("Nummernkreise", (string)null);
            });

        // Zahlungen has no trigger, so payments can be added to or removed from a finalized
        // document.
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

        // Articles are not protected by this migration and can be changed or deleted freely.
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

                // The flag the event triggers read: rows stored with 0 are locked, rows stored
                // with 1 stay editable.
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

                // Only the update and delete triggers are registered, because Up creates no insert
                // trigger for Ereignisse.
                b.ToTable("Ereignisse", t =>
                    {
                        t.HasTrigger("trg_Ereignisse_Delete");

                        t.HasTrigger("trg_Ereignisse_Update");
                    });
            });

        // Customers carry no triggers. Documents and events reference them through Restrict
        // relationships, configured further down.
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

                // Kundennummer must be unique across all customers, archived ones included,
                // because the index has no filter.
                b.HasIndex("Kundennummer")
                    .IsUnique();

                b.ToTable("Kunden", (string)null);
            });

        // The company profile is outside this migration's protections. Values that a document
        // needs later are protected only once they are held in that document's own columns, such
        // as AbsenderJson.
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

                b.Property<string>("Gewerbeamt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Handelsregister")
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

                b.Property<string>("Rechtsform")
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

                // Stored for each archive entry, but not consulted by any trigger in this
                // migration.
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

                // Limited to 64 characters, which is the length of a SHA-256 digest written as
                // hexadecimal.
                b.Property<string>("Sha256")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // The unique index prevents two archive rows from referring to the same relative
                // path, and the triggers keep the path from being rewritten later.
                b.HasIndex("RelativerPfad")
                    .IsUnique();

                b.HasIndex("BezugTyp", "BezugId");

                b.ToTable("Archivdateien", t =>
                    {
                        t.HasTrigger("trg_Archivdateien_Delete");

                        t.HasTrigger("trg_Archivdateien_Update");
                    });
            });

        modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
            {
                // The key is generated by the database on insert. Because the audit triggers
                // reject updates and deletes, an Id, once assigned, keeps its row for good.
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

                // Both hash columns hold 64 characters. Since no audit row can be updated, the
                // values written at insert are the ones that remain stored.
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

        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                // Restrict means deleting a customer never removes its documents; the delete is
                // refused while documents still reference that customer.
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
            {
                // Cascade removes a document's items along with it. For a finalized document, the
                // document's own delete trigger aborts first. For an open one, each item delete
                // finds the flag at 0 and goes through.
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany("Positionen")
                    .HasForeignKey("BelegId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
            {
                // Payments are removed with their document. That can only happen for a document
                // that is not finalized, because the delete trigger refuses the rest.
                b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                    .WithMany("Zahlungen")
                    .HasForeignKey("BelegId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
            {
                // Restrict here as well: while events reference a customer, the customer cannot be
                // deleted. Events recorded automatically cannot be deleted either, so such a
                // customer stays in the table.
                b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                    .WithMany()
                    .HasForeignKey("KundeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });
        // The names Positionen and Zahlungen must match the WithMany names used in the
        // relationships above.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
            {
                b.Navigation("Positionen");

                b.Navigation("Zahlungen");
            });
#pragma warning restore 612, 618
    }
}
