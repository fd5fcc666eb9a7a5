using System;
using Gewerbe.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    [DbContext(typeof(GewerbeDbContext))]
    [Migration("20261202165054_Preisnachlass")]
    partial class Preisnachlass
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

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

                    b.HasIndex("AnliegenId");

                    b.HasIndex("RechnungId");

                    b.HasIndex("Status");

                    b.HasIndex("KundeId", "Datum");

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

                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.ToTable("Leistungsnachweise", tb =>
                        {
                            tb.HasTrigger("trg_Leistungsnachweise_Delete");

                            tb.HasTrigger("trg_Leistungsnachweise_Update");
                        });
                });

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

                    b.HasIndex("GueltigAb")
                        .IsUnique();

                    b.ToTable("Basiszinsen", (string)null);
                });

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

                    b.HasKey("Id");

                    b.HasIndex("AnliegenId");

                    b.HasIndex("Nummer")
                        .IsUnique()
                        .HasFilter("Nummer IS NOT NULL");

                    b.HasIndex("QuellBelegId");

                    b.HasIndex("KundeId", "Belegdatum");

                    b.HasIndex("Typ", "Status");

                    b.ToTable("Belege", tb =>
                        {
                            tb.HasTrigger("trg_Belege_Festschreibung_Delete");

                            tb.HasTrigger("trg_Belege_Festschreibung_Update");
                        });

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
                });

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

                    b.Property<string>("UstKategorie")
                        .IsRequired()
                        .HasMaxLength(4)
                        .HasColumnType("TEXT");

                    b.Property<long>("UstSatz")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("BelegId", "Reihenfolge");

                    b.ToTable("BelegPositionen", tb =>
                        {
                            tb.HasTrigger("trg_BelegPositionen_Delete");

                            tb.HasTrigger("trg_BelegPositionen_Insert");

                            tb.HasTrigger("trg_BelegPositionen_Update");
                        });
                });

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

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.HasIndex("RechnungId", "Stufe");

                    b.ToTable("Mahnungen", tb =>
                        {
                            tb.HasTrigger("trg_Mahnungen_Delete");

                            tb.HasTrigger("trg_Mahnungen_Update");
                        });

                    b.ComplexProperty(typeof(System.Collections.Generic.Dictionary<string, object>), "Empfaenger", "Gewerbe.Core.Belege.Mahnung.Empfaenger#Anschrift", b1 =>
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

                    b.ToTable("Fahrten", tb =>
                        {
                            tb.HasTrigger("trg_Fahrten_Delete");

                            tb.HasTrigger("trg_Fahrten_Update");
                        });
                });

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

                    b.ToTable("Ereignisse", tb =>
                        {
                            tb.HasTrigger("trg_Ereignisse_Delete");

                            tb.HasTrigger("trg_Ereignisse_Update");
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

                    b.ToTable("Archivdateien", tb =>
                        {
                            tb.HasTrigger("trg_Archivdateien_Delete");

                            tb.HasTrigger("trg_Archivdateien_Update");
                        });
                });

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

                    b.Property<string>("VorgaengerHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("EntitaetTyp", "EntitaetId");

                    b.ToTable("AuditEintraege", tb =>
                        {
                            tb.HasTrigger("trg_AuditEintraege_Delete");

                            tb.HasTrigger("trg_AuditEintraege_Update");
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
                    b.HasOne("Gewerbe.Core.Belege.Beleg", null)
                        .WithMany("Positionen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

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

            modelBuilder.Entity("Gewerbe.Core.Belege.Zahlung", b =>
                {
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

            modelBuilder.Entity("Gewerbe.Core.Belege.Beleg", b =>
                {
                    b.Navigation("Positionen");

                    b.Navigation("Zahlungen");
                });
#pragma warning restore 612, 618
        }
    }
}
