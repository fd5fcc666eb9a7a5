/*
 * Drives the logbook page, which shows a list of trips for one vehicle and period with a summary
 * line, and an edit form for a single trip. Changes to vehicle, year or month reload the list
 * through ListeLadenAsync. That method also builds the totals, the open mileage-allowance text and
 * the hints from FahrtenService. Selecting a row or calling OeffneAsync fills the form through
 * LadeFormularAsync, and the commands save, delete, import, book, lock or export before reloading
 * the list. The shared flag _laedt is raised while fields are set by code, so those assignments
 * neither trigger reloads, nor fill the destination, nor mark the form as changed.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Fahrten;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Fahrten;

/// <summary>Fahrtenbuch: Fahrten mit Datum/Start/Ziel/Zweck/Kunde/Kilometerstand erfassen und festschreiben,
/// Auswertung nach Fahrzeug, Monat und Art, Privatanteil, Kilometerpauschale buchen, aus Arbeit übernehmen.</summary>
public sealed partial class FahrtenViewModel : SeiteViewModel
{
    public override string Titel => "Fahrtenbuch";

    /// <summary>
    /// Position in this list is the month number: index 0 means the whole year and index 3 is
    /// March. Zeitraum relies on this order.
    /// </summary>
    public IReadOnlyList<string> Monate { get; } =
        ["Ganzes Jahr", "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August",
         "September", "Oktober", "November", "Dezember"];

    /// <summary>
    /// One pair per FahrtArt value, holding the enum value and its display text from
    /// Fahrtenbuchrechnung.Text, for a selection list.
    /// </summary>
    public IReadOnlyList<KeyValuePair<FahrtArt, string>> Arten { get; } =
        Enum.GetValues<FahrtArt>().Select(a => new KeyValuePair<FahrtArt, string>(a, Fahrtenbuchrechnung.Text(a))).ToList();

    private readonly FahrtenService fahrten;
    private readonly KundenService kunden;
    private readonly ProfilService profil;
    private readonly Benachrichtigung info;
    private readonly Gewerbe.Core.Allgemein.IUhr uhr;
    private bool _laedt;
    /// <summary>
    /// Default start location for new trips. LadenAsync replaces it with "Betrieb, " plus the
    /// profile's place when the profile has one.
    /// </summary>
    private string _startVorschlag = "Betrieb";

    public FahrtenViewModel(IDialogService dialoge, FahrtenService fahrten, KundenService kunden,
        ProfilService profil, Benachrichtigung info, Gewerbe.Core.Allgemein.IUhr uhr) : base(dialoge)
    {
        (this.fahrten, this.kunden, this.profil, this.info, this.uhr) = (fahrten, kunden, profil, info, uhr);
    }

    // ---------- Auswertung ----------

    [ObservableProperty] private IReadOnlyList<Fahrzeug> _fahrzeuge = [];
    [ObservableProperty] private Fahrzeug? _fahrzeug;
    [ObservableProperty] private IReadOnlyList<int> _jahre = [];
    [ObservableProperty] private int _jahr;
    [ObservableProperty] private string _monat = "Ganzes Jahr";
    [ObservableProperty] private IReadOnlyList<FahrtZeile> _liste = [];
    [ObservableProperty] private FahrtZeile? _ausgewaehlt;
    [ObservableProperty] private string _zusammenfassung = "";
    [ObservableProperty] private string? _pauschaleText;

    public bool IstPrivatfahrzeug => Fahrzeug?.Art == FahrzeugArt.Privatfahrzeug;

    public string FahrzeugArtText => Fahrzeug is null ? "" : Fahrtenbuchrechnung.Text(Fahrzeug.Art);

    [ObservableProperty] private IReadOnlyList<string> _hinweise = [];

    // ---------- Formular ----------

    [ObservableProperty] private IReadOnlyList<AuswahlEintrag> _kundenAuswahl = [];
    [ObservableProperty] private bool _formularSichtbar;
    [ObservableProperty] private Guid? _bearbeitetId;
    [ObservableProperty] private bool _festgeschrieben;
    [ObservableProperty] private string? _sperrText;

    /// <summary>
    /// Vehicle of the trip in the form, kept apart from the filter vehicle Fahrzeug. A new form
    /// takes the filter vehicle, or Guid.Empty when none is selected.
    /// </summary>
    [ObservableProperty] private Guid _formFahrzeugId;
    [ObservableProperty] private DateTime? _datum;
    [ObservableProperty] private FahrtArt _art;
    [ObservableProperty] private string _start = "";
    [ObservableProperty] private string _ziel = "";
    [ObservableProperty] private string _zweck = "";
    [ObservableProperty] private Guid? _kundeId;
    [ObservableProperty] private string _kmStartText = "";
    [ObservableProperty] private string _kmEndeText = "";
    /// <summary>
    /// Distance as typed. It is overwritten with end minus start whenever both readings parse and
    /// the end is greater.
    /// </summary>
    [ObservableProperty] private string _kilometerText = "";
    [ObservableProperty] private string _notiz = "";

    public bool IstBearbeitbar => !Festgeschrieben;

    public bool KannLoeschen => BearbeitetId.HasValue && !Festgeschrieben;

    public string FormularTitel => BearbeitetId.HasValue ? "Fahrt vom " + Geld.FormatDatum(DateOnly.FromDateTime(Datum.GetValueOrDefault(DateTime.Today))) : "Neue Fahrt";

    /// <summary>
    /// Filter period from Jahr and Monat. A month maps to its first and last day, found as the
    /// first of the next month minus one day, so February in a leap year ends on the 29th. "Ganzes
    /// Jahr" (index 0) and any text not in Monate (index -1) give 1 January to 31 December.
    /// </summary>
    private (DateOnly Von, DateOnly Bis) Zeitraum
    {
        get
        {
            var i = Monate.ToList().IndexOf(Monat);
            if (i <= 0) return (new DateOnly(Jahr, 1, 1), new DateOnly(Jahr, 12, 31));
            var anfang = new DateOnly(Jahr, i, 1);
            return (anfang, anfang.AddMonths(1).AddDays(-1));
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Typing a reading recomputes the distance: start 12340 and end 12395 give 55. If either
        // field is blank, or the end is not above the start, the distance text is left as it is.
        if (e.PropertyName is nameof(KmStartText) or nameof(KmEndeText))
        {
            OnPropertyChanged("KilometerAusStand");
            try
            {
                if (Lese(KmStartText) is { } von && Lese(KmEndeText) is { } bis && bis > von)
                    KilometerText = Geld.FormatMenge(bis - von);
            }
            catch (Gewerbe.Core.Allgemein.GeschaeftsregelException) { }
        }
        // These computed properties have no field of their own, so their change is announced
        // whenever a property they read changes.
        if (e.PropertyName is nameof(Festgeschrieben) or nameof(BearbeitetId) or nameof(Datum))
            foreach (var name in new[] { nameof(IstBearbeitbar), nameof(KannLoeschen), nameof(FormularTitel) })
                OnPropertyChanged(name);
        // Only edits made outside loading, to a field listed in Formularfelder, count as unsaved
        // changes. The automatic distance update from the readings counts too.
        if (!_laedt && e.PropertyName is { } n && Formularfelder.Contains(n)) HatAenderungen = true;
    }

    /// <summary>
    /// Property names compared with PropertyName in OnPropertyChanged. A form field missing here
    /// never sets HatAenderungen when edited.
    /// </summary>
    private static readonly HashSet<string> Formularfelder = ["FormFahrzeugId", "Datum", "Art", "Start", "Ziel",
        "Zweck", "KundeId", "KmStartText", "KmEndeText", "KilometerText", "Notiz"];

    // ---------- Laden ----------

    public override async Task LadenAsync()
    {
        // Each assignment below would otherwise fire a reload from the On…Changed handlers. With
        // the flag set they do not, and the list is loaded once after the finally block.
        _laedt = true;
        try
        {
            var standard = await fahrten.StandardFahrzeugAsync();
            Fahrzeuge = await fahrten.FahrzeugeAsync();
            // Keeps the selected vehicle if it still exists, otherwise takes the standard vehicle.
            // With neither, Fahrzeug is null and ListeLadenAsync returns without loading.
            Fahrzeug = Fahrzeuge.FirstOrDefault(f => f.Id == Fahrzeug?.Id) ?? Fahrzeuge.FirstOrDefault(f => f.Id == standard);
            var jahr = uhr.Heute.Year;
            // Current year and the five before it, newest first.
            Jahre = Enumerable.Range(jahr - 5, 6).Reverse().ToList();
            // A year already chosen, for example one set by OeffneAsync, is kept.
            if (Jahr == 0) Jahr = jahr;

            // The entry with a null id comes first, so a trip can be saved without a customer.
            // OnKundeIdChanged ignores this entry.
            var liste = new List<AuswahlEintrag> { new(null, "– kein Kunde –") };
            liste.AddRange((await kunden.ListeAsync()).Select(k => new AuswahlEintrag(k.Id,
                string.IsNullOrWhiteSpace(k.Ort) ? k.Name : $"{k.Name}, {k.Ort}")));
            KundenAuswahl = [.. liste];

            var firma = await profil.LadenAsync();
            _startVorschlag = string.IsNullOrWhiteSpace(firma.Ort) ? "Betrieb" : $"Betrieb, {firma.Ort}";
        }
        finally { _laedt = false; }

        await ListeLadenAsync();
    }

    /// <summary>
    /// Jumps to one trip in four steps: it switches the filter to the trip's year as a whole year,
    /// reloads, switches to the trip's vehicle if another one is shown, and then opens the form.
    /// The list must be loaded first, because LadeFormularAsync reads the booked state from the
    /// matching row.
    /// </summary>
    public async Task OeffneAsync(Guid id)
    {
        var fahrt = await fahrten.LadenAsync(id);
        // The flag is set so the two assignments do not start their own reloads before LadenAsync
        // runs.
        _laedt = true;
        Jahr = fahrt.Datum.Year;
        Monat = "Ganzes Jahr";
        _laedt = false;
        await LadenAsync();
        if (Fahrzeuge.FirstOrDefault(f => f.Id == fahrt.FahrzeugId) is { } auto && auto.Id != Fahrzeug?.Id)
        {
            _laedt = true; Fahrzeug = auto; _laedt = false; await ListeLadenAsync();
        }
        await LadeFormularAsync(id);
    }

    // ---------- Ansicht ----------

    partial void OnFahrzeugChanged(Fahrzeug? value)
    {
        OnPropertyChanged(nameof(IstPrivatfahrzeug));
        OnPropertyChanged(nameof(FahrzeugArtText));
        // Not awaited, because the partial method returns void. The reload is handed to
        // SicherAsync.
        if (!_laedt) SicherAsync(ListeLadenAsync);
    }
    partial void OnJahrChanged(int value) { if (!_laedt) SicherAsync(ListeLadenAsync); }
    partial void OnMonatChanged(string value) { if (!_laedt) SicherAsync(ListeLadenAsync); }

    partial void OnAusgewaehltChanged(FahrtZeile? value)
    {
        // Null comes from clearing the selection. The row already shown in the form needs no
        // reload.
        if (value is null || value.Id == BearbeitetId) return;
        if (HatAenderungen && !Dialoge.Bestaetigen("Ungespeicherte Änderungen", "Änderungen an der aktuellen Fahrt verwerfen?",
            "Verwerfen", "Abbrechen")) return;
        SicherAsync(() => LadeFormularAsync(value.Id));
    }

    private async Task ListeLadenAsync()
    {
        // The vehicle is read once, so the totals and texts below belong to the vehicle the trips
        // were loaded for, even if the selection changes during the awaits.
        var fahrzeug = Fahrzeug;
        if (fahrzeug is null) return;
        var (von, bis) = Zeitraum;
        var eintraege = await fahrten.ListeAsync(von, bis, fahrzeug.Id);
        // A later change of year or month makes this result stale; the newer load shows its own.
        if ((von, bis) != Zeitraum) return;
        Liste = eintraege.Select(FahrtZeile.Aus).ToList();

        // Business, private and total kilometres are summed over the loaded rows.
        var (geschaeft, privat, gesamt) = (
            Liste.Where(z => z.Eintrag.Art == FahrtArt.Geschaeftlich).Sum(z => z.Kilometer),
            Liste.Where(z => z.Eintrag.Art == FahrtArt.Privat).Sum(z => z.Kilometer),
            Liste.Sum(z => z.Kilometer));
        // The private share appears only for business vehicles and only when the total is above
        // zero, which avoids dividing by zero. For example, 30 private km out of 120 km gives 25.0
        // %.
        Zusammenfassung = $"{Fahrtenbuchrechnung.Text(fahrzeug.Art)} · {Liste.Count} Fahrten · {Geld.FormatMenge(gesamt)} km, " +
            $"davon {Geld.FormatMenge(geschaeft)} km geschäftlich" +
            (fahrzeug.Art == FahrzeugArt.Betriebsfahrzeug && gesamt > 0 ? $" · Privatanteil {privat / gesamt * 100:0.0} %" : "");

        // Only private vehicles get the allowance text. It stays null when the period has no
        // unbooked business trips.
        if (fahrzeug.Art == FahrzeugArt.Privatfahrzeug)
        {
            var (km, betrag, satz, anzahl) = await fahrten.OffenePauschaleAsync(von, bis, fahrzeug.Id);
            PauschaleText = anzahl == 0 ? null : $"Noch nicht gebucht: {anzahl} geschäftliche Fahrten, {Geld.FormatMenge(km)} km × {Geld.Format(satz)} = {Geld.Format(betrag)}";
        }
        else PauschaleText = null;
        Hinweise = await fahrten.HinweiseAsync(von, bis, fahrzeug.Id);
    }

    // ---------- Formular ----------

    partial void OnKundeIdChanged(Guid? value)
    {
        // Fills the destination from the chosen customer only on user input and only while Ziel is
        // empty, so a typed destination is never overwritten.
        if (_laedt || value is null || !string.IsNullOrWhiteSpace(Ziel)) return;
        Ziel = KundenAuswahl.FirstOrDefault(k => k.Id == value)?.Name ?? "";
    }

    /// <summary>
    /// Fills the form from the stored trip. Setting KmStartText and KmEndeText triggers the
    /// distance calculation, so KilometerText is set after them to keep the stored value.
    /// HatAenderungen is cleared last, after the flag is lowered.
    /// </summary>
    private async Task LadeFormularAsync(Guid id)
    {
        var eintrag = await fahrten.LadenAsync(id);
        var z = Liste.FirstOrDefault(z => z.Id == id);
        _laedt = true;
        BearbeitetId = eintrag.Id;
        Festgeschrieben = eintrag.Festgeschrieben;
        // The "booked" wording depends on finding the trip in Liste. A trip outside the loaded
        // list shows only "Festgeschrieben".
        SperrText = eintrag.Festgeschrieben
            ? (z?.Eintrag.Gebucht == true ? "Festgeschrieben und als Kilometerpauschale gebucht" : "Festgeschrieben") +
              " – nicht mehr änderbar. Korrekturen bitte als neue Fahrt mit Vermerk erfassen."
            : null;
        FormFahrzeugId = eintrag.FahrzeugId;
        Datum = eintrag.Datum.ToDateTime(TimeOnly.MinValue);
        Art = eintrag.Art;
        Start = eintrag.Start;
        Ziel = eintrag.Ziel;
        Zweck = eintrag.Zweck;
        KundeId = eintrag.KundeId;
        KmStartText = eintrag.KmStart is { } von ? Geld.FormatMenge(von) : "";
        KmEndeText = eintrag.KmEnde is { } bis ? Geld.FormatMenge(bis) : "";
        KilometerText = Geld.FormatMenge(eintrag.Kilometer);
        Notiz = eintrag.Notiz ?? "";
        FormularSichtbar = true;
        _laedt = false;
        HatAenderungen = false;
    }

    /// <summary>
    /// Resets the form for a new trip. It uses the filter vehicle, today's date, the business kind,
    /// the start suggestion and the last known odometer reading as the start reading.
    /// </summary>
    private async Task NeuesFormularAsync()
    {
        var fahrzeugId = Fahrzeug?.Id ?? Guid.Empty;
        var letzter = fahrzeugId == Guid.Empty ? null : await fahrten.LetzterKilometerstandAsync(fahrzeugId);
        _laedt = true;
        // Clears the list selection so the previous trip's row can be picked again.
        Ausgewaehlt = null;
        BearbeitetId = null;
        Festgeschrieben = false;
        SperrText = null;
        FormFahrzeugId = fahrzeugId;
        Datum = uhr.Heute.ToDateTime(TimeOnly.MinValue);
        Art = FahrtArt.Geschaeftlich;
        Start = _startVorschlag;
        Ziel = "";
        Zweck = "";
        KundeId = null;
        KmStartText = letzter is { } km ? Geld.FormatMenge(km) : "";
        KmEndeText = "";
        KilometerText = "";
        Notiz = "";
        FormularSichtbar = true;
        _laedt = false;
        HatAenderungen = false;
    }

    /// <summary>
    /// Builds the save data. An empty date falls back to today and an empty distance to 0, while
    /// blank readings stay null.
    /// </summary>
    private FahrtDaten Daten() => new(FormFahrzeugId,
        Datum is { } d ? DateOnly.FromDateTime(d) : uhr.Heute, Art, Start, Ziel, Zweck, KundeId,
        Lese(KmStartText), Lese(KmEndeText), Lese(KilometerText) ?? 0, Notiz);

    /// <summary>
    /// Removes "km" in any letter case and trims, so "55 km" reads as 55. Blank text gives null.
    /// Other text that does not parse with NumberStyles.Number in Geld.De throws a
    /// GeschaeftsregelException quoting the input.
    /// </summary>
    private static decimal? Lese(string? text)
    {
        var arbeit = text?.Replace("km", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (string.IsNullOrEmpty(arbeit)) return null;
        return !decimal.TryParse(arbeit, NumberStyles.Number, Geld.De, out var wert)
            ? throw new Gewerbe.Core.Allgemein.GeschaeftsregelException($"„{text}“ ist keine gültige Zahl.")
            : wert;
    }

    [RelayCommand]
    private Task NeueFahrtAsync() => SicherAsync(async () =>
    {
        if (HatAenderungen && !Dialoge.Bestaetigen("Ungespeicherte Änderungen", "Änderungen verwerfen?",
            "Verwerfen", "Abbrechen")) return;
        await NeuesFormularAsync();
    });

    [RelayCommand]
    private Task SpeichernAsync() => SicherAsync(async () =>
    {
        var daten = Daten();
        // An id means the form shows a stored trip, which is updated. Otherwise a new trip is
        // created.
        if (BearbeitetId is { } id) await fahrten.SpeichernAsync(id, daten);
        else await fahrten.AnlegenAsync(daten);
        HatAenderungen = false;
        await ListeLadenAsync();
        info.Zeige("Fahrt gespeichert");
        // Weiterfahren: Kilometerstand der Ankunft trägt sich als Start der nächsten Fahrt ein.
        await NeuesFormularAsync();
        // Replaces the start reading set by NeuesFormularAsync with the end reading just saved.
        // This assignment happens outside loading and marks the form as changed, hence the reset
        // below.
        if (daten.KmEnde is { } km) KmStartText = Geld.FormatMenge(km);
        HatAenderungen = false;
    });

    [RelayCommand]
    private Task LoeschenAsync() => SicherAsync(async () =>
    {
        // Only a stored trip can be deleted.
        if (BearbeitetId is not { } id) return;
        if (!Dialoge.Bestaetigen("Fahrt löschen?", "Die Fahrt wird gelöscht. Der Vorgang steht im Änderungsprotokoll.",
            "Löschen", "Abbrechen", gefaehrlich: true)) return;
        await fahrten.LoeschenAsync(id);
        HatAenderungen = false;
        FormularSichtbar = false;
        BearbeitetId = null;
        await ListeLadenAsync();
        info.Zeige("Fahrt gelöscht");
    });

    [RelayCommand]
    private void Schliessen()
    {
        if (HatAenderungen && !Dialoge.Bestaetigen("Ungespeicherte Änderungen", "Änderungen verwerfen?",
            "Verwerfen", "Abbrechen")) return;
        // Clears the id and the selection, so picking the same row again reloads it into the form.
        HatAenderungen = false;
        FormularSichtbar = false;
        BearbeitetId = null;
        Ausgewaehlt = null;
    }

    [RelayCommand]
    private Task AusArbeitAsync() => SicherAsync(async () =>
    {
        // Imports into the vehicle and period currently shown. The returned count decides the
        // message.
        if (Fahrzeug is null) return;
        var (von, bis) = Zeitraum;
        var anzahl = await fahrten.AusArbeitAsync(von, bis, Fahrzeug.Id);
        await ListeLadenAsync();
        info.Zeige(anzahl == 0 ? "Keine neuen Arbeitseinträge mit Kilometern im Zeitraum"
            : $"{anzahl} Fahrt(en) aus dem Arbeitsprotokoll übernommen – bitte Start und Ziel prüfen");
    });

    [RelayCommand]
    private Task PauschaleBuchenAsync() => SicherAsync(async () =>
    {
        var fahrzeug = Fahrzeug;
        if (fahrzeug is null) return;
        var (von, bis) = Zeitraum;
        // The open amount is queried again instead of being taken from PauschaleText, so the
        // dialog shows the state at the moment of booking.
        var (km, betrag, satz, anzahl) = await fahrten.OffenePauschaleAsync(von, bis, fahrzeug.Id);
        if (anzahl == 0) { Dialoge.Hinweis("Nichts zu buchen", "Im gewählten Zeitraum gibt es keine ungebuchten geschäftlichen Fahrten."); return; }
        if (!Dialoge.Bestaetigen("Kilometerpauschale buchen?",
            $"{anzahl} geschäftliche Fahrten mit {Geld.FormatMenge(km)} km × {Geld.Format(satz)} ergeben {Geld.Format(betrag)}.\n\n" +
            "Der Betrag wird als Ausgabe „Fahrten mit dem Privatfahrzeug“ gebucht, der Fahrtenbuch-Auszug als Eigenbeleg archiviert. " +
            "Die Fahrten werden damit festgeschrieben.", "Buchen", "Abbrechen")) return;
        // The message uses the figures returned by the booking, not the preview values.
        var (_, gebuchtKm, gebuchtBetrag) = await fahrten.PauschaleBuchenAsync(von, bis, fahrzeug.Id);
        await ListeLadenAsync();
        if (BearbeitetId is { } id) await LadeFormularAsync(id);
        info.Zeige($"Kilometerpauschale gebucht: {Geld.FormatMenge(gebuchtKm)} km = {Geld.Format(gebuchtBetrag)} (unter „Ausgaben“)");
    });

    /// <summary>Fahrtenbuch-Auszug für den Zeitraum als PDF anzeigen.</summary>
    [RelayCommand]
    private Task PdfAsync() => SicherAsync(async () =>
    {
        if (Fahrzeug is null) return;
        var (von, bis) = Zeitraum;
        // The service returns the document bytes and a file name, and both go to the dialog
        // service.
        var (pdf, dateiname) = await fahrten.PdfAsync(von, bis, Fahrzeug.Id);
        Dialoge.PdfAnzeigen(pdf, dateiname);
    });

    [RelayCommand]
    private Task AbschliessenAsync() => SicherAsync(async () =>
    {
        if (Fahrzeug is null) return;
        var bis = Zeitraum.Bis;
        // Trips are never locked beyond today. With the current month selected, locking stops at
        // today's date.
        if (bis > uhr.Heute) bis = uhr.Heute;
        if (!Dialoge.Bestaetigen("Fahrten festschreiben?",
            $"Alle Fahrten von „{Fahrzeug.Anzeigename}“ bis einschließlich {Geld.FormatDatum(bis)} werden festgeschrieben und sind danach unveränderlich " +
            "(Anforderung an ein ordnungsgemäßes Fahrtenbuch). Korrekturen sind dann nur noch als neue Fahrt mit Vermerk möglich.",
            "Festschreiben", "Abbrechen")) return;
        var anzahl = await fahrten.AbschliessenAsync(bis, Fahrzeug.Id);
        await ListeLadenAsync();
        // Reloads an open form so Festgeschrieben and SperrText reflect the new lock.
        if (BearbeitetId is { } id) await LadeFormularAsync(id);
        info.Zeige(anzahl == 0 ? "Alle Fahrten waren bereits festgeschrieben" : $"{anzahl} Fahrt(en) festgeschrieben");
    });

    /// <summary>Fahrzeug zur Erfassung anlegen (Betriebsfahrzeug mit km-Stand, oder Privatfahrzeug für die Pauschale).</summary>
    [RelayCommand]
    private Task FahrzeugAnlegenAsync() => SicherAsync(async () =>
    {
        var eingabe = Dialoge.Eingabe("Neues Fahrzeug",
            "Bezeichnung und Kennzeichen, durch Komma getrennt (z. B. „VW Golf, M-AB 123“):", "");
        if (string.IsNullOrWhiteSpace(eingabe)) return;
        // Splits at the first comma only: "VW Golf, M-AB 123" gives the name "VW Golf" and the
        // plate "M-AB 123". Without a comma the plate is null.
        var teile = eingabe.Split(',', 2, StringSplitOptions.TrimEntries);
        // The confirm dialog serves as a two-way choice, where confirm means business vehicle and
        // cancel means private vehicle. Cancelling therefore does not abort.
        var istBetrieb = Dialoge.Bestaetigen("Gehört das Fahrzeug zum Betriebsvermögen?",
            "Betriebsfahrzeug: Das Fahrtenbuch weist den privaten Nutzungsanteil nach; Kosten erfassen Sie mit Beleg als Ausgabe.\n\n" +
            "Privatfahrzeug: Geschäftliche Fahrten werden über die Kilometerpauschale als Betriebsausgabe gebucht.",
            ja: "Betriebsfahrzeug", nein: "Privatfahrzeug");
        var id = await fahrten.FahrzeugSpeichernAsync(null, teile[0], teile.Length > 1 ? teile[1] : null,
            istBetrieb ? FahrzeugArt.Betriebsfahrzeug : FahrzeugArt.Privatfahrzeug);
        Fahrzeuge = await fahrten.FahrzeugeAsync();
        // Selecting the new vehicle outside loading triggers OnFahrzeugChanged, which reloads the
        // list for it.
        Fahrzeug = Fahrzeuge.First(f => f.Id == id);
        info.Zeige("Fahrzeug angelegt");
    });
}
