/*
 * Adds e-mail sending settings and four message templates as columns of the Firmenprofile table,
 * and fills the templates into every profile row that already exists. Up first adds thirteen
 * columns. Every non-nullable column comes with a default so existing rows can take it. Only then
 * does Up run one UPDATE that writes the Abschlag and Nachweis subject and body templates, each
 * turned into an SQL string literal by Text. Down drops the same thirteen columns, and any values
 * stored in them go with them. BuildTargetModel records the full entity model as it stands once
 * this migration is applied, which EF Core reads as this migration's target state.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Gewerbe.Data.Migrationen;

/// <summary>
/// Erweiterung von <see cref="Gewerbe.Core.Profil.Firmenprofil"/>:
/// Spalten für den E-Mail-Versand aus dem Programm – Versandweg, SMTP-Postfach (Server,
/// Port, Sicherheit, Benutzer, Passwort, Absendername/‑adresse, Kopie-an-mich) sowie
/// Mailtexte und -betreffs für Abschlagsrechnung und Leistungsnachweis.
///
/// Bestehende Datensätze erhalten per <c>migrationBuilder.Sql</c>-Update Standardvorlagen
/// für die neuen Betreffs und Texte; andere Profilfelder behalten ihre Werte.
/// </summary>
[DbContext(typeof(GewerbeDbContext))]
[Migration("20261129052226_EmailVersand")]
public class EmailVersand : Migration
{
    /// <summary>
    /// Setzt einen Wert als SQL-Zeichenkettenliteral; einfache Anführungszeichen werden verdoppelt.
    /// </summary>
    private static string Text(string wert) => "'" + wert.Replace("'", "''") + "'";

    /// <summary>
    /// The order inside Up is required. The UPDATE at the end names the four template columns, so
    /// it can only run after their AddColumn calls; placed first, SQLite would reject it for
    /// unknown columns. The AddColumn calls themselves are independent of each other, and their
    /// order only affects where the columns sit in the table.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQLite only allows ALTER TABLE ADD COLUMN for a NOT NULL column when a non-null default
        // is given, so every column here declared with nullable false carries a defaultValue. For
        // the four template columns the empty string is a placeholder. The final UPDATE replaces
        // it in the rows present at migration time.
        migrationBuilder.AddColumn<string>(
            name: "EmailBetreffAbschlag",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // A row inserted later with no value for this column gets the empty default from the
        // column definition, not the template. Only rows that exist when the UPDATE runs receive
        // the template text.
        migrationBuilder.AddColumn<string>(
            name: "EmailBetreffNachweis",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // Body templates span several lines. They are stored as TEXT with no declared length, so
        // line breaks and long texts need no schema change.
        migrationBuilder.AddColumn<string>(
            name: "EmailTextAbschlag",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // With this column the Abschlag and Nachweis kinds each have a subject and body pair. The
        // target model below also lists such pairs for Angebot, Auftrag, Mahnung and Rechnung;
        // this migration neither adds nor changes those.
        migrationBuilder.AddColumn<string>(
            name: "EmailTextNachweis",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // Every existing profile starts with "Outlook" as the sending path, since the default
        // fills all current rows. The maxLength of 20 is recorded for EF Core, but SQLite does not
        // enforce declared lengths on TEXT columns. A longer value written to the database is
        // therefore stored as is.
        migrationBuilder.AddColumn<string>(
            name: "EmailVersandweg",
            table: "Firmenprofile",
            type: "TEXT",
            maxLength: 20,
            nullable: false,
            defaultValue: "Outlook");

        // Sender address and name start empty. Nothing in this migration copies the profile's
        // existing Email or Firmenname values into them, so they hold the empty string until
        // something writes them.
        migrationBuilder.AddColumn<string>(
            name: "SmtpAbsenderAdresse",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // Like the address column above, this column is required but gets no value of its own. The
        // empty string is what a reader of an existing row sees after the migration.
        migrationBuilder.AddColumn<string>(
            name: "SmtpAbsenderName",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // The SMTP user name also starts empty. A non-empty value is never set here, so code
        // reading these settings must cope with the empty string.
        migrationBuilder.AddColumn<string>(
            name: "SmtpBenutzer",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // A bool is stored as INTEGER in SQLite, so the default true is written as 1. Every
        // existing profile therefore starts with the copy-to-self option switched on, whatever its
        // other settings are.
        migrationBuilder.AddColumn<bool>(
            name: "SmtpKopieAnMich",
            table: "Firmenprofile",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        // This is the only one of the thirteen new columns declared nullable, so it needs no
        // default and existing rows get NULL. NULL and the empty string stay distinct values in
        // this column, unlike the other new text columns, which can never be NULL.
        migrationBuilder.AddColumn<string>(
            name: "SmtpPasswort",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: true);

        // The port is an int stored as INTEGER, and 587 is the standard port for mail submission.
        // Existing profiles take that number even though SmtpServer is still empty. The port alone
        // therefore says nothing about whether SMTP has been set up.
        migrationBuilder.AddColumn<int>(
            name: "SmtpPort",
            table: "Firmenprofile",
            type: "INTEGER",
            nullable: false,
            defaultValue: 587);

        // The server name starts empty. Together with the empty user and the NULL password,
        // existing profiles end up with no usable SMTP mailbox after the migration, only with the
        // defaults shown here.
        migrationBuilder.AddColumn<string>(
            name: "SmtpServer",
            table: "Firmenprofile",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // The security mode is free text; the schema holds no list of allowed values, so the
        // values the application understands are the only check. "Automatisch" is 11 characters,
        // within the declared maximum of 20, which SQLite does not enforce anyway.
        migrationBuilder.AddColumn<string>(
            name: "SmtpSicherheit",
            table: "Firmenprofile",
            type: "TEXT",
            maxLength: 20,
            nullable: false,
            defaultValue: "Automatisch");

        // The UPDATE has no WHERE clause, so it writes the same four templates into every row of
        // Firmenprofile and leaves all other columns as they are; on an empty table it changes
        // nothing. Each C# "\n" becomes a real line break inside the SQL literal, which SQLite
        // accepts, while "\r\n  " only lays out the statement. Text wraps a value in single quotes
        // and doubles any quote inside, e.g. Text("it's") gives 'it''s'; these templates contain
        // no quote, so they pass unchanged. Placeholders such as {Nummer} are stored verbatim,
        // braces included.
        migrationBuilder.Sql(
            "UPDATE \"Firmenprofile\" SET\r\n  " +
            "\"EmailBetreffAbschlag\" = " + Text("{Belegart} {Nummer}") + ",\r\n  " +
            "\"EmailTextAbschlag\" = " + Text("{Anrede}\n\nim Anhang erhalten Sie die {Belegart} {Nummer} zum Auftrag {Auftrag} über {Betrag}, zahlbar bis {Faellig}.\n\nDie gestellten Abschläge werden mit der Schlussrechnung verrechnet.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}") + ",\r\n  " +
            "\"EmailBetreffNachweis\" = " + Text("Leistungsnachweis {Nummer}") + ",\r\n  " +
            "\"EmailTextNachweis\" = " + Text("{Anrede}\n\nim Anhang erhalten Sie den Leistungsnachweis {Nummer} für {Zeitraum}.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}") + ";");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down removes exactly the thirteen columns Up added, and nothing else is needed to undo
        // the UPDATE, because the templates it wrote live only in these columns. Any SMTP settings
        // or edited templates saved in the meantime are lost. Running Up again restores the
        // defaults and the stock templates, not the earlier values.
        migrationBuilder.DropColumn(
            name: "EmailBetreffAbschlag",
            table: "Firmenprofile");

        // Dropping the columns one at a time mirrors the AddColumn calls. Their order does not
        // matter here, since no column in this set depends on another.
        migrationBuilder.DropColumn(
            name: "EmailBetreffNachweis",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "EmailTextAbschlag",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "EmailTextNachweis",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "EmailVersandweg",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "SmtpAbsenderAdresse",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "SmtpAbsenderName",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "SmtpBenutzer",
            table: "Firmenprofile");

        // This drops the copy-to-self flag; after a Down, the Firmenprofile rows keep only the
        // columns they had before this migration.
        migrationBuilder.DropColumn(
            name: "SmtpKopieAnMich",
            table: "Firmenprofile");

        // The password column is dropped like the rest, taking any stored value with it. The
        // column's nullability plays no role when it is removed.
        migrationBuilder.DropColumn(
            name: "SmtpPasswort",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "SmtpPort",
            table: "Firmenprofile");

        migrationBuilder.DropColumn(
            name: "SmtpServer",
            table: "Firmenprofile");

        // After this last drop the table has the same set of columns as before Up ran. The
        // ordering of the other profile columns is whatever SQLite keeps for them.
        migrationBuilder.DropColumn(
            name: "SmtpSicherheit",
            table: "Firmenprofile");
    }

    /// <summary>
    /// Entities are named by string rather than by CLR type, which keeps this model fixed even if
    /// the entity classes change later. The method first declares each entity's properties, keys,
    /// indexes and tables. It then adds the relationships in a second Entity call per dependent,
    /// and finally the Beleg navigations; EF Core merges repeated Entity calls for the same name
    /// into one entity type.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // This annotation records which EF Core version built the model. It has no effect on any
        // table or column.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.15");

        // Properties are listed alphabetically after the key. Guid, DateOnly, TimeOnly and
        // DateTime values are kept as TEXT, while long and int values are kept as INTEGER, which
        // is how SQLite holds every column in this model.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("TEXT");

            // AnliegenId and RechnungId are optional Guids with indexes. Unlike KundeId, they get
            // no relationship in the section further down, so the database does not check that
            // they point at existing rows.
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

            // The status is a required string of at most 20 characters. Its allowed values are not
            // constrained by the schema.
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

            // TimerStartUtc is nullable, so a row with no running timer simply holds NULL here.
            b.Property<DateTime?>("TimerStartUtc")
                .HasColumnType("TEXT");

            b.Property<TimeOnly?>("Von")
                .HasColumnType("TEXT");

            b.HasKey("Id");

            b.HasIndex("AnliegenId");

            b.HasIndex("RechnungId");

            b.HasIndex("Status");

            // A composite index serves queries that filter on KundeId alone, or on KundeId
            // together with a Datum range. A query on Datum alone cannot seek through it, because
            // KundeId is the leading column.
            b.HasIndex("KundeId", "Datum");

            // The null schema argument means the table has no schema name, which matches SQLite,
            // where tables carry no schema.
            b.ToTable("Arbeitseintraege", (string)null);
        });

        // The Leistungsnachweis entity holds its entries in EintraegeJson instead of a child
        // table. That is why no relationship other than KundeId is declared for it below.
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

            // EintraegeJson is required, so even a report with no entries must store some string,
            // such as an empty JSON array. NULL is refused.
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

            // The unique index means inserting a second report with a Nummer already in use fails
            // at the database, whatever the application checked before.
            b.HasIndex("Nummer")
                .IsUnique();

            // HasTrigger only records in the model that the table has triggers with these names,
            // so EF Core can adapt the SQL it uses when saving to this table. It neither creates
            // the triggers nor describes what they do.
            b.ToTable("Leistungsnachweise", (string)null, t =>
                {
                    t.HasTrigger("trg_Leistungsnachweise_Delete");

                    t.HasTrigger("trg_Leistungsnachweise_Update");
                });
        });

        // Bank transactions link optionally to a Beleg, a Buchung and a Zahlung. Of these three,
        // only ZahlungId is indexed, and none of them gets a relationship below.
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

            // Hash is required and capped at 64 characters. Its unique index below makes a second
            // row with the same Hash fail on insert, so a transaction with a hash already stored
            // cannot be saved twice.
            b.Property<string>("Hash")
                .IsRequired()
                .HasMaxLength(64)
                .HasColumnType("TEXT");

            // Iban and Konto are optional and capped at 34 characters each. As elsewhere in this
            // model, SQLite does not enforce the cap.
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

            b.Property<Guid?>("ZahlungId")
                .HasColumnType("TEXT");

            b.HasKey("Id");

            b.HasIndex("Buchungsdatum");

            // This unique index is where a duplicate Hash is refused. The failure surfaces as a
            // database error when the changes are saved.
            b.HasIndex("Hash")
                .IsUnique();

            b.HasIndex("Status");

            b.HasIndex("ZahlungId");

            b.ToTable("Bankumsaetze", (string)null);
        });

        // Basiszins holds a rate per starting date. The unique index on GueltigAb allows at most
        // one row for any given start date.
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

            b.ToTable("Basiszinsen", (string)null);
        });

        // Beleg is the largest entity in the model. Its recipient address is a complex property,
        // stored in this same table as columns rather than in a separate one.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("TEXT");

            // Abschlagsnummer is a nullable int, so rows where it does not apply hold NULL.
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

            // Festgeschrieben is a bool stored as 0 or 1, with a separate nullable timestamp
            // FestgeschriebenAm. The schema does not tie the two together, so nothing in the
            // database forces the timestamp to be set when the flag is 1.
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

            // Nummer is nullable here, unlike on most other entities. The filtered unique index
            // further down is built around that.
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

            // The complex property Empfaenger maps the address parts to columns prefixed
            // Empfaenger_ in the Belege table. IsRequired makes the address value itself
            // mandatory, and each part is also required, so an absent line must be stored as an
            // empty string, not NULL.
            b.ComplexProperty<Dictionary<string, object>>("Empfaenger", "Gewerbe.Core.Belege.Beleg.Empfaenger#Anschrift", b1 =>
                {
                    b1.IsRequired();

                    // Land is capped at 2 characters in the model; the other address parts have no
                    // declared length.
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

            // The filter leaves rows with a NULL Nummer out of the unique index. Any number of
            // Belege may have no number yet, while every assigned number must be unique; a second
            // row with an existing number fails on insert or update.
            b.HasIndex("Nummer")
                .IsUnique()
                .HasFilter("Nummer IS NOT NULL");

            b.HasIndex("QuellBelegId");

            b.HasIndex("KundeId", "Belegdatum");

            // The composite index on Typ then Status serves queries by kind alone or by kind and
            // status together. A query on Status alone cannot seek through it.
            b.HasIndex("Typ", "Status");

            // Two triggers are recorded for Belege, one for delete and one for update. Their names
            // are all this model knows about them.
            b.ToTable("Belege", (string)null, t =>
                {
                    t.HasTrigger("trg_Belege_Festschreibung_Delete");

                    t.HasTrigger("trg_Belege_Festschreibung_Update");
                });
        });

        // Line items belong to one Beleg through BelegId. ArtikelId and AbzugVonBelegId are
        // optional Guids with no relationship configured.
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

            // UstKategorie is a required string of at most 4 characters, recorded in the model
            // only.
            b.Property<string>("UstKategorie")
                .IsRequired()
                .HasMaxLength(4)
                .HasColumnType("TEXT");

            b.Property<long>("UstSatz")
                .HasColumnType("INTEGER");

            b.HasKey("Id");

            // This index is not unique, so at the database level two positions of the same Beleg
            // may share a Reihenfolge value. Ordering by it is only stable if the writer keeps the
            // values distinct.
            b.HasIndex("BelegId", "Reihenfolge");

            // Insert, update and delete triggers are all recorded for BelegPositionen, so EF Core
            // knows writes of every kind to this table touch triggers.
            b.ToTable("BelegPositionen", (string)null, t =>
                {
                    t.HasTrigger("trg_BelegPositionen_Delete");

                    t.HasTrigger("trg_BelegPositionen_Insert");

                    t.HasTrigger("trg_BelegPositionen_Update");
                });
        });

        // Mahnung keeps its own copy of the recipient address and sender data. That way the
        // document does not change when the customer or profile is edited later.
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

            // The complex property uses the same Empfaenger_ column names as on Beleg. There is no
            // clash, because these columns live in the Mahnungen table.
            b.ComplexProperty<Dictionary<string, object>>("Empfaenger", "Gewerbe.Core.Belege.Mahnung.Empfaenger#Anschrift", b1 =>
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

            // The index on RechnungId then Stufe is not unique, so the database allows several
            // rows for the same invoice and level.
            b.HasIndex("RechnungId", "Stufe");

            b.ToTable("Mahnungen", (string)null, t =>
                {
                    t.HasTrigger("trg_Mahnungen_Delete");

                    t.HasTrigger("trg_Mahnungen_Update");
                });
        });

        // Nummernkreis stores per-key counters; Schluessel is unique, so each key names at most
        // one row.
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

        // WiederkehrendeRechnung keeps its positions as JSON in PositionenJson instead of a child
        // table. That is why only KundeId has a relationship below.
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

            // Aktiv leads this composite index, so it serves a lookup of active entries ordered or
            // filtered by NaechstesDatum. A search on NaechstesDatum alone cannot seek through it.
            b.HasIndex("Aktiv", "NaechstesDatum");

            b.ToTable("WiederkehrendeRechnungen", (string)null);
        });

        // Zahlung references its Beleg by BelegId; the relationship below makes payments go away
        // with their Beleg.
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

            // Infotext is capped at 150 characters in the model, the only such cap on this entity
            // apart from the short code fields.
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

            // Buchung numbers must be unique, so saving a second booking with the same Nummer
            // fails.
            b.HasIndex("Nummer")
                .IsUnique();

            b.ToTable("Buchungen", (string)null);
        });

        // Artikel has no index beyond its key, so Nummer is not unique at the database level,
        // unlike Nummer on most other entities here.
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

        // Ereignis belongs to a customer, while BezugTyp and BezugId form an optional loose
        // reference with no relationship. Update and delete triggers are recorded for its table.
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

            b.ToTable("Ereignisse", (string)null, t =>
                {
                    t.HasTrigger("trg_Ereignisse_Delete");

                    t.HasTrigger("trg_Ereignisse_Update");
                });
        });

        // Almost every Kunde text column is required, so unused fields hold empty strings rather
        // than NULL. ZahlungszielTage is nullable, leaving room for rows with no customer-specific
        // payment term.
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

            // Kundennummer is unique, so two customers cannot share a number. Archived customers
            // count too, as the index has no filter.
            b.HasIndex("Kundennummer")
                .IsUnique();

            b.ToTable("Kunden", (string)null);
        });

        // Anliegen has a unique Nummer and is indexed by Status and by KundeId then EingangAm, the
        // same pattern as on the other customer-linked entities.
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

            b.ToTable("Anliegen", (string)null);
        });

        // The Firmenprofil entity now includes the thirteen new properties in their alphabetical
        // places. The model records no default values for them; "Outlook", 587, true and the empty
        // strings exist only in the column definitions Up creates.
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

            // The required flag here matches nullable false in Up, keeping model and table in
            // step. The same holds for the other new template and SMTP text properties.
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

            // MaxLength 20 matches the maxLength given to AddColumn for EmailVersandweg;
            // SmtpSicherheit below is kept in step the same way.
            b.Property<string>("EmailVersandweg")
                .IsRequired()
                .HasMaxLength(20)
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

            // SmtpPasswort lacks IsRequired, matching the nullable column Up adds. This is the one
            // new property that may be NULL.
            b.Property<string>("SmtpPasswort")
                .HasColumnType("TEXT");

            // SmtpPort is an int. The schema has no range check, so any int, including 0 or a
            // negative value, can be stored.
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

            // Firmenprofile has no index beyond its key. The schema does not limit how many
            // profile rows may exist, and the UPDATE in Up treats all of them alike.
            b.HasKey("Id");

            b.ToTable("Firmenprofile", (string)null);
        });

        // Archivdatei describes stored files. RelativerPfad is unique, so two entries cannot point
        // at the same relative path.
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

            // Sha256 is required and capped at 64 characters; unlike RelativerPfad, it has no
            // unique index, so equal content under two paths is allowed.
            b.Property<string>("Sha256")
                .IsRequired()
                .HasMaxLength(64)
                .HasColumnType("TEXT");

            b.HasKey("Id");

            b.HasIndex("RelativerPfad")
                .IsUnique();

            b.HasIndex("BezugTyp", "BezugId");

            b.ToTable("Archivdateien", (string)null, t =>
                {
                    t.HasTrigger("trg_Archivdateien_Delete");

                    t.HasTrigger("trg_Archivdateien_Update");
                });
        });

        // AuditEintrag is the only entity here with a long key marked ValueGeneratedOnAdd. In
        // SQLite an INTEGER primary key is assigned by the database on insert, so new rows receive
        // increasing numbers instead of a Guid.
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

            // VorgaengerHash and Hash are both required and capped at 64 characters. The schema
            // does not link one row's VorgaengerHash to another row's Hash.
            b.Property<string>("VorgaengerHash")
                .IsRequired()
                .HasMaxLength(64)
                .HasColumnType("TEXT");

            b.Property<DateTime>("Zeitpunkt")
                .HasColumnType("TEXT");

            b.HasKey("Id");

            b.HasIndex("EntitaetTyp", "EntitaetId");

            // As with the other tables that have triggers, only the trigger names are recorded
            // here.
            b.ToTable("AuditEintraege", (string)null, t =>
                {
                    t.HasTrigger("trg_AuditEintraege_Delete");

                    t.HasTrigger("trg_AuditEintraege_Update");
                });
        });

        // Termin has an optional KundeId with an index but no relationship below, so an
        // appointment may point at no customer or at one the database does not check.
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

            // Erledigt leads this composite index, so it serves searches for open or done
            // appointments by date.
            b.HasIndex("Erledigt", "Datum");

            b.ToTable("Termine", (string)null);
        });

        // Relationships follow once all entities are declared, since they refer to those entities
        // by name. HasOne with a null navigation and an empty WithMany means neither side exposes
        // a property for this link. Restrict makes the database refuse to delete a Kunde while any
        // Arbeitseintrag still refers to it.
        modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
        {
            b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                .WithMany()
                .HasForeignKey("KundeId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Gewerbe.Core.Arbeit.Leistungsnachweis", b =>
        {
            // The same Restrict rule applies to Leistungsnachweise: deleting a customer with any
            // report fails.
            b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                .WithMany()
                .HasForeignKey("KundeId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
        {
            // A Kunde with Belege cannot be deleted. Belege must be removed or reassigned first,
            // and those deletes are subject to the triggers recorded on their table.
            b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                .WithMany()
                .HasForeignKey("KundeId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
        {
            // Cascade means deleting a Beleg also deletes its positions. WithMany("Positionen")
            // ties this link to the Positionen collection on Beleg, declared at the end.
            b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                .WithMany("Positionen")
                .HasForeignKey("BelegId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Mahnung has two required links, one to its customer and one to a Beleg through
        // RechnungId. Both are Restrict, so neither the customer nor the referenced Beleg can be
        // deleted while the Mahnung exists.
        modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
        {
            b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                .WithMany()
                .HasForeignKey("KundeId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            // The principal is Beleg, so RechnungId must hold the Id of an existing Beleg. The
            // database does not check its Typ.
            b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                .WithMany()
                .HasForeignKey("RechnungId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
        {
            // Recurring invoice templates block deletion of their customer in the same way as the
            // other customer-linked rows.
            b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                .WithMany()
                .HasForeignKey("KundeId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
        {
            // Deleting a Beleg also deletes its payments, matching the Zahlungen collection named
            // on Beleg.
            b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                .WithMany("Zahlungen")
                .HasForeignKey("BelegId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
        {
            // Events block deletion of their customer, so a Kunde with any Ereignis cannot be
            // deleted.
            b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                .WithMany()
                .HasForeignKey("KundeId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Gewerbe.Core.Kundenanliegen.Anliegen", b =>
        {
            // Anliegen rows block deletion of their customer as well. This is the last of the
            // customer relationships in the model.
            b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                .WithMany()
                .HasForeignKey("KundeId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        // The navigations come last because they name the collections created by the WithMany
        // calls above. Beleg is the only entity here that exposes navigation collections.
        modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
        {
            b.Navigation("Positionen");

            b.Navigation("Zahlungen");
        });
    }
}
