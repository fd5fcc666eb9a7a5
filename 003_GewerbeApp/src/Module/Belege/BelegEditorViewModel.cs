using System.ComponentModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Katalog;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Belege;

/// <summary>Zahlung als Listenzeile.</summary>
public sealed record ZahlungZeile(Guid Id, DateOnly Datum, decimal Betrag, string Art, string Notiz);

/// <summary>Folgebeleg als Listenzeile.</summary>
public sealed record FolgeZeile(Guid Id, string Titel, string Nummer, string StatusText, StatusArt StatusArt, string Betrag);

/// <summary>Summenzeile der Positionstabelle.</summary>
public sealed record SummenZeile(string Text, string Betrag);

/// <summary>Eine Position des Belegs als beobachtbare Zeile für die Bearbeitung.</summary>
public sealed partial class PositionZeile : ObservableObject
{
    public Guid? Id { get; init; }
    public Guid? ArtikelId { get; init; }
    public Guid? AbzugVonBelegId { get; init; }
    public UstKategorie UstKategorie { get; init; }

    [ObservableProperty] private string _bezeichnung = "";
    [ObservableProperty] private string _beschreibung = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Gesamt))] private decimal _menge = 1;
    [ObservableProperty] private string _einheit = "Std.";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Gesamt))] private decimal _einzelpreis;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Gesamt))] private decimal _rabattProzent;
    [ObservableProperty] private decimal _ustSatz = 19;

    /// <summary>Netto der Position, gerundet wie am Beleg.</summary>
    public string Gesamt => Geld.Format(BelegSummenBerechnung.PositionsGesamt(Menge, Einzelpreis, RabattProzent));

    public PositionDaten AlsDaten() => new(Bezeichnung, Beschreibung, Menge, Einheit, Einzelpreis, RabattProzent,
        UstSatz, UstKategorie, ArtikelId, AbzugVonBelegId);

    public static PositionZeile Aus(BelegPosition p) => new()
    {
        Id = p.Id, ArtikelId = p.ArtikelId, AbzugVonBelegId = p.AbzugVonBelegId, UstKategorie = p.UstKategorie,
        Bezeichnung = p.Bezeichnung, Beschreibung = p.Beschreibung ?? "", Menge = p.Menge, Einheit = p.Einheit,
        Einzelpreis = p.Einzelpreis, RabattProzent = p.RabattProzent, UstSatz = p.UstSatz,
    };

    public static PositionZeile Aus(Artikel a) => new()
    {
        ArtikelId = a.Id, Bezeichnung = a.Bezeichnung, Beschreibung = a.Beschreibung, Einheit = a.Einheit,
        Einzelpreis = a.Einzelpreis, UstSatz = a.UstSatz,
    };
}

/// <summary>
/// Ein Beleg mit Kunde und Summen: Entwurf bearbeiten, prüfen und festschreiben, als PDF zeigen,
/// Zahlungen, Nachlass und Storno, Folgebelege und Versand.
/// </summary>
public sealed partial class BelegEditorViewModel(IDialogService dialoge, BelegService belege, KundenService kunden,
    KatalogService katalog, VersandService versand, EmailVersand email, BelegAktionen aktionen, Navigation navigation,
    Benachrichtigung info, IUhr uhr) : SeiteViewModel(dialoge)
{
    private bool _laedt;

    [ObservableProperty] private BelegMitKunde? _daten;
    [ObservableProperty] private IReadOnlyList<SummenZeile> _summen = [];
    [ObservableProperty] private IReadOnlyList<KundenListenEintrag> _kunden = [];
    [ObservableProperty] private IReadOnlyList<Artikel> _artikelliste = [];
    [ObservableProperty] private Artikel? _artikelAuswahl;
    [ObservableProperty] private PositionZeile? _positionAuswahl;
    [ObservableProperty] private IReadOnlyList<ZahlungZeile> _zahlungen = [];
    [ObservableProperty] private IReadOnlyList<FolgeZeile> _folgebelege = [];

    [ObservableProperty] private Guid _kundeId;
    [ObservableProperty] private DateTime? _belegdatum;
    [ObservableProperty] private DateTime? _leistungVon;
    [ObservableProperty] private DateTime? _leistungBis;
    [ObservableProperty] private DateTime? _faelligAm;
    [ObservableProperty] private DateTime? _gueltigBis;
    [ObservableProperty] private string _betreff = "";
    [ObservableProperty] private string _kundenReferenz = "";
    [ObservableProperty] private string _einleitung = "";
    [ObservableProperty] private string _schlusstext = "";

    public System.Collections.ObjectModel.ObservableCollection<PositionZeile> Positionen { get; } = [];

    public override string Titel => Daten?.Beleg.Nummer ?? "Beleg";

    private Beleg? B => Daten?.Beleg;

    public string Kopfzeile => B is { } b ? $"{b.Bezeichnung} {b.Anzeigenummer} · {StatusText}" : "";
    public string StatusText => B is { } b ? Anzeige.Status(b.Typ, b.Status, b.IstUeberfaellig(uhr.Heute), b.IstAbgelaufen(uhr.Heute), Teilbezahlt(b)).Text : "";
    public bool IstEntwurf => B is { Festgeschrieben: false };
    public bool IstGestellt => B is { Festgeschrieben: true };
    public bool HatERechnung => B?.ERechnung is ERechnungFormat.Zugferd or ERechnungFormat.XRechnung;
    public bool IstRechnung => B is { Typ: BelegTyp.Rechnung, Festgeschrieben: true };
    public bool IstAngebot => B is { Typ: BelegTyp.Angebot, Festgeschrieben: true };
    public bool IstOffenesAngebot => IstAngebot && B!.IstOffenerAuftrag;
    public bool IstOffenerAuftrag => B?.IstOffenerAuftrag == true;
    public bool IstAuftrag => B is { Typ: BelegTyp.Auftragsbestaetigung, Status: BelegStatus.Bestaetigt or BelegStatus.Aufgehoben };
    public bool HatFaelligkeit => B?.Typ == BelegTyp.Rechnung;
    public bool HatGueltigkeit => B?.Typ == BelegTyp.Angebot;

    private static bool Teilbezahlt(Beleg b) => b.Status == BelegStatus.Offen && b.Bezahlt > 0;

    /// <summary>Beim Zurückkehren auf die Seite den Beleg neu lesen (Folgebelege, Status).</summary>
    public override Task LadenAsync() => Daten is { } d ? LadeAsync(d.Beleg.Id) : Task.CompletedTask;

    public async Task LadeAsync(Guid belegId)
    {
        _laedt = true;
        try
        {
            Daten = await belege.LadenAsync(belegId);
            var b = Daten.Beleg;
            Kunden = await kunden.ListeAsync();
            Artikelliste = b.Festgeschrieben ? [] : await katalog.ListeAsync(false);
            (KundeId, Belegdatum, LeistungVon, LeistungBis, FaelligAm, GueltigBis) =
                (b.KundeId, Zeit(b.Belegdatum), Zeit(b.LeistungVon), Zeit(b.LeistungBis), Zeit(b.FaelligAm), Zeit(b.GueltigBis));
            (Betreff, KundenReferenz, Einleitung, Schlusstext) = (b.Betreff, b.KundenReferenz ?? "", b.Einleitung, b.Schlusstext);
            Positionen.Clear();
            foreach (var p in b.Positionen.OrderBy(p => p.Reihenfolge)) Hinzufuegen(PositionZeile.Aus(p));
            PositionAuswahl = null;
            Zahlungen = b.Zahlungen.OrderBy(z => z.Datum)
                .Select(z => new ZahlungZeile(z.Id, z.Datum, z.Betrag, Anzeige.Text(z.Art), z.Notiz ?? "")).ToList();
            Folgebelege = new[] { Daten.QuellBeleg }.Concat(Daten.Folgebelege).Append(Daten.StornoBeleg).OfType<Beleg>()
                .Select(f =>
                {
                    var (text, art) = Anzeige.Status(f.Typ, f.Status, f.IstUeberfaellig(uhr.Heute), f.IstAbgelaufen(uhr.Heute), Teilbezahlt(f));
                    var titel = f.Id == b.QuellBelegId ? "Aus " + f.Bezeichnung : f.Bezeichnung;
                    return new FolgeZeile(f.Id, titel, f.Anzeigenummer, text, art, Geld.Format(f.SummeBrutto));
                }).ToList();
            Rechne();
            HatAenderungen = false;
        }
        finally
        {
            _laedt = false;
        }
        OnPropertyChanged(string.Empty);
    }

    private static DateTime? Zeit(DateOnly? d) => d?.ToDateTime(TimeOnly.MinValue);
    private static DateOnly? Tag(DateTime? t) => t is { } z ? DateOnly.FromDateTime(z) : null;

    /// <summary>Netto, Steuer je Satz und Brutto aus den Positionen; bei gestellten Rechnungen dazu Bezahlt und Offen.</summary>
    private void Rechne()
    {
        var s = BelegSummenBerechnung.Berechne(Positionen.Select(p => p.AlsDaten()));
        var zeilen = new List<SummenZeile> { new("Netto", Geld.Format(s.Netto)) };
        zeilen.AddRange(s.SteuerZeilen.Select(z => new SummenZeile("Umsatzsteuer " + Geld.FormatProzent(z.Satz), Geld.Format(z.Steuer))));
        zeilen.Add(new("Brutto", Geld.Format(s.Brutto)));
        if (IstRechnung && B is { } b)
        {
            if (b.Nachlass > 0) zeilen.Add(new("Preisnachlass", Geld.Format(-b.Nachlass)));
            zeilen.Add(new("Bezahlt", Geld.Format(b.Bezahlt)));
            zeilen.Add(new("Offen", Geld.Format(b.OffenerBetrag)));
        }
        Summen = zeilen;
    }

    private static readonly HashSet<string> Formularfelder = [nameof(KundeId), nameof(Belegdatum), nameof(LeistungVon),
        nameof(LeistungBis), nameof(FaelligAm), nameof(GueltigBis), nameof(Betreff), nameof(KundenReferenz), nameof(Einleitung), nameof(Schlusstext)];

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_laedt && e.PropertyName is { } n && Formularfelder.Contains(n)) HatAenderungen = true;
    }

    private void Hinzufuegen(PositionZeile p)
    {
        p.PropertyChanged += (_, _) => PositionGeaendert();
        Positionen.Add(p);
        PositionAuswahl = p;
        PositionGeaendert();
    }

    /// <summary>Jede Änderung an einer Position zählt als ungespeichert und rechnet die Summen neu.</summary>
    private void PositionGeaendert()
    {
        if (_laedt) return;
        HatAenderungen = true;
        Rechne();
    }

    /// <summary>Speichert den Entwurf, wenn er geändert wurde.</summary>
    private async Task EntwurfSichernAsync(Guid id, bool immer = false)
    {
        if (!IstEntwurf || !(immer || HatAenderungen)) return;
        var kopf = new BelegKopf(Tag(Belegdatum) ?? throw new GeschaeftsregelException("Bitte das Belegdatum angeben."),
            Tag(LeistungVon), Tag(LeistungBis), Tag(FaelligAm), Tag(GueltigBis), Betreff, KundenReferenz, Einleitung, Schlusstext);
        await belege.EntwurfSpeichernAsync(id, KundeId, kopf, Positionen.Select(p => (p.Id, p.AlsDaten())).ToList());
        HatAenderungen = false;
    }

    [RelayCommand]
    private void PositionHinzufuegen() => Hinzufuegen(new PositionZeile());

    [RelayCommand]
    private void ArtikelHinzufuegen()
    {
        if (ArtikelAuswahl is { } a) Hinzufuegen(PositionZeile.Aus(a));
    }

    [RelayCommand]
    private void PositionEntfernen()
    {
        if (PositionAuswahl is { } p && Positionen.Remove(p)) PositionGeaendert();
    }

    [RelayCommand]
    private Task SpeichernAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        await EntwurfSichernAsync(d.Beleg.Id, immer: true);
        await LadeAsync(d.Beleg.Id);
    });

    [RelayCommand]
    private Task PruefenAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        await EntwurfSichernAsync(d.Beleg.Id);
        var hinweise = await belege.PruefenAsync(d.Beleg.Id);
        var format = await belege.GeplantesFormatAsync(d.Beleg.Id);
        var punkte = hinweise.Select(h => (h.Schwere == PruefSchwere.Fehler ? "Fehlt: " : "Hinweis: ") + h.Text).ToList();
        Dialoge.Hinweisliste("Prüfung", (punkte.Count == 0 ? "Alle Pflichtangaben sind vorhanden." : "Bitte prüfen Sie:")
            + " Format: " + Anzeige.RechnungsFormen.FirstOrDefault(f => f.Key == format).Value, punkte);
    });

    [RelayCommand]
    private Task FestschreibenAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        await EntwurfSichernAsync(d.Beleg.Id);
        if (await belege.NummernfolgePruefenAsync(d.Beleg.Id) is { } vorschlag)
        {
            if (NummernfolgeFrage.Stellen(Dialoge, vorschlag) is not { } altesFormat) return;
            await belege.NummernfolgeFestlegenAsync(d.Beleg.Id, vorschlag, altesFormat);
        }
        var nummer = await belege.NaechsteNummerAsync(d.Beleg.Id);
        if (!Dialoge.Bestaetigen(d.Beleg.Bezeichnung + " festschreiben",
                $"Der Beleg erhält die Nummer {nummer} und lässt sich danach nicht mehr ändern.", "Festschreiben")) return;
        await belege.FestschreibenAsync(d.Beleg.Id);
        await LadeAsync(d.Beleg.Id);
    });

    [RelayCommand]
    private Task PdfAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        await EntwurfSichernAsync(d.Beleg.Id);
        var (inhalt, dateiname, pfad) = await belege.PdfAsync(d.Beleg.Id);
        Dialoge.PdfAnzeigen(inhalt, dateiname, pfad ?? "");
    });

    [RelayCommand]
    private Task ERechnungAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        var (inhalt, dateiname) = await belege.ERechnungXmlAsync(d.Beleg.Id);
        if (Dialoge.DateiSpeichern("E-Rechnung speichern", dateiname, "E-Rechnung (*.xml)|*.xml") is not { } pfad) return;
        await File.WriteAllBytesAsync(pfad, inhalt);
        info.Zeige("E-Rechnung gespeichert");
    });

    [RelayCommand]
    private Task SendenAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        var mail = await versand.BelegAsync(d.Beleg.Id);
        if (await email.VersendenAsync(mail, d.Beleg.Id) is { } weg)
            info.Zeige(EmailVersand.Meldung(weg, mail.An));
    });

    [RelayCommand]
    private Task ZahlungErfassenAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        if (Dialoge.Zahlung(d.Beleg.Anzeigenummer, d.Beleg.OffenerBetrag, uhr.Heute) is not { } z) return;
        await belege.ZahlungErfassenAsync(d.Beleg.Id, z.Datum, z.Betrag, z.Art, z.Notiz);
        await LadeAsync(d.Beleg.Id);
    });

    [RelayCommand]
    private Task ZahlungEntfernenAsync(ZahlungZeile? zahlung) => Daten is not { } d || zahlung is null ? Task.CompletedTask : SicherAsync(async () =>
    {
        if (!Dialoge.Bestaetigen("Zahlung entfernen", $"Die Zahlung über {Geld.Format(zahlung.Betrag)} vom {Geld.FormatDatum(zahlung.Datum)} entfernen?",
                "Entfernen", gefaehrlich: true)) return;
        await belege.ZahlungEntfernenAsync(d.Beleg.Id, zahlung.Id);
        await LadeAsync(d.Beleg.Id);
    });

    [RelayCommand]
    private Task PreisnachlassAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        if (Dialoge.Preisnachlass(d.Beleg.Anzeigenummer, d.Beleg.SummeBrutto, d.Beleg.OffenerBetrag) is not { } n) return;
        await belege.PreisnachlassAsync(d.Beleg.Id, n.Betrag, n.Grund);
        await LadeAsync(d.Beleg.Id);
    });

    [RelayCommand]
    private Task StornierenAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        var nummer = await belege.NaechsteNummerAsync(d.Beleg.Id);
        if (!Dialoge.Bestaetigen("Rechnung stornieren",
                $"Zur Rechnung {d.Beleg.Nummer} wird die Stornorechnung {nummer} gestellt. Das lässt sich nicht rückgängig machen.",
                "Stornieren", gefaehrlich: true)) return;
        await aktionen.OeffnenAsync(await belege.StornierenAsync(d.Beleg.Id));
    });

    [RelayCommand]
    private Task AngenommenAsync() => Aendere(belege.AlsAngenommenAsync);

    [RelayCommand]
    private Task AbgelehntAsync() => Aendere(belege.AlsAbgelehntAsync);

    [RelayCommand]
    private Task AufhebenAsync() => Aendere(belege.AuftragAufhebenAsync);

    [RelayCommand]
    private Task AufhebungZuruecknehmenAsync() => Aendere(belege.AufhebungZuruecknehmenAsync);

    private Task Aendere(Func<Guid, CancellationToken, Task> aendern) => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        await aendern(d.Beleg.Id, default);
        await LadeAsync(d.Beleg.Id);
    });

    [RelayCommand]
    private Task AuftragsbestaetigungAsync() => Folgebeleg(belege.AuftragsbestaetigungAusAngebotAsync);

    [RelayCommand]
    private Task RechnungAsync() => Folgebeleg(B?.Typ == BelegTyp.Angebot ? belege.RechnungAusAngebotAsync : belege.RechnungAusAuftragAsync);

    [RelayCommand]
    private Task KopierenAsync() => Folgebeleg(belege.KopierenAsync);

    private Task Folgebeleg(Func<Guid, CancellationToken, Task<Guid>> erzeugen) => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
        await aktionen.OeffnenAsync(await erzeugen(d.Beleg.Id, default)));

    [RelayCommand]
    private Task AbschlagAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        var (soll, gestellt, anzahl) = await belege.AbschlagsstandAsync(d.Beleg.Id);
        var eingabe = Dialoge.Eingabe("Abschlagsrechnung",
            $"Auftragssumme {Geld.Format(soll)}, bisher {anzahl} Abschläge über {Geld.Format(gestellt)}, noch {Geld.Format(soll - gestellt)}.\n"
            + "Betrag in Euro oder Prozentsatz (z. B. 30 %):");
        if (string.IsNullOrWhiteSpace(eingabe)) return;
        var prozent = eingabe.Contains('%');
        if (!decimal.TryParse(eingabe.Replace("%", "").Replace("€", "").Trim(), NumberStyles.Number, Geld.De, out var wert))
            throw new GeschaeftsregelException("Bitte einen Betrag oder Prozentsatz angeben.");
        await aktionen.OeffnenAsync(await belege.AbschlagAsync(d.Beleg.Id, prozent ? null : wert, prozent ? wert : null));
    });

    [RelayCommand]
    private Task LoeschenAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        if (!Dialoge.Bestaetigen("Entwurf löschen", "Diesen Entwurf endgültig löschen?", "Löschen", gefaehrlich: true)) return;
        await belege.EntwurfLoeschenAsync(d.Beleg.Id);
        HatAenderungen = false;
        await navigation.ZurueckAsync();
    });

    [RelayCommand]
    private Task FolgebelegOeffnenAsync(FolgeZeile? zeile) =>
        zeile is null ? Task.CompletedTask : SicherAsync(() => aktionen.OeffnenAsync(zeile.Id));
}
