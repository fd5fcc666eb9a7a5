/*
 * Builds the complete entity model the database has once ZehnTageRegel.Up has run, through one
 * ModelBuilder, and the attributes bind that model to GewerbeDbContext and the migration id.
 * Entities are named by strings and built in three passes over the same builder. First, each type
 * gets its columns, key and table, plus indexes and declared triggers where it has them. Next, the
 * relationships to Kunde and Beleg are added with their delete rules. Last, the two collection
 * navigations on Beleg are set. Every long, int and bool maps to INTEGER, and every Guid, date and
 * time maps to TEXT.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(GewerbeDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261213071011_ZehnTageRegel")]
    partial class ZehnTageRegel
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            // Records the EF Core version that produced this model as an annotation. It is
            // metadata only and changes no table.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            // Arbeitseintrag rows map to the table Arbeitseintraege. Guids such as Id and KundeId
            // live in TEXT columns, so SQLite compares the key and every reference to it as
            // strings.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    // This optional id is a plain nullable TEXT column. It is indexed, but the
                    // relationship pass below gives Arbeitseintrag a foreign key only on KundeId,
                    // so SQLite does not check that this id exists anywhere.
                    b.Property<System.Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .HasColumnType("TEXT");

                    // Von and Bis are optional TimeOnly values stored as TEXT. Either may be NULL
                    // independently of the other, and the model relates neither to Datum or
                    // PauseMinuten.
                    b.Property<System.TimeOnly?>("Bis")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    // ErstelltAm and GeaendertAm are non-nullable DateTime values stored as TEXT,
                    // so each row must carry both timestamps. The same pair appears on every other
                    // entity in this model except AuditEintrag.
                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Kilometer, Stunden and Stundensatz are long values in INTEGER columns. They
                    // hold whole numbers only, so sums over them in SQL stay exact and carry no
                    // floating-point rounding.
                    b.Property<long>("Kilometer")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("KundeId")
                        .HasColumnType("TEXT");

                    // PauseMinuten is a non-nullable int, so a row can't leave it NULL and must
                    // always store a number.
                    b.Property<int>("PauseMinuten")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("RechnungId")
                        .HasColumnType("TEXT");

                    // Status is NOT NULL and limited to 20 characters in the model. SQLite keeps
                    // TEXT unbounded and stores longer strings anyway, so this limit, like every
                    // HasMaxLength here, is not a database check.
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

                    // TimerStartUtc is an optional DateTime stored as TEXT. While it is NULL, the
                    // row holds no start instant.
                    b.Property<System.DateTime?>("TimerStartUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.TimeOnly?>("Von")
                        .HasColumnType("TEXT");

                    // Id is the primary key, so inserting a second row with the same Guid fails
                    // with a constraint error.
                    b.HasKey("Id");

                    // AnliegenId, RechnungId and Status each get their own single-column index for
                    // lookups by that value alone. None of the three is unique, so many entries
                    // may share one Anliegen, one Rechnung or one status.
                    b.HasIndex("AnliegenId");

                    b.HasIndex("RechnungId");

                    b.HasIndex("Status");

                    // This composite index is ordered KundeId, then Datum. It serves queries for
                    // one customer, optionally narrowed or sorted by date, but it cannot serve
                    // queries on Datum alone. DateOnly TEXT uses the yyyy-MM-dd layout, so string
                    // order within one customer equals date order.
                    b.HasIndex("KundeId", "Datum");

                    // Passing null as the schema keeps the table in SQLite's default schema, as
                    // every ToTable call in this model does.
                    b.ToTable("Arbeitseintraege", (string)null);
                });

            // Leistungsnachweis stores its entries in the single required TEXT column
            // EintraegeJson and has no child table. It also holds a required date range Von to Bis
            // and optional signature fields.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Leistungsnachweis", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<int>("AnzahlFotos")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Bemerkung")
                        .HasColumnType("TEXT");

                    // Bis and Von are both required dates, so both ends of the range must be set.
                    // Nothing in the model requires Von to be on or before Bis.
                    b.Property<System.DateOnly>("Bis")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    // EintraegeJson is NOT NULL, so every row must store some string here. The
                    // model neither reads nor validates the JSON content.
                    b.Property<string>("EintraegeJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<long>("Kilometer")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("KundeId")
                        .HasColumnType("TEXT");

                    // Nummer is required, limited to 40 characters in the model, and unique
                    // through the index further down.
                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Ort")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("Stunden")
                        .HasColumnType("INTEGER");

                    // UnterschriebenAm and Unterzeichner are both optional and set independently.
                    // The model does not require one whenever the other is present.
                    b.Property<System.DateTime?>("UnterschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Unterzeichner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Von")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // Unique index: inserting a Leistungsnachweis, or changing one to a Nummer
                    // that another row already has, fails with a SQLite constraint error.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    // The table options declare two database triggers by name. HasTrigger only
                    // informs EF Core and creates no trigger. With triggers declared, the SQLite
                    // provider saves changes to this table without a RETURNING clause, which is
                    // the mode EF Core requires for tables that have triggers.
                    b.ToTable("Leistungsnachweise", (string)null, t =>
                        {
                            t.HasTrigger("trg_Leistungsnachweise_Delete");

                            t.HasTrigger("trg_Leistungsnachweise_Update");
                        });
                });

            // Bankumsatz rows map to Bankumsaetze, with Betrag as a long INTEGER. The optional
            // BelegId, BuchungId and ZahlungId columns can hold ids of other records. Of these,
            // only ZahlungId is indexed, and no foreign key is declared for any of them.
            modelBuilder.Entity("Gewerbe.Core.Bank.Bankumsatz", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BelegId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Betrag")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("BuchungId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Buchungsdatum")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Hash is required and limited to 64 characters in the model. It is unique
                    // through the index below, so two rows with an equal Hash can't coexist, and
                    // inserting the second one raises a constraint error.
                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Iban and Konto are both optional and each limited to 34 characters in the
                    // model.
                    b.Property<string>("Iban")
                        .HasMaxLength(34)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ImportId")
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

                    // Valuta is optional, unlike Buchungsdatum, which every row must carry.
                    b.Property<System.DateOnly?>("Valuta")
                        .HasColumnType("TEXT");

                    b.Property<string>("Verwendungszweck")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Waehrung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ZahlungId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The Buchungsdatum index works for date ranges because yyyy-MM-dd text sorts
                    // chronologically. Range filters and ordering by booking date can use it
                    // directly.
                    b.HasIndex("Buchungsdatum");

                    b.HasIndex("Hash")
                        .IsUnique();

                    b.HasIndex("Status");

                    // The ZahlungId index finds the bank rows that carry a given payment id. It is
                    // not unique, so several rows may hold the same ZahlungId.
                    b.HasIndex("ZahlungId");

                    b.ToTable("Bankumsaetze", (string)null);
                });

            // Basiszins stores a long Satz for each GueltigAb date. The unique index on GueltigAb
            // allows only one row per start date.
            modelBuilder.Entity("Gewerbe.Core.Belege.Basiszins", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("GueltigAb")
                        .HasColumnType("TEXT");

                    // Satz is a long INTEGER, so this rate column holds whole numbers only.
                    b.Property<long>("Satz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("GueltigAb")
                        .IsUnique();

                    b.ToTable("Basiszinsen", (string)null);
                });

            // Beleg is the document table. It keeps the totals SummeNetto, SummeSteuer and
            // SummeBrutto as long INTEGER values and stores the recipient address inline through a
            // complex property. It is the principal of the Positionen and Zahlungen collections,
            // which are declared later.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    // Abschlagsnummer is a nullable int, so only rows that need it store a value.
                    b.Property<int?>("Abschlagsnummer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AbsenderJson")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Belegdatum")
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

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    // FaelligAm, GueltigBis, LeistungVon and LeistungBis are all optional dates
                    // stored as TEXT, and any of them may be NULL.
                    b.Property<System.DateOnly?>("FaelligAm")
                        .HasColumnType("TEXT");

                    // Festgeschrieben is a bool stored as INTEGER 0 or 1, next to the optional
                    // FestgeschriebenAm timestamp. The model does not force the timestamp to be
                    // set when the flag is 1.
                    b.Property<bool>("Festgeschrieben")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("FestgeschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("GueltigBis")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IstKleinunternehmer")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("KundenReferenz")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("LeistungBis")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("LeistungVon")
                        .HasColumnType("TEXT");

                    b.Property<long>("Nachlass")
                        .HasColumnType("INTEGER");

                    // Nummer is optional here, unlike every other Nummer column in this model. The
                    // unique index further down is filtered to non-NULL values, so any number of
                    // rows can still lack a number.
                    b.Property<string>("Nummer")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // QuellBelegId and StorniertDurchId hold ids of other Belege as plain optional
                    // TEXT. Only QuellBelegId is indexed, and the relationship pass declares no
                    // key on either column.
                    b.Property<System.Guid?>("QuellBelegId")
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

                    b.Property<System.Guid?>("StorniertDurchId")
                        .HasColumnType("TEXT");

                    // The three totals are stored values. Nothing in the model computes them from
                    // the BelegPosition rows or keeps them in step with those rows.
                    b.Property<long>("SummeBrutto")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SummeNetto")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SummeSteuer")
                        .HasColumnType("INTEGER");

                    // Typ and Status are required, each with a 20-character model limit, and they
                    // are indexed together further down.
                    b.Property<string>("Typ")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Uebernommen")
                        .HasColumnType("INTEGER");

                    // Empfaenger is a complex property: its six fields are stored as columns of
                    // Belege itself, each named with the Empfaenger_ prefix, not in a separate
                    // table. Dictionary<string, object> is the property bag the model uses in
                    // place of the Anschrift CLR type.
                    b.ComplexProperty<Dictionary<string, object>>("Empfaenger", "Gewerbe.Core.Belege.Beleg.Empfaenger#Anschrift", b1 =>
                        {
                            // The complex value itself can't be null. Every inner column is also
                            // NOT NULL, so each Beleg row must carry all six address values.
                            b1.IsRequired();

                            // Land is limited to 2 characters in the model only, and SQLite does
                            // not enforce that limit.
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

                    // Id is the primary key. Mahnung.RechnungId, BelegPosition.BelegId and
                    // Zahlung.BelegId point at this key through the relationships declared later.
                    b.HasKey("Id");

                    b.HasIndex("AnliegenId");

                    // This is a partial unique index. The filter keeps NULL numbers out of the
                    // index, so many Belege may have no number, while every assigned Nummer must
                    // be unique. For example, two rows with a NULL Nummer are both accepted, but a
                    // second row with the same non-NULL Nummer is rejected.
                    b.HasIndex("Nummer")
                        .IsUnique()
                        .HasFilter("Nummer IS NOT NULL");

                    b.HasIndex("QuellBelegId");

                    // The composite index KundeId, Belegdatum lets per-customer lists filter and
                    // sort by document date. Because KundeId leads, it also serves the KundeId
                    // foreign key.
                    b.HasIndex("KundeId", "Belegdatum");

                    // The composite index Typ, Status suits queries that fix the type and then the
                    // status. A query on Status alone can't use it, because Status is not the
                    // leading column.
                    b.HasIndex("Typ", "Status");

                    // Two triggers are declared for Belege. As with the other tables, this only
                    // switches how EF Core saves changes and creates no trigger.
                    b.ToTable("Belege", (string)null, t =>
                        {
                            t.HasTrigger("trg_Belege_Festschreibung_Delete");

                            t.HasTrigger("trg_Belege_Festschreibung_Update");
                        });
                });

            // BelegPosition rows belong to one Beleg through the required BelegId, which has
            // cascade delete, and carry a Reihenfolge used by the index below.
            modelBuilder.Entity("Gewerbe.Core.Belege.BelegPosition", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    // AbzugVonBelegId can hold another Beleg's id as plain optional data. This
                    // model gives it no index and no declared key.
                    b.Property<System.Guid?>("AbzugVonBelegId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ArtikelId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BelegId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Einheit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Einzelpreis, Gesamt, Menge, RabattProzent and UstSatz are all long INTEGER
                    // values. Gesamt is stored, and the model holds no formula that links it to
                    // the other columns.
                    b.Property<long>("Einzelpreis")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<long>("Gesamt")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Menge")
                        .HasColumnType("INTEGER");

                    b.Property<long>("RabattProzent")
                        .HasColumnType("INTEGER");

                    // Reihenfolge is a non-nullable int. Paired with BelegId in the index below,
                    // it lets one Beleg's positions be read in order. That index is not unique, so
                    // two positions of the same Beleg may share a value.
                    b.Property<int>("Reihenfolge")
                        .HasColumnType("INTEGER");

                    // UstKategorie is required and limited to 4 characters in the model.
                    b.Property<string>("UstKategorie")
                        .IsRequired()
                        .HasMaxLength(4)
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("BelegId", "Reihenfolge");

                    // Three triggers are declared for BelegPositionen, one each for insert, update
                    // and delete. Each declaration only tells EF Core not to rely on RETURNING
                    // when saving to this table.
                    b.ToTable("BelegPositionen", (string)null, t =>
                        {
                            t.HasTrigger("trg_BelegPositionen_Delete");

                            t.HasTrigger("trg_BelegPositionen_Insert");

                            t.HasTrigger("trg_BelegPositionen_Update");
                        });
                });

            // Mahnung rows hold a Stufe, several amounts, dates and an inline Empfaenger address.
            // Each row references both a Kunde through KundeId and a Beleg through RechnungId.
            modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    // AbsenderJson is required here, while the column with the same name on Beleg
                    // is optional.
                    b.Property<string>("AbsenderJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Gebuehren, Gesamt, OffenerBetrag, Pauschale, Zinsen and Zinssatz are long
                    // INTEGER values stored as written. The model does not compute Gesamt from the
                    // others.
                    b.Property<long>("Gebuehren")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Gesamt")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("NeueFrist")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("OffenerBetrag")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Pauschale")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("RechnungId")
                        .HasColumnType("TEXT");

                    // Stufe is an int that also forms the second column of the composite index
                    // with RechnungId. Zinstage is an int as well.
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

                    // This has the same Anschrift shape and Empfaenger_ column names as on Beleg,
                    // stored inline in Mahnungen and equally required.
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

                    // Nummer is unique, so SQLite rejects a second Mahnung with an existing
                    // number.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    // This non-unique index is led by RechnungId. It finds all rows for one
                    // RechnungId ordered by Stufe and serves the RechnungId foreign key. The same
                    // RechnungId and Stufe may appear together more than once.
                    b.HasIndex("RechnungId", "Stufe");

                    b.ToTable("Mahnungen", (string)null, t =>
                        {
                            t.HasTrigger("trg_Mahnungen_Delete");

                            t.HasTrigger("trg_Mahnungen_Update");
                        });
                });

            // Nummernkreis stores a Muster, a Jahr, a LetzteNummer and a JaehrlichZuruecksetzen
            // flag for each Schluessel.
            modelBuilder.Entity("Gewerbe.Core.Belege.Nummernkreis", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // The model only stores JaehrlichZuruecksetzen and Jahr. No column default,
                    // constraint or declared trigger ties LetzteNummer to Jahr.
                    b.Property<bool>("JaehrlichZuruecksetzen")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Jahr")
                        .HasColumnType("INTEGER");

                    // LetzteNummer is an int, so its range ends at int.MaxValue (2147483647).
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

                    // Unique index on Schluessel: each key can have only one row, so a second
                    // insert with the same key fails.
                    b.HasIndex("Schluessel")
                        .IsUnique();

                    b.ToTable("Nummernkreise", (string)null);
                });

            // WiederkehrendeRechnung keeps its positions as required JSON text and has a required
            // Intervall string. Its dates are Beginn (required), Ende (optional), LetzteErzeugung
            // (optional) and NaechstesDatum (required), and Aktiv is a 0/1 flag.
            modelBuilder.Entity("Gewerbe.Core.Belege.WiederkehrendeRechnung", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AnzahlErzeugt")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateOnly>("Beginn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Betreff")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("Ende")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Intervall")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("LetzteErzeugung")
                        .HasColumnType("TEXT");

                    // NaechstesDatum is required, so every row carries a next date, whether Aktiv
                    // is 0 or 1.
                    b.Property<System.DateOnly>("NaechstesDatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("PositionenJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // Composite index Aktiv, NaechstesDatum: Aktiv is stored as 0 or 1, so a query
                    // for Aktiv = 1 and NaechstesDatum on or before a given day reads one
                    // contiguous slice of the index.
                    b.HasIndex("Aktiv", "NaechstesDatum");

                    b.ToTable("WiederkehrendeRechnungen", (string)null);
                });

            // Each Zahlung belongs to one Beleg through the required BelegId, which has cascade
            // delete. It carries a long Betrag, a Datum and an Art of at most 20 characters.
            modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BelegId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Betrag")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The BelegId index serves the cascade relationship, and the Datum index
                    // serves date-range queries over payments.
                    b.HasIndex("BelegId");

                    b.HasIndex("Datum");

                    b.ToTable("Zahlungen", (string)null);
                });

            // Fahrt rows carry a required FahrzeugId and optional ArbeitseintragId, BuchungId and
            // KundeId. The relationship pass declares no key for Fahrt, so SQLite checks none of
            // these ids.
            modelBuilder.Entity("Gewerbe.Core.Fahrten.Fahrt", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ArbeitseintragId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BuchungId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("FahrzeugId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Festgeschrieben")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("FestgeschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Kilometer is required, while KmStart and KmEnde are nullable, and the model
                    // does not derive Kilometer from the two readings. For example, a row with
                    // KmStart 12000 and KmEnde 12045 may store any Kilometer value, and nothing
                    // here makes it 45.
                    b.Property<long>("Kilometer")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("KmEnde")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("KmStart")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("KundeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    // Start, Ziel and Zweck are required, with model limits of 200, 200 and 300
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

                    // The composite index FahrzeugId, Datum returns one vehicle's rows in date
                    // order.
                    b.HasIndex("FahrzeugId", "Datum");

                    // Update and delete triggers are declared for Fahrten, which, like Belege,
                    // also has Festgeschrieben and FestgeschriebenAm columns.
                    b.ToTable("Fahrten", (string)null, t =>
                        {
                            t.HasTrigger("trg_Fahrten_Delete");

                            t.HasTrigger("trg_Fahrten_Update");
                        });
                });

            // Fahrzeug has no index beyond its key. Archiviert is a 0/1 flag, and Kennzeichen is
            // optional.
            modelBuilder.Entity("Gewerbe.Core.Fahrten.Fahrzeug", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kennzeichen")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Fahrzeuge", (string)null);
                });

            // Buchung is the entity whose table Up changes. Its FaelligAm, BezahltAm and
            // Wiederkehrend columns feed the UPDATE, and Zugehoerigkeitsjahr holds the result.
            modelBuilder.Entity("Gewerbe.Core.Finanzen.Buchung", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Belegdatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("Belegnummer")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // BezahltAm and FaelligAm are nullable DateOnly values stored as yyyy-MM-dd
                    // text. The UPDATE in Up skips rows where either is NULL and reads characters
                    // 6 to 10 as the month-day part.
                    b.Property<System.DateOnly?>("BezahltAm")
                        .HasColumnType("TEXT");

                    b.Property<long>("Brutto")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ERechnungFormat")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("FaelligAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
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

                    // Nutzungsdauer is a nullable int, and the model sets no range for it.
                    b.Property<int?>("Nutzungsdauer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Partner")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Steuer")
                        .HasColumnType("INTEGER");

                    // Storniert is a 0/1 flag with an optional StornoGrund next to it. The model
                    // accepts either one without the other.
                    b.Property<bool>("Storniert")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StornoGrund")
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    // Wiederkehrend is stored as INTEGER 0 or 1, and the SQL in Up selects only
                    // rows where it equals 1.
                    b.Property<bool>("Wiederkehrend")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Zahlungsart")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // This nullable int matches the column that Up adds. For the fill in Up,
                    // FaelligAm 2027-01-03 with BezahltAm 2026-12-30 gives '01-03' and '12-30',
                    // both in range, so the row gets 2027. Rows outside the range stay NULL.
                    b.Property<int?>("Zugehoerigkeitsjahr")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The Belegdatum and BezahltAm indexes serve date filters, since yyyy-MM-dd
                    // text sorts in date order. Neither index is unique.
                    b.HasIndex("Belegdatum");

                    b.HasIndex("BezahltAm");

                    // Nummer is required and unique, so each Buchung needs a distinct number, and
                    // SQLite rejects duplicates.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.ToTable("Buchungen", (string)null);
                });

            // Artikel has no index besides its key. Its Nummer is required but, unlike
            // Buchung.Nummer, not unique.
            modelBuilder.Entity("Gewerbe.Core.Katalog.Artikel", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Artikel", (string)null);
                });

            // Ereignis rows belong to a Kunde and carry an optional BezugTyp string and BezugId
            // Guid. Neither of these two columns is checked against another table.
            modelBuilder.Entity("Gewerbe.Core.Kunden.Ereignis", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BezugId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BezugTyp")
                        .HasColumnType("TEXT");

                    b.Property<string>("Details")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("KundeId")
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

                    b.Property<System.DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The composite index KundeId, Zeitpunkt returns one customer's events in time
                    // order and serves the KundeId foreign key.
                    b.HasIndex("KundeId", "Zeitpunkt");

                    // Update and delete triggers are declared for Ereignisse, and EF Core knows
                    // only their names.
                    b.ToTable("Ereignisse", (string)null, t =>
                        {
                            t.HasTrigger("trg_Ereignisse_Delete");

                            t.HasTrigger("trg_Ereignisse_Update");
                        });
                });

            // Kunde is the principal of seven of the ten relationships declared below. Every text
            // column of Kunde is NOT NULL, so a missing value can't be stored as NULL.
            modelBuilder.Entity("Gewerbe.Core.Kunden.Kunde", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Firmenname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    // Kundennummer is required, limited to 40 characters in the model and unique
                    // through the index below. BisherigeKundennummer is a separate required column
                    // without an index.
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

                    // ZahlungszielTage is a nullable int, unlike StandardZahlungszielTage on
                    // Firmenprofil, which is a non-nullable int.
                    b.Property<int?>("ZahlungszielTage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Zusatz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The Archiviert index holds only the values 0 and 1, so it narrows little
                    // beyond splitting archived from other customers.
                    b.HasIndex("Archiviert");

                    // Unique index: two Kunden can't share a Kundennummer.
                    b.HasIndex("Kundennummer")
                        .IsUnique();

                    b.ToTable("Kunden", (string)null);
                });

            // Anliegen rows belong to a Kunde. They have required Nummer, Titel, Kanal, Prioritaet
            // and Status, a required EingangAm, and the optional dates AbgeschlossenAm,
            // Wiedervorlage and Wunschtermin.
            modelBuilder.Entity("Gewerbe.Core.Kundenanliegen.Anliegen", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("AbgeschlossenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Beschreibung")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("EingangAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kanal")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("KundeId")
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

                    b.Property<System.DateOnly?>("Wiedervorlage")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("Wunschtermin")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Nummer is unique. A separate Status index and a composite KundeId, EingangAm
                    // index serve per-customer lists ordered by EingangAm.
                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.HasIndex("Status");

                    b.HasIndex("KundeId", "EingangAm");

                    b.ToTable("Anliegen", (string)null);
                });

            // Lizenzstand holds an optional Code of up to 1000 characters and two required dates.
            // Nothing in the model limits the table to one row.
            modelBuilder.Entity("Gewerbe.Core.Lizenzierung.Lizenzstand", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Code")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Testbeginn")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("ZuletztGesehen")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Lizenzstand", (string)null);
                });

            // Firmenprofil stores settings in one wide row: many required text columns, int and
            // long defaults, and 0/1 flags. Nothing in the model limits the table to a single row.
            modelBuilder.Entity("Gewerbe.Core.Profil.Firmenprofil", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    // Akzentfarbe is required and limited to 9 characters in the model.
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

                    // Bool settings such as Dauerfristverlaengerung are stored as INTEGER 0 or 1,
                    // and each is NOT NULL.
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

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<bool>("EstVorauszahlung")
                        .HasColumnType("INTEGER");

                    // FahrtPauschaleSatz, KilometerSatz, MahngebuehrStufe1, MahngebuehrStufe2,
                    // StandardStundensatz and StandardUstSatz are long INTEGER values, so they
                    // hold whole numbers only.
                    b.Property<long>("FahrtPauschaleSatz")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Finanzamt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Firmenname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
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

                    // KleinunternehmerSeit and Taetigkeitsbeginn are this entity's only dates, and
                    // both are nullable.
                    b.Property<System.DateOnly?>("KleinunternehmerSeit")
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

                    // LogoPfad, SmtpPasswort and VerfahrensdokuJson are the only nullable strings
                    // in Firmenprofil. Every other string column is NOT NULL.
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

                    // SmtpPort is a non-nullable int, and the model sets no range for it.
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

                    b.Property<System.DateOnly?>("Taetigkeitsbeginn")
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

                    // ZeittaktMinuten is a non-nullable int, with no default or range set by the
                    // model.
                    b.Property<int>("ZeittaktMinuten")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ZugferdStandard")
                        .HasColumnType("INTEGER");

                    // Firmenprofile has no index other than the key on Id.
                    b.HasKey("Id");

                    b.ToTable("Firmenprofile", (string)null);
                });

            // Archivdatei describes a file by RelativerPfad, Dateiname, MimeType, a long Groesse
            // and a Sha256 text. A BezugTyp and BezugId pair names what the file refers to, and
            // ArchiviertAm and AufbewahrenBis record its dates.
            modelBuilder.Entity("Gewerbe.Core.Protokoll.Archivdatei", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ArchiviertAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("AufbewahrenBis")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BezugId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BezugTyp")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Dateiname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<long>("Groesse")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MimeType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RelativerPfad")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Sha256 is required, limited to 64 characters in the model, and not indexed.
                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique RelativerPfad: two rows can't name the same path, so adding a second
                    // row for an existing path fails.
                    b.HasIndex("RelativerPfad")
                        .IsUnique();

                    // The composite index BezugTyp, BezugId finds all files for one referenced
                    // record. The pair is not a foreign key.
                    b.HasIndex("BezugTyp", "BezugId");

                    // Update and delete triggers are declared for Archivdateien, which affects
                    // only how EF Core saves changes to this table.
                    b.ToTable("Archivdateien", (string)null, t =>
                        {
                            t.HasTrigger("trg_Archivdateien_Delete");

                            t.HasTrigger("trg_Archivdateien_Update");
                        });
                });

            // AuditEintrag is the only entity with a long key and the only one without ErstelltAm
            // and GeaendertAm. Each row names the affected entity by type and id text, carries old
            // and new values as optional JSON, and has a required Hash and VorgaengerHash.
            modelBuilder.Entity("Gewerbe.Core.Protokoll.AuditEintrag", b =>
                {
                    // ValueGeneratedOnAdd on a long INTEGER key means SQLite assigns the value on
                    // insert, unlike the Guid keys elsewhere, none of which is marked this way.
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

                    // EntitaetId is a string, so it is not tied to the Guid type used by most keys
                    // in this model.
                    b.Property<string>("EntitaetId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EntitaetTyp")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Hash and VorgaengerHash are both NOT NULL, with a 64-character model limit.
                    // Neither is indexed or unique.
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

                    b.Property<System.DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The composite index EntitaetTyp, EntitaetId returns all audit rows for one
                    // record.
                    b.HasIndex("EntitaetTyp", "EntitaetId");

                    // Update and delete triggers are declared for AuditEintraege. EF Core learns
                    // only their names and creates neither one.
                    b.ToTable("AuditEintraege", (string)null, t =>
                        {
                            t.HasTrigger("trg_AuditEintraege_Delete");

                            t.HasTrigger("trg_AuditEintraege_Update");
                        });
                });

            // Termin rows have a required Datum and Titel, optional times and an optional
            // BisDatum. They also have an optional Regel of up to 200 characters, an optional
            // Ausnahmen text, and the fields Erledigt, ErledigtAm and ErledigtBis.
            modelBuilder.Entity("Gewerbe.Core.Termine.Termin", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("AnliegenId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Ausnahmen")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("BisDatum")
                        .HasColumnType("TEXT");

                    b.Property<System.TimeOnly?>("BisUhrzeit")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Erledigt")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateOnly?>("ErledigtAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly?>("ErledigtBis")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("GeaendertAm")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("KundeId")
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

                    b.Property<System.TimeOnly?>("Uhrzeit")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    // Composite index Erledigt, Datum: Erledigt is stored as 0 or 1, so all rows
                    // with the same flag form one block ordered by date.
                    b.HasIndex("Erledigt", "Datum");

                    b.ToTable("Termine", (string)null);
                });

            // This second pass adds relationships. Each HasOne names its principal by string and
            // passes null for the navigation, so the dependent has only the foreign key property
            // and no reference to the principal object.
            modelBuilder.Entity("Gewerbe.Core.Arbeit.Arbeitseintrag", b =>
                {
                    // Required KundeId with Restrict: deleting a Kunde that still has
                    // Arbeitseintraege fails, so those rows must be removed or moved to another
                    // Kunde first. The same rule applies to the other Kunde relationships below.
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
                    // Cascade: deleting a Beleg also deletes its BelegPositionen, and
                    // WithMany("Positionen") names the collection on Beleg that holds them.
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Positionen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Mahnung has two required Restrict relationships, so neither the Kunde nor the Beleg
            // can be deleted while a Mahnung references it.
            modelBuilder.Entity("Gewerbe.Core.Belege.Mahnung", b =>
                {
                    b.HasOne("Gewerbe.Core.Kunden.Kunde", null)
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // RechnungId is the foreign key to Beleg despite its different name, and the
                    // composite index RechnungId, Stufe covers it.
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
                    // Cascade again: deleting a Beleg deletes its Zahlungen, which Beleg exposes
                    // as the Zahlungen collection. If a Mahnung still references the Beleg, the
                    // Restrict rule above makes the whole delete fail.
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

            // This third pass sets the Positionen and Zahlungen navigations on Beleg, the two
            // collections named in the cascade relationships above.
            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Navigation("Positionen");

                    b.Navigation("Zahlungen");
                });
#pragma warning restore 612, 618
        }
    }
}
