/*
 * Adds a way to erase one customer's records despite the database delete locks. Up adds a nullable
 * TEXT column to Firmenprofile and creates a one-column DatenschutzLoeschungen table keyed by
 * customer id. It then rebuilds six BEFORE DELETE triggers so that each lock is skipped for
 * customers listed in that table. Down rebuilds the same six triggers without that exception, and
 * only then drops the table and the column, so no trigger still queries the table once it is gone.
 * Both directions take trigger names and DDL from Trigger, which adds or leaves out the release
 * test through FreigabeBedingung and the shared Frei prefix. BuildTargetModel describes the EF
 * Core model after Up and declares no entity for DatenschutzLoeschungen.
 */
using Gewerbe.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <summary>
    /// Ties the migration to GewerbeDbContext and gives it its id string. EF Core sorts migrations
    /// by this id and writes it to the migrations history table once Up has run, so the string must
    /// stay unique and unchanged.
    /// </summary>
    [DbContext(typeof(GewerbeDbContext))]
    [Migration("20261128200806_Datenschutz")]
    public class Datenschutz : Migration
    {
        /// <summary>
        /// Opening of a NOT EXISTS test, deliberately left open after "= ", so a caller must append
        /// a customer-id expression and a closing parenthesis. The test is true when no
        /// DatenschutzLoeschungen row carries that KundeId, that is, when the customer is not
        /// released. ANDed onto a lock condition, it keeps the lock only for customers who are not
        /// listed.
        /// </summary>
        private const string Frei =
            "NOT EXISTS (SELECT 1 FROM \"DatenschutzLoeschungen\" d WHERE d.\"KundeId\" = ";

        /// <summary>
        /// Returns "" when the flag is false, so the trigger keeps only its original lock
        /// condition. Otherwise it returns " AND " + Frei + ausdruck + ")". Example: with ausdruck
        /// OLD."KundeId" and the flag true, the result is ' AND NOT EXISTS (SELECT 1 FROM
        /// "DatenschutzLoeschungen" d WHERE d."KundeId" = OLD."KundeId")'. The leading space keeps
        /// it apart from the preceding condition. The flag is only read here.
        /// </summary>
        private static string FreigabeBedingung(string ausdruck, ref bool mitFreigabe)
            => !mitFreigabe ? "" : " AND " + Frei + ausdruck + ")";

        /// <summary>
        /// Yields six (trigger name, DDL) pairs lazily, so each foreach builds the strings anew for
        /// its own flag. Every DDL is a BEFORE DELETE trigger whose body runs RAISE(ABORT, ...):
        /// SQLite then stops the DELETE statement, undoes that statement's changes and returns the
        /// message as the error. A trigger fires only when its WHEN clause is true, or always when
        /// there is none. CREATE TRIGGER fails if the name already exists, so callers drop each
        /// name before creating it.
        /// </summary>
        internal static IEnumerable<(string trigger, string ddl)> Trigger(bool mitFreigabe)
        {
            // Locks only rows with Festgeschrieben = 1, the INTEGER form EF Core uses for a true
            // bool. With the flag true, deleting a fixed Beleg whose customer is listed makes NOT
            // EXISTS false, so WHEN is false and the delete proceeds. For a customer who is not
            // listed, the delete aborts. A Beleg with Festgeschrieben = 0 can be deleted either
            // way.
            yield return (
                "trg_Belege_Festschreibung_Delete",
                $"CREATE TRIGGER \"trg_Belege_Festschreibung_Delete\" BEFORE DELETE ON \"Belege\"\r\nWHEN OLD.\"Festgeschrieben\" = 1{FreigabeBedingung("OLD.\"KundeId\"", ref mitFreigabe)}\r\nBEGIN SELECT RAISE(ABORT, 'GoBD: Ein festgeschriebener Beleg darf nicht geloescht werden.'); END;");
            // A position has no Festgeschrieben column of its own, so a scalar subquery reads it
            // from the parent Beleg through OLD.BelegId. The release test also finds the customer
            // through that parent. If no Belege row has that Id, the subquery yields NULL, NULL =
            // 1 is not true, and the delete is not aborted.
            yield return (
                "trg_BelegPositionen_Delete",
                $"CREATE TRIGGER \"trg_BelegPositionen_Delete\" BEFORE DELETE ON \"BelegPositionen\"\r\nWHEN (SELECT \"Festgeschrieben\" FROM \"Belege\" WHERE \"Id\" = OLD.\"BelegId\") = 1{FreigabeBedingung("(SELECT \"KundeId\" FROM \"Belege\" WHERE \"Id\" = OLD.\"BelegId\")", ref mitFreigabe)}\r\nBEGIN SELECT RAISE(ABORT, 'GoBD: Positionen eines festgeschriebenen Belegs sind unveraenderlich.'); END;");
            // Locks only rows with ManuellErfasst = 0. Rows recorded by hand (value 1) stay
            // deletable with or without the flag. With the flag, the locked rows of a listed
            // customer become deletable as well.
            yield return (
                "trg_Ereignisse_Delete",
                $"CREATE TRIGGER \"trg_Ereignisse_Delete\" BEFORE DELETE ON \"Ereignisse\"\r\nWHEN OLD.\"ManuellErfasst\" = 0{FreigabeBedingung("OLD.\"KundeId\"", ref mitFreigabe)}\r\nBEGIN SELECT RAISE(ABORT, 'Systemereignisse der Kundenhistorie sind unveraenderlich.'); END;");
            // Unlike the triggers above, this one has no lock condition of its own. With the flag
            // false there is no WHEN clause, so every delete on Mahnungen aborts. With the flag
            // true the release test stands alone and is written inline, because there is nothing
            // to AND it onto. Its text matches Frei + OLD."KundeId" + ")", so a change to one must
            // be made to the other.
            yield return (
                "trg_Mahnungen_Delete",
                $"CREATE TRIGGER \"trg_Mahnungen_Delete\" BEFORE DELETE ON \"Mahnungen\"\r\n{(mitFreigabe ? "WHEN NOT EXISTS (SELECT 1 FROM \"DatenschutzLoeschungen\" d WHERE d.\"KundeId\" = OLD.\"KundeId\")" : "")}\r\nBEGIN SELECT RAISE(ABORT, 'GoBD: Eine Mahnung darf nicht geloescht werden.'); END;");
            // Same pattern as the Mahnungen trigger. Without the flag every delete aborts; with
            // it, only the rows of listed customers can be deleted. The inline test again
            // duplicates Frei.
            yield return (
                "trg_Leistungsnachweise_Delete",
                $"CREATE TRIGGER \"trg_Leistungsnachweise_Delete\" BEFORE DELETE ON \"Leistungsnachweise\"\r\n{(mitFreigabe ? "WHEN NOT EXISTS (SELECT 1 FROM \"DatenschutzLoeschungen\" d WHERE d.\"KundeId\" = OLD.\"KundeId\")" : "")}\r\nBEGIN SELECT RAISE(ABORT, 'GoBD: Ein Leistungsnachweis darf nicht geloescht werden.'); END;");
            // Archivdateien has no KundeId, so this subquery finds the customer by looking up
            // OLD.BezugId as an Id in Belege, Mahnungen and Leistungsnachweise. BezugTyp is not
            // consulted. UNION merges the results without duplicates, and the set is empty when no
            // table holds that Id.
            const string zuKunde =
                "(SELECT \"KundeId\" FROM \"Belege\" WHERE \"Id\" = OLD.\"BezugId\"\r\n" +
                " UNION SELECT \"KundeId\" FROM \"Mahnungen\" WHERE \"Id\" = OLD.\"BezugId\"\r\n" +
                " UNION SELECT \"KundeId\" FROM \"Leistungsnachweise\" WHERE \"Id\" = OLD.\"BezugId\")";
            // With the flag false there is no WHEN, so every delete aborts. With the flag true the
            // delete passes only if some listed customer is in the zuKunde set. If the referenced
            // row is already gone, the set is empty, IN is false, NOT EXISTS is true and the
            // delete aborts. Archive rows must therefore be deleted before the Beleg, Mahnung or
            // Leistungsnachweis they point to.
            yield return (
                "trg_Archivdateien_Delete",
                $"CREATE TRIGGER \"trg_Archivdateien_Delete\" BEFORE DELETE ON \"Archivdateien\"\r\n{(mitFreigabe ? "WHEN NOT EXISTS (SELECT 1 FROM \"DatenschutzLoeschungen\" d WHERE d.\"KundeId\" IN " + zuKunde + ")" : "")}\r\nBEGIN SELECT RAISE(ABORT, 'GoBD: Archiveintraege duerfen nicht geloescht werden.'); END;");
        }

        /// <summary>
        /// Runs three steps in order: add the column, create the release table, then rebuild the
        /// triggers that query that table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every existing Firmenprofile row gets NULL and no value
            // has to be supplied. It matches the VerfahrensdokuJson property in BuildTargetModel.
            migrationBuilder.AddColumn<string>(
                name: "VerfahrensdokuJson",
                table: "Firmenprofile",
                type: "TEXT",
                nullable: true);

            // Created through raw SQL rather than CreateTable, and BuildTargetModel has no entity
            // for it. The primary key allows one row per customer, so inserting the same KundeId
            // twice fails with a constraint error. The triggers compare TEXT values exactly, so an
            // id must be stored in the same text form as the KundeId columns to match. There is no
            // IF NOT EXISTS, so this statement fails if the table already exists. The table has no
            // foreign key to Kunden, so it can hold ids that match no customer.
            migrationBuilder.Sql("CREATE TABLE \"DatenschutzLoeschungen\" (\"KundeId\" TEXT NOT NULL PRIMARY KEY);");

            // The flag true makes every rebuilt trigger skip its lock for listed customers.
            foreach (var (trigger, ddl) in Trigger(true))
            {
                // SQLite has no CREATE OR REPLACE TRIGGER, so the old trigger is dropped first. IF
                // EXISTS lets this step run whether or not a trigger by that name is present.
                migrationBuilder.Sql($"DROP TRIGGER IF EXISTS \"{trigger}\";");
                // Recreates the trigger under the same name with the release test included. The
                // drop and create for one name run back to back before the next pair begins.
                migrationBuilder.Sql(ddl);
            }
        }

        /// <summary>
        /// Reverses Up in the opposite order: triggers first, then the table, then the column.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The triggers are rebuilt without the release test before the table is dropped, so no
            // trigger still refers to DatenschutzLoeschungen when it disappears. Afterwards
            // Mahnungen, Leistungsnachweise and Archivdateien refuse every delete again.
            foreach (var (trigger, ddl) in Trigger(mitFreigabe: false))
            {
                // The same drop-then-create pair as in Up, needed for the same reason.
                migrationBuilder.Sql($"DROP TRIGGER IF EXISTS \"{trigger}\";");
                migrationBuilder.Sql(ddl);
            }

            // Dropping the table discards the list of released customers. Rows already deleted
            // while it existed are not brought back. IF EXISTS tolerates a table that is already
            // absent.
            migrationBuilder.Sql("DROP TABLE IF EXISTS \"DatenschutzLoeschungen\";");

            // Removes VerfahrensdokuJson together with all values stored in it.
            migrationBuilder.DropColumn(
                name: "VerfahrensdokuJson",
                table: "Firmenprofile");
        }

        /// <summary>
        /// Describes the full EF Core model as it stands after Up, and the migrations framework
        /// reads it from here. It issues no SQL. Entities are named by string, and each one is
        /// first declared with its columns, keys, indexes and table. Relationships follow in later
        /// blocks for the same entity names, then the Beleg navigations.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core version string that produced this model snapshot.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.15");

            // Guid, DateOnly, TimeOnly and DateTime properties map to TEXT columns, while bool and
            // integer properties map to INTEGER. The same mapping holds for every entity below.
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

                    // Required means the column is NOT NULL. The length of 20 is kept in the model
                    // only, because the column type is plain TEXT and SQLite does not enforce a
                    // declared length.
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

                    b.Property<DateTime?>("TimerStartUtc")
                        .HasColumnType("TEXT");

                    b.Property<TimeOnly?>("Von")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Of AnliegenId, RechnungId and KundeId, only KundeId gets a foreign key in
                    // the relationship blocks; the other two are indexed columns with no
                    // relationship in this model.
                    b.HasIndex("AnliegenId");

                    b.HasIndex("RechnungId");

                    b.HasIndex("Status");

                    // A composite index with KundeId first, so it serves lookups by customer alone
                    // as well as by customer and date.
                    b.HasIndex("KundeId", "Datum");

                    // The second argument is the schema, left null, so the table is named without
                    // a schema.
                    b.ToTable("Arbeitseintraege", (string)null);
                });

            // Leistungsnachweis rows are locked by trg_Leistungsnachweise_Delete, which after Up
            // releases them only for customers listed in DatenschutzLoeschungen.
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

                    // Required TEXT, so a row cannot be saved with a null EintraegeJson.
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

                    // The unique index rejects a second Leistungsnachweis with the same Nummer.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    // HasTrigger tells EF Core that the table has triggers, which it takes into
                    // account when it builds save commands. The delete trigger name is the one
                    // Trigger rebuilds. The update trigger is only named here and is left
                    // untouched by this migration.
                    b.ToTable("Leistungsnachweise", (string)null, t =>
                        {
                            t.HasTrigger("trg_Leistungsnachweise_Delete");

                            t.HasTrigger("trg_Leistungsnachweise_Update");
                        });
                });

            // Bankumsatz declares no relationships and no triggers, so it takes no part in the
            // release logic.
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

                    // Required, and with the unique index below it rejects a second row with the
                    // same Hash value.
                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // The limit of 34 exists in the model only, as with every HasMaxLength on a
                    // plain TEXT column.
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

                    // ZahlungId and BelegId are plain columns here, with no foreign key declared
                    // in the relationship blocks.
                    b.Property<Guid?>("ZahlungId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Buchungsdatum");

                    b.HasIndex("Hash")
                        .IsUnique();

                    b.HasIndex("Status");

                    b.HasIndex("ZahlungId");

                    b.ToTable("Bankumsaetze", (string)null);
                });

            // The unique index on GueltigAb allows at most one Basiszins row per date.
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

            // Beleg is the table the lock centres on. Its KundeId is tested directly by the Belege
            // trigger, and indirectly by the position and archive triggers.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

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

                    // Stored as INTEGER 0 or 1. trg_Belege_Festschreibung_Delete and
                    // trg_BelegPositionen_Delete compare this value with 1.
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

                    // Required, and the target of the release test in the Belege trigger.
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

                    // A complex property stores the recipient address in six Empfaenger_-prefixed
                    // columns of the Belege table itself, not in a table of its own. IsRequired
                    // makes the whole address mandatory on every Beleg.
                    b.ComplexProperty<Dictionary<string, object>>("Empfaenger", "Gewerbe.Core.Belege.Beleg.Empfaenger#Anschrift", b1 =>
                        {
                            b1.IsRequired();

                            // The two-character limit lives in the model only.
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

                    // The filter makes this a partial unique index. Rows with a NULL Nummer are
                    // left out of it, so any number of them may exist, while a second row with the
                    // same non-null Nummer is rejected.
                    b.HasIndex("Nummer")
                        .IsUnique()
                        .HasFilter("Nummer IS NOT NULL");

                    b.HasIndex("QuellBelegId");

                    b.HasIndex("KundeId", "Belegdatum");

                    b.HasIndex("Typ", "Status");

                    // The delete trigger named here is rebuilt by this migration; the update
                    // trigger is only named.
                    b.ToTable("Belege", (string)null, t =>
                        {
                            t.HasTrigger("trg_Belege_Festschreibung_Delete");

                            t.HasTrigger("trg_Belege_Festschreibung_Update");
                        });
                });

            // Three trigger names are declared for BelegPositionen, but only
            // trg_BelegPositionen_Delete is rebuilt here. Its lock follows the parent Beleg's
            // Festgeschrieben flag and customer.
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

                    // Not unique, so two positions of one Beleg may share a Reihenfolge value.
                    b.HasIndex("BelegId", "Reihenfolge");

                    b.ToTable("BelegPositionen", (string)null, t =>
                        {
                            t.HasTrigger("trg_BelegPositionen_Delete");

                            t.HasTrigger("trg_BelegPositionen_Insert");

                            t.HasTrigger("trg_BelegPositionen_Update");
                        });
                });

            // Mahnung repeats the recipient address pattern of Beleg. It refers both to a customer
            // and to a Beleg through RechnungId.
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

                    // Same six Empfaenger_ columns as on Beleg, stored inline in the Mahnungen
                    // table.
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

                    // Not unique, so the model allows several Mahnungen with the same Beleg and
                    // Stufe.
                    b.HasIndex("RechnungId", "Stufe");

                    // trg_Mahnungen_Delete is rebuilt by this migration: after Up it blocks
                    // deletes only for customers who are not listed, and after Down it blocks
                    // every delete.
                    b.ToTable("Mahnungen", (string)null, t =>
                        {
                            t.HasTrigger("trg_Mahnungen_Delete");

                            t.HasTrigger("trg_Mahnungen_Update");
                        });
                });

            // The unique index on Schluessel allows one Nummernkreis row per key.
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

            // The composite index on Aktiv then NaechstesDatum serves lookups that filter on both
            // columns together.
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

                    b.ToTable("WiederkehrendeRechnungen", (string)null);
                });

            // Zahlung has no triggers, so nothing here stops its deletion. Its relationship block
            // sets up a cascade from Beleg.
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

            // Nummer is required and unique. Buchung has no relationship or trigger in this model.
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

                    b.ToTable("Buchungen", (string)null);
                });

            // Artikel declares no index at all, so nothing in the model makes Nummer unique.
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

            // Ereignis rows are what trg_Ereignisse_Delete guards. Only rows with ManuellErfasst
            // stored as 0 are locked.
            modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // Nullable, unlike Archivdatei.BezugId, and no trigger in this migration looks
                    // it up.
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

                    // Stored as INTEGER 0 or 1, and compared with 0 in the Ereignisse delete
                    // trigger.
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

            // Kunde has no triggers. DatenschutzLoeschungen.KundeId holds its ids, but with no
            // foreign key, so a listing remains after the customer row is deleted.
            modelBuilder.Entity("Gewerbe.Core.Kunden.Kunde", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // Most Kunde strings are required, which forbids NULL but still allows an
                    // empty string.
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

                    // The unique index rejects a second Kunde with the same Kundennummer.
                    b.HasIndex("Kundennummer")
                        .IsUnique();

                    b.ToTable("Kunden", (string)null);
                });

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

            // Firmenprofil carries the only model change of this migration: the VerfahrensdokuJson
            // property.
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

                    b.Property<string>("EmailBetreffMahnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailBetreffRechnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailTextAngebot")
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

                    // Nullable with no length limit, matching the column that Up adds and Down
                    // drops.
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

                    b.ToTable("Firmenprofile", (string)null);
                });

            // Archivdatei rows are guarded by trg_Archivdateien_Delete, which finds the owning
            // customer through BezugId.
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

                    // Required Guid. The archive delete trigger matches it against Id in Belege,
                    // Mahnungen and Leistungsnachweise, whatever BezugTyp says.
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

                    // The unique index allows one Archivdatei row per stored relative path.
                    b.HasIndex("RelativerPfad")
                        .IsUnique();

                    b.HasIndex("BezugTyp", "BezugId");

                    // After Up the delete trigger named here lets rows go only when a listed
                    // customer owns the referenced row; after Down it blocks every delete.
                    b.ToTable("Archivdateien", (string)null, t =>
                        {
                            t.HasTrigger("trg_Archivdateien_Delete");

                            t.HasTrigger("trg_Archivdateien_Update");
                        });
                });

            // Trigger yields no entry for AuditEintraege, so this migration leaves both of its
            // triggers as they were, even for listed customers.
            modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
                {
                    // A long key generated on add. On SQLite an INTEGER primary key takes its
                    // value from the row id, so inserts leave it unset.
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

                    // Required with a 64-character model limit, the same as Hash.
                    b.Property<string>("VorgaengerHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("EntitaetTyp", "EntitaetId");

                    b.ToTable("AuditEintraege", (string)null, t =>
                        {
                            t.HasTrigger("trg_AuditEintraege_Delete");

                            t.HasTrigger("trg_AuditEintraege_Update");
                        });
                });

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

                    // Nullable, and no relationship block follows for Termin, so the model has no
                    // foreign key from Termine to Kunden.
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

                    b.ToTable("Termine", (string)null);
                });

            // The relationship blocks start here. HasOne with a null navigation and an empty
            // WithMany() gives neither side a navigation property. Restrict means EF Core does not
            // cascade a Kunde delete, so the dependent rows must be removed before their customer.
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
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // Restrict as well: every Beleg of a customer has to be deleted before the Kunde row.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // Cascade means that deleting a Beleg also removes its positions. Each such position
            // delete is subject to trg_BelegPositionen_Delete.
            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Positionen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Both foreign keys are Restrict. A Mahnung must therefore be deleted before its
            // Beleg, and before its Kunde. Together with the Archivdateien trigger, erasure runs
            // in this order: archive rows, then Mahnungen, then Belege, then the customer.
            modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // RechnungId points to Beleg, which is why a Beleg cannot go while one of its
                    // Mahnungen still exists.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany()
                        .HasForeignKey("RechnungId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // Restrict: recurring invoices of a customer must be removed before the Kunde row.
            modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // Cascade: payments are removed along with their Beleg, and no delete trigger guards
            // Zahlungen.
            modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
                {
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Zahlungen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Restrict: the customer's Ereignisse, including the locked ones with ManuellErfasst =
            // 0, have to be deleted before the Kunde row. That is possible after Up only if the
            // customer is listed.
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

            // Declares the Positionen and Zahlungen collections on Beleg. These are the navigation
            // names given in the two cascade relationships above.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Navigation("Positionen");

                    b.Navigation("Zahlungen");
                });
#pragma warning restore 612, 618
        }
    }
}
