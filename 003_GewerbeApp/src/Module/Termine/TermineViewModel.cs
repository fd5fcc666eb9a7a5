/*
 * Drives the deadlines-and-appointments page. It loads deadlines for a chosen number of days,
 * filters them by kind and groups them by urgency for the list view. For the month view it fetches
 * calendar entries covering a six-week grid. Changing the view, the range, the year or the month
 * starts a reload through the generated property-change hooks, while a filter change only regroups
 * and rebuilds from data already in memory. Clicking a row or a calendar chip dispatches on the
 * deadline's action to create invoices, open records, write dunning letters or switch pages. A
 * separate command exports twelve months to an .ics file and remembers the chosen options in the
 * settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Fenster;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Termine;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Microsoft.Win32;

namespace Gewerbe.App.Module.Termine;

/// <summary>Der Kalender-Arbeitsplatz: Termine, Fristen und die offenen Schritte an einem Ort.</summary>
public sealed partial class TermineViewModel(
    IDialogService dialoge,
    FristenService fristen,
    KalenderService kalender,
    TerminAktionen terminAktionen,
    ArbeitService arbeit,
    BelegService belege,
    VorlagenService vorlagen,
    MahnService mahnungen,
    BelegAktionen belegAktionen,
    Navigation navigation,
    Benachrichtigung info,
    AppEinstellungen einstellungen,
    IUhr uhr) : SeiteViewModel(dialoge)
{
    /// <summary>
    /// Each constructor parameter is kept in a readonly field, except the dialog service, which is
    /// passed on to the base class.
    /// </summary>
    private readonly FristenService _fristen = fristen;
    private readonly KalenderService _kalender = kalender;
    private readonly TerminAktionen _terminAktionen = terminAktionen;
    private readonly ArbeitService _arbeit = arbeit;
    private readonly BelegService _belege = belege;
    private readonly VorlagenService _vorlagen = vorlagen;
    private readonly MahnService _mahnungen = mahnungen;
    private readonly BelegAktionen _belegAktionen = belegAktionen;
    private readonly Navigation _navigation = navigation;
    private readonly Benachrichtigung _info = info;
    private readonly AppEinstellungen _einstellungen = einstellungen;
    private readonly IUhr _uhr = uhr;

    /// <summary>Der vollständige, ungefilterte Bestand der letzten Abfrage.</summary>
    private IReadOnlyList<Frist> _alle = [];

    /// <summary>Die Einträge des angezeigten Monatsrasters, in einer Abfrage geholt.</summary>
    private IReadOnlyList<KalenderEintrag> _monatsEintraege = [];

    public override string Titel => "Termine & Fristen";

    /// <summary>Die umschaltbaren Ansichten.</summary>
    public IReadOnlyList<string> Ansichten { get; } = ["Liste", "Monat"];

    /// <summary>Die Filter, in der Reihenfolge der Auswahlliste.</summary>
    public IReadOnlyList<string> Filterwerte { get; } =
        ["Alle", "Rechnungen stellen", "Zahlungen", "Mahnen", "Termine", "Steuer"];

    /// <summary>Die wählbaren Zeiträume – bewusst fest, kein freies Feld.</summary>
    public IReadOnlyList<KeyValuePair<int, string>> Zeitraeume { get; } =
    [
        new(7, "nächste 7 Tage"),
        new(30, "nächste 30 Tage"),
        new(90, "nächste 90 Tage"),
        new(365, "nächstes Jahr"),
    ];

    /// <summary>Monatsnamen für den Sprung.</summary>
    public IReadOnlyList<KeyValuePair<int, string>> Monate { get; } =
        [.. Enumerable.Range(1, 12).Select(m => new KeyValuePair<int, string>(m, Geld.De.DateTimeFormat.GetMonthName(m)))];

    /// <summary>Zehn Jahre zurück bis fünf voraus, das neueste zuerst – kein freies Textfeld.</summary>
    public IReadOnlyList<int> Jahre { get; } =
        [.. Enumerable.Range(DateTime.Today.Year - 10, 16).Reverse()];

    /// <summary>Die Wochentage in deutscher Sprache, beginnend am Montag – so wie die Monatsansicht rechnet.</summary>
    public IReadOnlyList<string> Wochentage { get; } =
        [.. Enumerable.Range(0, 7).Select(i => Geld.De.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)((i + 1) % 7)))];

    /// <summary>Listenansicht (Standard) oder Monatskalender.</summary>
    [ObservableProperty] private string _ansicht = einstellungen.TermineAnsicht == "Monat" ? "Monat" : "Liste";

    /// <summary><c>true</c>, wenn der Kalender als Monat dargestellt wird.</summary>
    public bool IstMonat => Ansicht == "Monat";

    /// <summary>Der gewählte Filter; "Alle" blendet nichts aus.</summary>
    [ObservableProperty] private string _filter = "Alle";

    /// <summary>Der gewählte Zeitraum der Liste, in Tagen.</summary>
    [ObservableProperty] private int _tage = 30;

    /// <summary>Die sichtbaren Gruppen.</summary>
    [ObservableProperty] private IReadOnlyList<FristGruppe> _gruppen = [];

    /// <summary>Die Kopfzeile über der Liste.</summary>
    [ObservableProperty] private string _zusammenfassung = "";

    /// <summary>Jahr der Monatsansicht.</summary>
    [ObservableProperty] private int _jahr = uhr.Heute.Year;

    /// <summary>Monat der Monatsansicht (1 bis 12).</summary>
    [ObservableProperty] private int _monat = uhr.Heute.Month;

    /// <summary>Die sechs Wochen des Gitters.</summary>
    [ObservableProperty] private IReadOnlyList<KalenderWoche> _wochen = [];

    /// <summary>Der Tag, dessen Einträge daneben stehen.</summary>
    [ObservableProperty] private KalenderTag? _gewaehlterTag;

    /// <summary>Die Überschrift des Monatskalenders.</summary>
    [ObservableProperty] private string _monatsText = "";

    /// <summary>Unterdrückt das doppelte Laden beim Umstellen von Jahr und Monat.</summary>
    private bool _wechselt;

    /// <summary>
    /// The view is written back to the settings, which the initializer of _ansicht reads on the
    /// next start. IstMonat is computed, so its change must be raised by hand.
    /// </summary>
    partial void OnAnsichtChanged(string value)
    {
        _einstellungen.TermineAnsicht = value;
        OnPropertyChanged(nameof(IstMonat));
        // A full reload is needed because month entries are only fetched while IstMonat is true.
        _ = SicherAsync(LadenAsync);
    }

    /// <summary>
    /// No query is needed here: the list and the grid both filter the in-memory _alle and
    /// _monatsEintraege through PasstZumFilter.
    /// </summary>
    partial void OnFilterChanged(string value)
    {
        Gruppieren();
        BaueMonat();
    }

    /// <summary>
    /// The range does need a new query, because _alle only holds deadlines for the previous number
    /// of days.
    /// </summary>
    partial void OnTageChanged(int value) => _ = SicherAsync(LadenAsync);

    partial void OnJahrChanged(int value)
    {
        // GeheZu sets _wechselt while it assigns both values. Going forward from December 2024,
        // setting Jahr to 2025 alone would otherwise load December 2025 before Monat=1 loads
        // January 2025.
        if (!_wechselt) _ = SicherAsync(MonatLadenAsync);
    }

    partial void OnMonatChanged(int value)
    {
        if (!_wechselt) _ = SicherAsync(MonatLadenAsync);
    }

    /// <summary>
    /// The list query always runs; the month query only runs in the month view.
    /// </summary>
    public override async Task LadenAsync()
    {
        _alle = await _fristen.LadenAsync(Tage);
        Gruppieren();
        if (IstMonat) await MonatLadenAsync();
    }

    /// <summary>Ob die Art zum gewählten Filter gehört.</summary>
    private bool PasstZumFilter(FristArt art) => Filter switch
    {
        "Rechnungen stellen" => art == FristArt.RechnungStellen,
        "Zahlungen" => art is FristArt.Forderung or FristArt.EigeneZahlung,
        "Mahnen" => art == FristArt.Mahnung,
        "Termine" => art is FristArt.Termin or FristArt.Anliegen,
        "Steuer" => art == FristArt.Steuer,
        _ => true,
    };

    /// <summary>
    /// Groups the filtered deadlines by their urgency relative to today, in the sort order of the
    /// urgency values. The summary counts the unfiltered _alle, so the header does not change with
    /// the filter.
    /// </summary>
    private void Gruppieren()
    {
        var heute = _uhr.Heute;
        var sichtbar = _alle.Where(f => PasstZumFilter(f.Art)).ToList();
        Gruppen = [.. sichtbar.GroupBy(f => f.Dringlichkeit(heute)).OrderBy(g => g.Key)
            .Select(g => new FristGruppe(Anzeige.Text(g.Key), Anzeige.Art(g.Key), g.Count(), [.. g.Select(f => new FristZeile(f, heute))]))];

        var ueberfaellig = _alle.Count(f => f.Dringlichkeit(heute) == Dringlichkeit.Ueberfaellig);
        var zuStellen = _alle.Where(f => f.Art == FristArt.RechnungStellen).ToList();
        // Example: 12 entries, 3 overdue, and two invoices to issue worth 300 and 150 give "12
        // Einträge · 3 überfällig · 2 Rechnungen zu stellen" plus the formatted 450. A missing
        // amount counts as 0, and a total of 0 drops the bracket.
        Zusammenfassung = _alle.Count == 0
            ? "Nichts zu tun – alles erledigt."
            : $"{_alle.Count} Einträge · {ueberfaellig} überfällig"
              + (zuStellen.Count > 0
                  ? $" · {zuStellen.Count} {(zuStellen.Count == 1 ? "Rechnung" : "Rechnungen")} zu stellen"
                  + (zuStellen.Sum(f => f.Betrag ?? 0) is { } summe && summe > 0 ? $" ({Geld.Format(summe)})" : "")
                  : "");
    }

    private async Task MonatLadenAsync()
    {
        // Does nothing in list view. The query spans the whole grid, so leading and trailing days
        // of the neighbouring months carry entries too.
        if (!IstMonat) return;
        var (jahr, monat) = (Jahr, Monat);
        var (von, bis) = Kalender.Monatsraster(jahr, monat);
        var eintraege = await _kalender.ZeitraumAsync(von, bis);
        // A later month change makes this result stale; the newer load shows its own month.
        if (jahr != Jahr || monat != Monat) return;
        _monatsEintraege = eintraege;
        BaueMonat();
    }

    /// <summary>Baut das 6x7-Gitter neu – nach dem Laden und nach dem Umschalten des Filters.</summary>
    private void BaueMonat()
    {
        // OnFilterChanged calls this unconditionally, so the list view has to be skipped here.
        if (!IstMonat)
            return;

        var heute = _uhr.Heute;
        // Every cell is von plus w*7+i days, giving 42 consecutive dates.
        var (von, _) = Kalender.Monatsraster(Jahr, Monat);
        // Only the date is kept, because the rebuild creates new KalenderTag objects and the old
        // selection object is discarded.
        var gewaehlt = GewaehlterTag?.Datum;
        // Days without matching entries are missing from the dictionary and get an empty chip list
        // below.
        var tageMitEintraegen = _monatsEintraege.Where(e => PasstZumFilter(e.Art)).GroupBy(e => e.Tag)
            .ToDictionary(g => g.Key, g => g.ToList());

        var wochen = new List<KalenderWoche>();
        for (var w = 0; w < 6; w++)
        {
            var tage = new List<KalenderTag>();
            for (var i = 0; i < 7; i++)
            {
                var datum = von.AddDays(w * 7 + i);
                var chips = tageMitEintraegen.TryGetValue(datum, out var eintraege)
                    ? eintraege.Select(e => new KalenderChip(e, heute)).ToList() : [];
                // ImMonat marks days of the shown month, as opposed to days of the neighbouring
                // months in the grid.
                tage.Add(new KalenderTag(datum, datum.Month == Monat, datum == heute, chips));
            }

            // The week number is taken from the first day of each row.
            wochen.Add(new KalenderWoche(Kalender.Kalenderwoche(von.AddDays(w * 7)), tage));
        }

        var alleTage = wochen.SelectMany(x => x.Tage).ToList();
        // Fallback order for the selection: the previously selected date, then today, then the
        // first day of the month, each only if it lies in the month. Going from 15 March to a past
        // April selects 1 April.
        var ausgewaehlt = alleTage.FirstOrDefault(x => x.Datum == gewaehlt && x.ImMonat)
                          ?? alleTage.FirstOrDefault(x => x.IstHeute && x.ImMonat)
                          ?? alleTage.First(x => x.ImMonat);
        // The flag is set on the fresh object; the old objects are dropped, so no earlier flag
        // needs clearing.
        ausgewaehlt.Ausgewaehlt = true;

        Wochen = wochen;
        GewaehlterTag = ausgewaehlt;

        // Only days inside the month count, so chips on neighbouring days that are visible in the
        // grid are left out of the heading.
        var anzahl = alleTage.Where(x => x.ImMonat).Sum(x => x.Eintraege.Count);
        MonatsText = anzahl switch
        {
            1 => "1 Eintrag in diesem Monat",
            > 0 => $"{anzahl} Einträge in diesem Monat",
            _ => "Keine Einträge in diesem Monat.",
        };
    }

    [RelayCommand]
    private void TagWaehlen(KalenderTag? tag)
    {
        if (tag is null) return;
        // Clears the flag on the previous object first, so only one day is ever marked.
        if (GewaehlterTag is not null) GewaehlterTag.Ausgewaehlt = false;
        tag.Ausgewaehlt = true;
        GewaehlterTag = tag;
    }

    [RelayCommand]
    private void MonatWechseln(string? richtung)
    {
        // Any value other than "zurueck", null included, moves forward. AddMonths crosses year
        // ends: going back from January 2025 gives December 2024.
        var ziel = new DateOnly(Jahr, Monat, 1).AddMonths(richtung == "zurueck" ? -1 : 1);
        GeheZu(ziel);
    }

    [RelayCommand]
    private void HeuteZeigen()
    {
        // Clearing the selection makes BaueMonat fall back to today, even when the current month
        // is already shown with another day selected.
        if (GewaehlterTag is not null)
            GewaehlterTag.Ausgewaehlt = false;
        GewaehlterTag = null;
        GeheZu(_uhr.Heute);
    }

    private void GeheZu(DateOnly tag)
    {
        // Both values are assigned with the change hooks muted, and one load follows. The load
        // runs even when neither value changed.
        _wechselt = true;
        Jahr = tag.Year;
        Monat = tag.Month;
        _wechselt = false;
        _ = SicherAsync(MonatLadenAsync);
    }

    [RelayCommand]
    private Task TagNeuerTerminAsync(KalenderTag? tag) => SicherAsync(async () =>
    {
        // Selecting the clicked day first means the reload after saving keeps that day selected,
        // because BaueMonat reuses GewaehlterTag's date.
        if (tag is not null) TagWaehlen(tag);
        await NeuerTerminAmAsync(tag?.Datum ?? GewaehlterTag?.Datum);
    });

    /// <summary>Der angeklickte Eintrag öffnet sich dort, wo er herkommt: der Termin im Bearbeitungsfenster, die Frist in ihrer Aktion.</summary>
    [RelayCommand]
    private Task EintragOeffnenAsync(KalenderChip? chip) => SicherAsync(async () =>
    {
        if (chip?.Eintrag is not { } eintrag)
            return;
        // An entry carrying an appointment id opens the edit window; only otherwise is its
        // deadline run.
        if (eintrag.TerminId is { } id)
        {
            // Reloads only when the edit window reports true.
            if (await _terminAktionen.BearbeitenAsync(id, eintrag.Beginn))
                await LadenAsync();
            return;
        }

        if (eintrag.Frist is { } frist)
            await FristAusfuehrenAsync(frist);
    });

    [RelayCommand]
    private Task AusfuehrenAsync(FristZeile? zeile) => SicherAsync(async () =>
    {
        if (zeile?.Frist is { } frist)
            await FristAusfuehrenAsync(frist);
    });

    private async Task FristAusfuehrenAsync(Frist f)
    {
        // Every case except EingangOeffnen needs a BezugId. A deadline without one matches no
        // case, and nothing happens.
        switch (f.Aktion)
        {
            case FristAktion.RechnungAusArbeit when f.BezugId is { } id:
                // The three invoice-creating cases open the new draft and do not reload this page.
                var neu = await _arbeit.RechnungErstellenAsync(id);
                _info.Zeige("Rechnungsentwurf aus Arbeit erstellt");
                await _belegAktionen.OeffnenAsync(neu);
                break;
            case FristAktion.RechnungAusAngebot when f.BezugId is { } id:
                var vonAngebot = await _belege.RechnungAusAngebotAsync(id);
                _info.Zeige("Rechnungsentwurf aus Angebot erstellt");
                await _belegAktionen.OeffnenAsync(vonAngebot);
                break;
            case FristAktion.RechnungAusVorlage when f.BezugId is { } id:
                var neue = await _vorlagen.RechnungErzeugenAsync(id);
                _info.Zeige("Rechnungsentwurf erzeugt – bitte prüfen und stellen");
                await _belegAktionen.OeffnenAsync(neue);
                break;
            case FristAktion.BelegOeffnen when f.BezugId is { } id:
                await _belegAktionen.OeffnenAsync(id);
                break;
            case FristAktion.Mahnen when f.BezugId is { } id:
                // A null result from the dialog skips the message and the PDF; the reload below
                // runs either way.
                if (Dialoge.Mahnung(_mahnungen, id) is { } mahnung)
                {
                    _info.Zeige("Mahnung erstellt und archiviert");
                    var (ausgabe, ziel, name) = await _mahnungen.PdfAsync(mahnung);
                    Dialoge.PdfAnzeigen(ausgabe, ziel, name);
                }

                await LadenAsync();
                break;
            case FristAktion.AusgabeOeffnen when f.BezugId is { } id:
                await _navigation.GeheZuAsync<Ausgaben.AusgabenViewModel>(vm => vm.OeffneAsync(id));
                break;
            case FristAktion.EingangOeffnen:
                // No single item is involved, so the callback after navigation does nothing.
                await _navigation.GeheZuAsync<Ausgaben.AusgabenViewModel>(_ => Task.CompletedTask);
                break;
            case FristAktion.AnliegenOeffnen when f.BezugId is { } id:
                await _navigation.GeheZuAsync<Kundenanliegen.AnliegenViewModel>(vm => vm.OeffneAsync(id));
                break;
            case FristAktion.TerminOeffnen when f.BezugId is { } id:
                if (await _terminAktionen.BearbeitenAsync(id, f.Datum))
                    await LadenAsync();
                break;
            case FristAktion.VertragOeffnen when f.BezugId is { } id:
                await _navigation.GeheZuAsync<Vertraege.VertraegeViewModel>(vm => vm.OeffneAsync(id));
                break;
        }
    }

    /// <summary>
    /// Exportiert Termine, Fristen und Erinnerungen als Kalenderdatei. Der Zeitraum ist immer die nächsten
    /// zwölf Monate ab heute.
    /// </summary>
    [RelayCommand]
    private Task KalenderExportierenAsync() => SicherAsync(async () =>
    {
        // The options are prefilled from the last saved choice, but the range is always today plus
        // twelve months.
        var letzte = _einstellungen.KalenderExport;
        var heute = _uhr.Heute;
        var optionen = new KalenderExportOptionen(
            heute, heute.AddMonths(12),
            letzte.Termine, letzte.ErledigteTermine, letzte.Rechnungen, letzte.Zahlungen, letzte.Angebote,
            letzte.Steuer, letzte.TerminErinnerung, letzte.FristErinnerung, letzte.Kalendername);

        // The dialog is handed the export function as a callback; a null result means it was
        // cancelled.
        var gewaehlt = Dialoge.KalenderExport(optionen,
            o => _kalender.ExportAsync(o));
        if (gewaehlt is null)
            return;

        // The choice is saved before the file dialog, so it is remembered even if saving the file
        // is cancelled.
        _einstellungen.KalenderExport = new KalenderExportAuswahl
        {
            Termine = gewaehlt.Termine, ErledigteTermine = gewaehlt.ErledigteTermine,
            Rechnungen = gewaehlt.Rechnungen, Zahlungen = gewaehlt.Zahlungen, Angebote = gewaehlt.Angebote,
            Steuer = gewaehlt.Steuer, TerminErinnerung = gewaehlt.TerminErinnerung,
            FristErinnerung = gewaehlt.FristErinnerung, Kalendername = gewaehlt.Kalendername,
        };

        var ziel = Dialoge.DateiSpeichern("Kalender exportieren",
            $"Obtelix-Termine_{heute:yyyy-MM-dd}.ics", "Kalenderdatei (*.ics)|*.ics");
        if (ziel is null)
            return;

        // The export runs again with the final options, and its bytes are written to the chosen
        // path.
        var datei = await _kalender.ExportAsync(gewaehlt);
        await File.WriteAllBytesAsync(ziel, datei.Inhalt);
        // The series count is appended only when at least one series was exported.
        _info.Zeige($"{datei.Eintraege} Einträge exportiert"
                 + (datei.Serien > 0 ? $" (davon {datei.Serien} als Terminserie)" : "")
                 + ". Datei in Outlook, Google Kalender oder auf dem Handy importieren.");
    });

    /// <summary>Exportiert einen einzelnen Eintrag und öffnet ihn zum Hinzufügen zum Kalender.</summary>
    [RelayCommand]
    private Task InKalenderAsync(FristZeile? zeile) => SicherAsync(async () =>
    {
        if (zeile?.Frist is not { } f)
            return;
        // Appointments are exported through the service by id and date. Every other deadline is
        // built from itself alone, stamped with the current UTC time.
        var inhalt = f.Aktion == FristAktion.TerminOeffnen && f.BezugId is { } id
            ? await _kalender.TerminDateiAsync(id, f.Datum)
            : Kalenderexport.Erzeuge([f], DateTime.UtcNow, "Obtelix – Termine & Fristen");
        // The name combines the ISO date with the deadline's title.
        TerminAktionen.KalenderdateiOeffnen($"{f.Datum:yyyy-MM-dd}_{f.Titel}", inhalt);
    });

    [RelayCommand]
    private Task NeuerTerminAsync() => SicherAsync(() => NeuerTerminAmAsync(IstMonat ? GewaehlterTag?.Datum : null));

    private async Task NeuerTerminAmAsync(DateOnly? tag)
    {
        // Without a day, no prefilled data is passed and the dialog starts empty.
        var daten = tag is { } t ? new TerminDaten(t, null, "", null, TerminArt.Termin, null, null) : null;
        var ergebnis = await _terminAktionen.NeuAsync(daten, vertragAnbieten: true);
        // A null result means the dialog was cancelled, so nothing reloads.
        if (ergebnis is null)
            return;

        // The contract result switches to the contracts page with customer and title. The date is
        // passed only if it differs from today. Any other result reloads this page.
        if (ergebnis.Aktion == TerminAktion.Vertrag)
            await _navigation.GeheZuAsync<Vertraege.VertraegeViewModel>(
                vm => vm.NeuAsync(ergebnis.Daten.KundeId, ergebnis.Daten.Titel, ergebnis.Daten.Datum != _uhr.Heute ? ergebnis.Daten.Datum : null));
        else
            await LadenAsync();
    }
}
