/*
 * Describes to EF Core the model the database matches after the Infotext migration: each entity's
 * columns with SQLite storage types, nullability and length limits, its keys, indexes and declared
 * triggers, and the foreign keys with their delete rules. Entities are named by string and the
 * Anschrift complex type is built as a Dictionary property bag, so nothing here refers to the
 * domain classes' members. The Migration attribute binds this to the Infotext class whose Up and
 * Down make the schema change. Column blocks come first for every entity; later blocks reopen
 * entities to add relationships, and the last adds Beleg's navigations.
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
    [DbContext(typeof(GewerbeDbContext))]
    [Migration("20261129045158_Infotext")]
    partial class Infotext
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.15");

            // Each entity is configured by its full type name; after the key, properties are
            // listed alphabetically, so their order here carries no meaning for reading or writing
            // rows.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
                {
                    // Guid keys are stored as TEXT by the SQLite provider. Like every Guid key in
                    // this model, it has no value generation configured, so each new row needs its
                    // Id assigned before saving; two rows left at Guid.Empty would collide on the
                    // primary key.
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // No relationship is declared for AnliegenId or RechnungId, so both are plain
                    // nullable columns: the database does not check them against any other table,
                    // and deleting whatever they name leaves the value in place. Only KundeId
                    // receives a foreign key, in the relationship block further down.
                    b.Property<Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .HasColumnType("TEXT");

                    // Von and Bis are nullable TimeOnly values and Datum is a DateOnly, all stored
                    // as ISO-style text whose character order follows time order; that is what
                    // lets an index on Datum answer range conditions such as Datum between two
                    // days.
                    b.Property<TimeOnly?>("Bis")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    // All entities except AuditEintrag carry NOT NULL ErstelltAm and GeaendertAm
                    // columns. No default or generated value is configured for them, so whatever
                    // code saves a row has to set both.
                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Kilometer, Stunden and Stundensatz are 64-bit INTEGER columns. SQLite has no
                    // fixed-point decimal type, so each column holds whole numbers only; a
                    // fraction cannot be stored here without some scaling.
                    b.Property<long>("Kilometer")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("KundeId")
                        .HasColumnType("TEXT");

                    // PauseMinuten is a 32-bit int in the model while the other amounts are long;
                    // SQLite stores both as INTEGER, so the difference only matters when values
                    // are read into the entity.
                    b.Property<int>("PauseMinuten")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("RechnungId")
                        .HasColumnType("TEXT");

                    // The 20-character limit is model metadata: SQLite does not enforce a length
                    // on TEXT columns, so a longer value is stored unless the application rejects
                    // it first. The same holds for every HasMaxLength in this model, including
                    // Infotext on Buchungen.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("Stunden")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Stundensatz")
                        .HasColumnType("INTEGER");

                    // IsRequired makes the column NOT NULL, so saving a row with Taetigkeit null
                    // fails; string properties without it, such as Beschreibung above, accept
                    // null.
                    b.Property<string>("Taetigkeit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("TimerStartUtc")
                        .HasColumnType("TEXT");

                    b.Property<TimeOnly?>("Von")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Separate non-unique indexes on AnliegenId and RechnungId let many entries
                    // share a value and make filtering by either one a seek rather than a table
                    // scan.
                    b.HasIndex("AnliegenId");

                    b.HasIndex("RechnungId");

                    b.HasIndex("Status");

                    // The composite index is ordered KundeId first, so it serves a customer alone
                    // or a customer plus a Datum range (KundeId = k and Datum from one day to
                    // another), but not Datum alone. Leading with KundeId also covers the KundeId
                    // foreign key, which is why no separate KundeId index appears for this table.
                    b.HasIndex("KundeId", "Datum");

                    // The null schema argument leaves the table name unqualified, which is what
                    // SQLite expects.
                    b.ToTable("Arbeitseintraege", (string)null);
                });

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

                    // EintraegeJson is NOT NULL text; the database stores its content as an opaque
                    // string and neither parses nor validates it, so its shape is kept only by the
                    // code that writes it.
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

                    // Nummer is required and limited to 40 characters; together with the unique
                    // index below, it gives every Leistungsnachweis a distinct, non-null number.
                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Ort")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("Stunden")
                        .HasColumnType("INTEGER");

                    // UnterschriebenAm and Unterzeichner are both nullable, and nothing in the
                    // schema requires them to be set or cleared together.
                    b.Property<DateTime?>("UnterschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Unterzeichner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Von")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // Unique index: saving a second Leistungsnachweis with a Nummer already in the
                    // table fails with a constraint violation. Within one SaveChanges call, that
                    // failure rolls back the whole save, not just the duplicate row.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    // HasTrigger creates nothing; it tells EF that triggers with these names exist
                    // on the table, so the SQLite provider writes to it without a RETURNING
                    // clause. The same declaration appears on Belege, BelegPositionen, Mahnungen,
                    // Ereignisse, Archivdateien and AuditEintraege.
                    b.ToTable("Leistungsnachweise", (string)null, t =>
                        {
                            t.HasTrigger("trg_Leistungsnachweise_Delete");

                            t.HasTrigger("trg_Leistungsnachweise_Update");
                        });
                });

            modelBuilder.Entity("Gewerbe.Core.Bank.Bankumsatz", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // BelegId, BuchungId, ImportId and ZahlungId have no relationship in this
                    // model, so they are plain columns the database does not check. Only ZahlungId
                    // is indexed; filtering by any of the other three reads the whole table.
                    b.Property<Guid?>("BelegId")
                        .HasColumnType("TEXT");

                    // Betrag is a NOT NULL 64-bit integer; the column places no range or sign
                    // restriction on it.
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

                    // Hash is NOT NULL, limited to 64 characters, and made distinct per row by the
                    // unique index below.
                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Iban and Konto are optional and limited to 34 characters each; like the
                    // other limits here, SQLite itself does not enforce them.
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

                    // Status is required here, while Notiz and Referenz above accept null; Name,
                    // Verwendungszweck and Waehrung are also NOT NULL but have no length limit.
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

                    // Buchungsdatum, Status and ZahlungId each get their own index, so a filter on
                    // any one of them is a seek, while a filter combining two still narrows
                    // through just one of these indexes.
                    b.HasIndex("Buchungsdatum");

                    // Unique Hash index: a Bankumsatz whose Hash matches an existing row cannot be
                    // stored. If a batch of new rows contains one such duplicate, SaveChanges
                    // fails as a whole, so the other rows in that batch are not kept either.
                    b.HasIndex("Hash")
                        .IsUnique();

                    b.HasIndex("Status");

                    b.HasIndex("ZahlungId");

                    b.ToTable("Bankumsaetze", (string)null);
                });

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

                    // At most one Basiszins per GueltigAb date: a second row with the same date
                    // fails on save. The index also keeps rows ordered by date, so finding the
                    // latest rate on or before a given day (GueltigAb <= d, highest first) is an
                    // index seek instead of a sort.
                    b.HasIndex("GueltigAb")
                        .IsUnique();

                    b.ToTable("Basiszinsen", (string)null);
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // AbsenderJson is nullable on Belege but NOT NULL on Mahnungen, so code that
                    // reads it must handle null here.
                    b.Property<string>("AbsenderJson")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Belegdatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("Betreff")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ERechnung is optional on Belege (up to 20 characters), whereas the Kunden
                    // column of the same name is NOT NULL.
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
                    // a separate nullable timestamp; the schema does not tie the two together.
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

                    // Nummer is nullable on Belege, unlike Buchungen, Mahnungen and
                    // Leistungsnachweise; the filtered unique index below is what lets rows
                    // without a number coexist.
                    b.Property<string>("Nummer")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // QuellBelegId and StorniertDurchId have no relationship declared, so neither
                    // is checked by the database, and only QuellBelegId is indexed; a lookup by
                    // StorniertDurchId scans the table.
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

                    // SummeNetto, SummeSteuer and SummeBrutto are independent INTEGER columns; the
                    // schema does not compute or check any one of them from the others or from the
                    // BelegPositionen rows.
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

                    // Empfaenger is a complex property of type Anschrift stored inline: its six
                    // parts become Empfaenger_ columns in the Belege table itself rather than a
                    // separate table with a key. The row therefore holds its own address values,
                    // independent of the Strasse, Plz and Ort columns on Kunden.
                    b.ComplexProperty<Dictionary<string, object>>("Empfaenger", "Gewerbe.Core.Belege.Beleg.Empfaenger#Anschrift", b1 =>
                        {
                            // Marking the complex property required means Empfaenger itself is
                            // never null; with all six sub-columns also NOT NULL, every Beleg row
                            // has a full set of address values.
                            b1.IsRequired();

                            // Land is limited to 2 characters in the model, matching the Land
                            // column on Kunden; as elsewhere, SQLite does not enforce the limit.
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

                    // Filtered unique index: only rows where Nummer IS NOT NULL take part, so any
                    // number of Belege can lack a number while each numbered one stays unique. For
                    // example, two rows with null Nummer are both accepted, but two rows carrying
                    // the same non-null Nummer are not.
                    b.HasIndex("Nummer")
                        .IsUnique()
                        .HasFilter("Nummer IS NOT NULL");

                    b.HasIndex("QuellBelegId");

                    // KundeId leads this index, so it covers the KundeId foreign key and serves
                    // queries by customer alone or by customer plus a Belegdatum range.
                    b.HasIndex("KundeId", "Belegdatum");

                    // Ordered Typ then Status: it serves a filter on Typ, or on Typ and Status
                    // together, but not on Status alone.
                    b.HasIndex("Typ", "Status");

                    // Two triggers are declared for Belege; as on Leistungsnachweise, this only
                    // changes how EF writes to the table and adds nothing to the database.
                    b.ToTable("Belege", (string)null, t =>
                        {
                            t.HasTrigger("trg_Belege_Festschreibung_Delete");

                            t.HasTrigger("trg_Belege_Festschreibung_Update");
                        });
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // ArtikelId is optional and has no relationship, so the database neither
                    // checks it nor clears it when other rows are deleted.
                    b.Property<Guid?>("ArtikelId")
                        .HasColumnType("TEXT");

                    // BelegId is NOT NULL and is the foreign key to Beleg declared below with
                    // cascade delete, so a position cannot exist without its Beleg.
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

                    // Gesamt is stored, not computed: Menge, Einzelpreis and RabattProzent sit
                    // beside it as separate integers, and the schema keeps no rule linking them.
                    b.Property<long>("Gesamt")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Menge")
                        .HasColumnType("INTEGER");

                    b.Property<long>("RabattProzent")
                        .HasColumnType("INTEGER");

                    // Reihenfolge is a plain int; the index on (BelegId, Reihenfolge) below is not
                    // unique, so two positions of one Beleg may hold the same value, and the
                    // database gives no ordering beyond it.
                    b.Property<int>("Reihenfolge")
                        .HasColumnType("INTEGER");

                    // UstKategorie is required and at most 4 characters; UstSatz beside it is a
                    // separate 64-bit integer.
                    b.Property<string>("UstKategorie")
                        .IsRequired()
                        .HasMaxLength(4)
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // BelegId leads this composite index, so it covers the foreign key and lets
                    // the positions of one Beleg be read already sorted by Reihenfolge.
                    b.HasIndex("BelegId", "Reihenfolge");

                    // BelegPositionen is the only table here with an Insert trigger declared in
                    // addition to Update and Delete.
                    b.ToTable("BelegPositionen", (string)null, t =>
                        {
                            t.HasTrigger("trg_BelegPositionen_Delete");

                            t.HasTrigger("trg_BelegPositionen_Insert");

                            t.HasTrigger("trg_BelegPositionen_Update");
                        });
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // AbsenderJson is NOT NULL here, unlike on Belege, so each Mahnung row needs a
                    // value.
                    b.Property<string>("AbsenderJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Gebuehren, Pauschale, Zinsen, OffenerBetrag and Gesamt are independent
                    // INTEGER columns; the schema stores each as given and does not derive Gesamt
                    // from the others.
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

                    // RechnungId is NOT NULL and points to a Beleg through the restrict
                    // relationship below, so a Beleg that still has a Mahnung cannot be deleted.
                    b.Property<Guid>("RechnungId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Stufe")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Zinsen")
                        .HasColumnType("INTEGER");

                    // Zinssatz (64-bit) and Zinstage (32-bit) are stored in the row as given;
                    // nothing in the schema links them to Zinsen or to the Basiszinsen table.
                    b.Property<long>("Zinssatz")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Zinstage")
                        .HasColumnType("INTEGER");

                    // The same Anschrift complex type as on Belege, mapped to the same six
                    // Empfaenger_ column names in the Mahnungen table and likewise required in
                    // full.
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

                    // Nummer is unique and, unlike on Belege, NOT NULL here, so every Mahnung must
                    // have a distinct number.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    // Not unique: several Mahnungen may share one RechnungId and Stufe. RechnungId
                    // leads, so the index covers that foreign key, while KundeId gets its own
                    // index above.
                    b.HasIndex("RechnungId", "Stufe");

                    b.ToTable("Mahnungen", (string)null, t =>
                        {
                            t.HasTrigger("trg_Mahnungen_Delete");

                            t.HasTrigger("trg_Mahnungen_Update");
                        });
                });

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

                    // Jahr and LetzteNummer are 32-bit ints beside the JaehrlichZuruecksetzen
                    // flag; the schema only stores them and applies no rule to how they change.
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

                    // One Nummernkreis row per Schluessel: inserting a second row with an existing
                    // key fails on save, so a second row for the same key cannot be added.
                    b.HasIndex("Schluessel")
                        .IsUnique();

                    b.ToTable("Nummernkreise", (string)null);
                });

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

                    // Intervall is a required string of up to 20 characters; Ende is optional,
                    // while Beginn and NaechstesDatum are not.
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

                    // PositionenJson is NOT NULL text that the database treats as opaque; it is
                    // not linked to the BelegPositionen table.
                    b.Property<string>("PositionenJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // Aktiv leads, so a query for active rows due by a given day (Aktiv = 1 and
                    // NaechstesDatum <= d) is one seek on Aktiv followed by a range scan on
                    // NaechstesDatum.
                    b.HasIndex("Aktiv", "NaechstesDatum");

                    b.ToTable("WiederkehrendeRechnungen", (string)null);
                });

            modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // BelegId is NOT NULL and carries the cascade relationship below: deleting a
                    // Beleg deletes its Zahlungen. It is indexed on its own because it leads no
                    // composite index on this table.
                    b.Property<Guid>("BelegId")
                        .HasColumnType("TEXT");

                    // Betrag is a NOT NULL 64-bit integer; Art is required with up to 20
                    // characters, and Notiz may be null.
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

                    // Infotext is the column that the Up method of this migration adds: optional
                    // TEXT with a 150-character limit that the model carries but SQLite does not
                    // enforce. Because it is nullable, it reads as null on rows that existed
                    // before the upgrade.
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

                    // Nummer is required and unique through the index below, so no two Buchungen
                    // may share a number; a duplicate fails the whole SaveChanges call.
                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // Nutzungsdauer is the only nullable integer on Buchung; BezahltAm and
                    // FaelligAm are its optional dates.
                    b.Property<int?>("Nutzungsdauer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Partner")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Steuer")
                        .HasColumnType("INTEGER");

                    // Storniert is a bool and StornoGrund a separate nullable text; the schema
                    // does not require a reason when the flag is set.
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

                    // Belegdatum and BezahltAm each get their own index; BezahltAm is nullable,
                    // and SQLite includes null values in the index, so a filter on BezahltAm IS
                    // NULL can also use it.
                    b.HasIndex("Belegdatum");

                    b.HasIndex("BezahltAm");

                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.ToTable("Buchungen", (string)null);
                });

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

                    // Nummer is required on Artikel but has no index, so the database accepts
                    // repeated values and a lookup by Nummer scans the table; only the primary key
                    // is indexed here.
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

                    // BezugId and BezugTyp are both optional and have no relationship, so they can
                    // name a row in any table, and the database neither checks nor clears them.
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

                    // ManuellErfasst is a bool stored as INTEGER 0 or 1; Typ is required with up
                    // to 30 characters, the widest Typ column in this model.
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

                    // KundeId leads this index, so it covers the KundeId foreign key and serves a
                    // customer's Ereignisse in Zeitpunkt order or within a Zeitpunkt range.
                    b.HasIndex("KundeId", "Zeitpunkt");

                    b.ToTable("Ereignisse", (string)null, t =>
                        {
                            t.HasTrigger("trg_Ereignisse_Delete");

                            t.HasTrigger("trg_Ereignisse_Update");
                        });
                });

            modelBuilder.Entity("Gewerbe.Core.Kunden.Kunde", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // Every string property of Kunde is marked IsRequired, so all of them are NOT
                    // NULL: a new customer needs a non-null value in each, and code that has
                    // nothing to store must still pass some string.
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

                    // ZahlungszielTage is the only nullable column on Kunde; null is a state of
                    // its own, distinct from any day count including 0.
                    b.Property<int?>("ZahlungszielTage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Zusatz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // An index on the bool Archiviert lets a filter on archived or non-archived
                    // customers use an index seek.
                    b.HasIndex("Archiviert");

                    // Kundennummer is required and unique, so two Kunden with the same number
                    // cannot both be saved.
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

                    // Kanal, Prioritaet and Status are required strings of up to 20 characters;
                    // the schema stores them as text and keeps no list of allowed values.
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

                    // Unique, required Nummer: each Anliegen needs a distinct number.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.HasIndex("Status");

                    // KundeId leads, covering the foreign key and serving a customer's Anliegen in
                    // EingangAm order.
                    b.HasIndex("KundeId", "EingangAm");

                    b.ToTable("Anliegen", (string)null);
                });

            modelBuilder.Entity("Gewerbe.Core.Profil.Firmenprofil", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // Akzentfarbe (9 characters), Kontenrahmen (10), Taetigkeitsart and
                    // Voranmeldung (20) are the only length-limited columns on Firmenprofil; as
                    // everywhere here, SQLite does not enforce those limits.
                    b.Property<string>("Akzentfarbe")
                        .IsRequired()
                        .HasMaxLength(9)
                        .HasColumnType("TEXT");

                    // Most Firmenprofil strings are IsRequired and therefore NOT NULL; LogoPfad
                    // and VerfahrensdokuJson are the only nullable strings.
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

                    // KilometerSatz, the Mahngebuehr values, StandardStundensatz and
                    // StandardUstSatz are 64-bit integers, while the day counts and
                    // ZeittaktMinuten are 32-bit ints.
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

                    // Only the primary key is indexed, and nothing in the schema limits
                    // Firmenprofile to a single row.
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

                    b.Property<DateOnly>("AufbewahrenBis")
                        .HasColumnType("TEXT");

                    // BezugId is a required Guid here, unlike the optional BezugId on Ereignisse;
                    // with BezugTyp it forms a plain pair without a relationship, so the database
                    // does not check it.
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

                    // Groesse is a 64-bit integer, so values beyond the 32-bit range fit.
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

                    // RelativerPfad is unique, so two Archivdateien cannot record the same path;
                    // saving a second row with an existing path fails.
                    b.HasIndex("RelativerPfad")
                        .IsUnique();

                    // BezugTyp leads the index, so it serves lookups by BezugTyp alone or by
                    // BezugTyp plus BezugId, but not by BezugId alone.
                    b.HasIndex("BezugTyp", "BezugId");

                    b.ToTable("Archivdateien", (string)null, t =>
                        {
                            t.HasTrigger("trg_Archivdateien_Delete");

                            t.HasTrigger("trg_Archivdateien_Update");
                        });
                });

            modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
                {
                    // AuditEintrag is the only entity with a long key and the only key with
                    // ValueGeneratedOnAdd: on SQLite, an INTEGER primary key aliases the rowid, so
                    // the database assigns the next value on insert and EF reads it back after the
                    // save.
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

                    // EntitaetId is text rather than a Guid, so it can hold keys of either type
                    // used here, Guid or long, as strings; EntitaetTyp beside it is required text.
                    b.Property<string>("EntitaetId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EntitaetTyp")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Hash and VorgaengerHash are both required and limited to 64 characters;
                    // neither has an index or unique constraint, so the schema itself does not
                    // order or link the entries by them.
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

                    // Zeitpunkt is the only timestamp on AuditEintrag, which has no ErstelltAm or
                    // GeaendertAm columns.
                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // EntitaetTyp leads, so the index serves all entries of one type, or of one
                    // type and id.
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

                    // KundeId is optional on Termin, and no relationship is declared for it, so
                    // unlike the other KundeId columns it is not checked against Kunden and does
                    // not block deleting a customer.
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

                    // Erledigt leads, so open or completed Termine can be read in Datum order or
                    // within a Datum range with one seek.
                    b.HasIndex("Erledigt", "Datum");

                    b.ToTable("Termine", (string)null);
                });

            // Relationships are added in separate blocks that reopen entities configured above.
            // Each HasOne names the principal by type name and passes null for the navigation, so
            // the dependent has no reference property; WithMany without a name leaves the
            // principal without a collection.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
                {
                    // Restrict with IsRequired: the KundeId must match an existing Kunde, and
                    // deleting a Kunde that still has Arbeitseintraege fails instead of removing
                    // or clearing them. For example, a Kunde with one Arbeitseintrag can be
                    // deleted only after that entry is deleted or moved to another customer.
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

            // Cascade: deleting a Beleg also deletes its BelegPositionen, both in the database and
            // for positions EF is tracking. WithMany names the Positionen collection on Beleg,
            // declared at the end.
            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Positionen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Mahnung depends on two principals, both with Restrict: its Kunde and, through
            // RechnungId, a Beleg. A Beleg with even one Mahnung therefore cannot be deleted, so
            // its cascades to BelegPositionen and Zahlungen never run while a Mahnung points at
            // it.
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

            modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // Zahlung cascades like BelegPosition: deleting a Beleg removes its Zahlungen, and the
            // Zahlungen collection on Beleg is the navigation for this side.
            modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
                {
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Zahlungen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Ereignisse and Anliegen use the same required restrict link to Kunde, so together
            // with the other Kunde dependents they must all be gone before a Kunde can be deleted;
            // Termin's KundeId is not among them.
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

            // Declares the two collection navigations on Beleg that the cascade relationships
            // above refer to by name; they are Beleg's only navigations in this model.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Navigation("Positionen");

                    b.Navigation("Zahlungen");
                });
#pragma warning restore 612, 618
        }
    }
}
