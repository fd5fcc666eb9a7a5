/*
 * View model for the page where incoming invoices and other income are recorded: it loads one
 * year's bookings, filters them in memory and edits one entry at a time in a form beside a receipt
 * preview. A new entry can start empty, from a chosen or dropped file, or from a file in the
 * scan-folder inbox; NeuAusDateienAsync analyses the first file, prefills the form and stores the
 * e-invoice format, the same-file duplicate and the inbox path in fields that SpeichernAsync later
 * uses and FormularSchliessen clears. The overridden OnPropertyChanged drives most reactions: it
 * refreshes computed form properties, sets the dirty flag, re-evaluates the ten-day rule, updates
 * the preview highlighting and starts the delayed duplicate check. Saving asks again about
 * duplicates and missing receipts, cancellation keeps the entry, and a cancelled entry only lets
 * its Infotext be saved.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Oberflaeche;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Profil;
using Gewerbe.Data;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Gewerbe.Documents;
using Serilog;

namespace Gewerbe.App.Module.Ausgaben;

/// <summary>
/// Eingangsrechnungen &amp; Sonstige Einnahmen – beides landet in derselben Buchungsmenge und
/// taucht damit gleichzeitig in der EÜR auf. Belege werden archiviert statt gelöscht (GoBD).
/// </summary>
public sealed partial class AusgabenViewModel : SeiteViewModel
{
    /// <summary>
    /// Injected services, assigned once in the constructor; every database and file action of the
    /// page goes through them.
    /// </summary>
    private readonly BuchungService _buchungService;
    private readonly ProfilService _profilService;
    private readonly Benachrichtigung _benachrichtigung;
    private readonly EingangService _eingangService;
    private readonly AppEinstellungen _einstellungen;
    /// <summary>
    /// Used only to subscribe to its EingangGeaendert event in LadenAsync, which rereads the inbox
    /// list.
    /// </summary>
    private readonly ScanOrdnerWaechter _scanWaechter;
    /// <summary>
    /// Every "today" value (default receipt date, payment date, year list, row status) comes from
    /// this clock rather than the system clock.
    /// </summary>
    private readonly IUhr _uhr;
    
    /// <summary>
    /// LadenAsync runs on each page load and again from OeffneAsync, so this flag ensures the scan
    /// watcher handler is added only once.
    /// </summary>
    private bool _angemeldet;
    /// <summary>
    /// While true, OnPropertyChanged skips the automatic payment date, the dirty flag, preview
    /// highlighting and the duplicate check.
    /// </summary>
    private bool _laedt;

    /// <summary>
    /// Datei, aus der die gerade ausgewählte Buchung entstand – sonst hinge der Hinweis auf eine
    /// Datei, die zur Auswahl gar nicht gehört.
    /// </summary>
    private string? _eingangDatei;

    public AusgabenViewModel(IDialogService dialoge, BuchungService buchungen, ProfilService profil,
        Benachrichtigung info, EingangService eingang, AppEinstellungen einstellungen,
        ScanOrdnerWaechter scanWaechter, IUhr uhr) : base(dialoge)
    {
        _buchungService = buchungen;
        _profilService = profil;
        _benachrichtigung = info;
        _eingangService = eingang;
        _einstellungen = einstellungen;
        _scanWaechter = scanWaechter;
        _uhr = uhr;
    }

    public override string Titel => "Ausgaben";

    // ---------- Daten ----------

    [ObservableProperty] private IReadOnlyList<string> _jahre = [];
    /// <summary>
    /// Either "Alle" or a year as text; each change reloads through OnJahrChanged, and
    /// ListeLadenAsync turns any value that is not a number into "all years".
    /// </summary>
    [ObservableProperty] private string _jahr = "";
    /// <summary>
    /// Must be one of the Filterwerte strings; Filtern matches them literally, and any other value
    /// lets every row through.
    /// </summary>
    [ObservableProperty] private string _filter = "Alle";
    [ObservableProperty] private string _suche = "";
    /// <summary>
    /// Filtered view of _alle, rebuilt by Filtern; the list selection and the summary refer to
    /// this, not to all loaded rows.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<AusgabeZeile> _liste = [];
    [ObservableProperty] private AusgabeZeile? _ausgewaehlt;
    [ObservableProperty] private string _zusammenfassung = "";
    [ObservableProperty] private IReadOnlyList<string> _partnerVorschlaege = [];
    /// <summary>
    /// These strings are the cases of the switch in Filtern; renaming one here without changing it
    /// there turns that filter into "show all".
    /// </summary>
    public IReadOnlyList<string> Filterwerte { get; } = ["Alle", "Offen", "Bezahlt", "Einnahmen", "Storniert"];

    // ---------- Formular ----------

    [ObservableProperty] private bool _formularSichtbar;

    /// <summary>Id des bearbeiteten Eintrags – <c>null</c> bei einer neuen Buchung.</summary>
    [ObservableProperty] private Guid? _bearbeitetId;
    /// <summary>
    /// Booking number of the opened entry, used in the form title and in the notifications after
    /// saving, attaching and cancelling.
    /// </summary>
    [ObservableProperty] private string _nummer = "";
    [ObservableProperty] private BuchungsArt _art;
    [ObservableProperty] private DateTime? _belegdatum;
    [ObservableProperty] private string _partner = "";
    [ObservableProperty] private string _belegnummer = "";
    [ObservableProperty] private string _beschreibung = "";
    [ObservableProperty] private string _kategorie = "sonstige";
    [ObservableProperty] private IReadOnlyList<EuerKategorie> _kategorien = [];
    /// <summary>
    /// Gross amount as entered; NettoText derives the tax and net amounts from it and UstSatz.
    /// </summary>
    [ObservableProperty] private decimal _brutto;
    /// <summary>
    /// VAT rate in percent, not as a fraction: 19 means 19 %.
    /// </summary>
    [ObservableProperty] private decimal _ustSatz = 19m;
    public IReadOnlyList<decimal> UstSaetze { get; } = [19m, 7m, 0m];
    public IReadOnlyList<KeyValuePair<Zahlungsart, string>> Zahlungsarten => Anzeige.Zahlungsarten;
    /// <summary>
    /// Defaults to paid; switching it to true fills BezahltAm with today's date in
    /// OnPropertyChanged if no date is set yet.
    /// </summary>
    [ObservableProperty] private bool _bezahlt = true;
    [ObservableProperty] private DateTime? _bezahltAm;
    [ObservableProperty] private Zahlungsart _zahlungsart;
    [ObservableProperty] private DateTime? _faelligAm;
    [ObservableProperty] private bool _wiederkehrend;
    /// <summary>
    /// Chosen year for the ten-day rule; Daten passes it only while ZeigeZugehoerigkeitsjahr is
    /// true, otherwise null.
    /// </summary>
    [ObservableProperty] private int? _zugehoerigkeitsjahr;
    [ObservableProperty] private IReadOnlyList<KeyValuePair<int, string>> _zugehoerigkeitsjahre = [];
    [ObservableProperty] private bool _zeigeZugehoerigkeitsjahr;
    /// <summary>
    /// Free text so the field can hold anything; Daten parses it as whole years only when the
    /// category uses linear depreciation.
    /// </summary>
    [ObservableProperty] private string _nutzungsdauer = "";
    [ObservableProperty] private string _notiz = "";
    [ObservableProperty] private string _infotext = "";
    /// <summary>
    /// A cancelled entry makes the form read-only (IstBearbeitbar), stops duplicate checks and
    /// field takeover, and SpeichernAsync then saves only Infotext.
    /// </summary>
    [ObservableProperty] private bool _storniert;
    [ObservableProperty] private string? _stornoGrund;
    [ObservableProperty] private IReadOnlyList<BelegDatei> _belege = [];

    /// <summary>Dateien, die mit dem neuen Eintrag archiviert werden.</summary>
    [ObservableProperty] private ObservableCollection<string> _neueDateien = [];

    /// <summary>
    /// Hint line above the form, filled by NeuAusDateienAsync for e-invoices and for text
    /// recognition results.
    /// </summary>
    [ObservableProperty] private string? _eRechnungInfo;
    [ObservableProperty] private IReadOnlyList<string> _eRechnungHinweise = [];

    /// <summary>
    /// Prüfung gegen die Schematron-Regeln des mitgelieferten Valitools –
    /// <c>null</c>, sobald nicht aktuell aus einer gerade gewählten Datei geprüft wird.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HatFormatpruefung), nameof(FormatpruefungTitel), nameof(FormatpruefungText), nameof(FormatpruefungArt), nameof(FormatpruefungMeldungen))]
    private ERechnungPruefung? _formatpruefung;
    /// <summary>
    /// File name shown in the check report; set together with Formatpruefung in NeuAusDateienAsync
    /// so the report names the file that was checked.
    /// </summary>
    private string _formatpruefungDatei = "";

    /// <summary>Ob eine Formatprüfung vorliegt – steuert die Sichtbarkeit der Prüfungs-Box.</summary>
    public bool HatFormatpruefung => Formatpruefung is not null;

    /// <summary>Untertitel der Prüfungs-Box, etwa „Factur-X 1.08.3 · BASIC – 3 Warnungen“.</summary>
    public string FormatpruefungTitel => Formatpruefung?.Zusammenfassung ?? "";

    /// <summary>Stufe der Prüfungs-Box – ungültige E-Rechnung ist ein Fehler, nicht bloß ein Hinweis.</summary>
    public StatusArt FormatpruefungArt => Formatpruefung is not { } p ? StatusArt.Neutral
        : !p.Angenommen ? StatusArt.Fehler
        : p.Warnungen > 0 ? StatusArt.Warnung
        : StatusArt.Erfolg;

    /// <summary>
    /// Erläuterung der Prüfung – formal korrekt, keine E-Rechnung oder Verstoß gegen die Formatvorgaben.
    /// </summary>
    public string FormatpruefungText => Formatpruefung is not { } p ? ""
        : p.Angenommen
            ? $"Mit den offiziellen Prüfregeln geprüft ({p.Regelwerk}, EN 16931): Die E-Rechnung ist formal korrekt."
            : p.Szenario == "–"
                ? "Die Datei ist keine E-Rechnung nach EN 16931 bzw. nutzt ein veraltetes Format. Bitte beim Lieferanten eine gültige E-Rechnung anfordern."
                : $"Die E-Rechnung verletzt die Formatvorgaben ({p.Regelwerk}). Sie bleibt als Beleg nutzbar – fordern Sie beim Lieferanten eine korrigierte Rechnung an und schicken Sie ihm den Prüfbericht mit.";

    /// <summary>Die ersten Meldungen unter der Zusammenfassung – der Rest steht im Prüfbericht.</summary>
    public IReadOnlyList<string> FormatpruefungMeldungen => Formatpruefung?.Meldungen
        .Where(m => m.Stufe != PruefStufe.Information)
        .Take(3)
        .Select(m => $"{m.Code}: {m.Klartext}")
        .ToList() ?? [];

    /// <summary>
    /// Ob die Datei, die gerade geöffnet ist, schon erfasst wurde – <c>null</c>, sobald nicht
    /// aktuell aus einer Datei heraus geprüft wird (Eintrag öffnen, von Hand erfasst, Wechsel).
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DublettenText), nameof(DublettenArt))]
    private Dublette? _dublette;

    /// <summary>
    /// Example: a certain hit reads "Bereits erfasst: &lt;description&gt; – &lt;reason&gt;.", an
    /// uncertain one starts with "Möglicherweise schon erfasst"; empty when no hit exists.
    /// </summary>
    public string DublettenText => Dublette is not { } d ? ""
        : $"{(d.Sicher ? "Bereits erfasst" : "Möglicherweise schon erfasst")}: {d.Beschreibung} – {d.GrundText}.";

    /// <summary>
    /// Gleiche Datei: Der Hinweis wird rot unterlegt – es gibt keinen plausiblen Grund, denselben
    /// Beleg zweimal zu erfassen. Alles andere bleibt ein Warnhinweis.
    /// </summary>
    public StatusArt DublettenArt => Dublette is { Sicher: true } ? StatusArt.Fehler : StatusArt.Warnung;

    /// <summary>Im Eingangsordner wartende, noch nicht erfasste Belege – landen per Drag &amp; Drop oder Klick im Formular.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HatEingang), nameof(EingangTitel))]
    private IReadOnlyList<EingangDatei> _eingang = [];

    /// <summary>
    /// Notified through the Eingang property, so the inbox box appears and disappears with the
    /// list.
    /// </summary>
    public bool HatEingang => Eingang.Count > 0;
    /// <summary>
    /// Read from the current settings on each access.
    /// </summary>
    public bool HatScanOrdner => !string.IsNullOrWhiteSpace(_einstellungen.ScanOrdner);

    /// <summary>
    /// Singular and plural wording: one file gives "1 neuer Beleg", three give "3 neue Belege".
    /// </summary>
    public string EingangTitel => Eingang.Count == 1
        ? "Belegeingang: 1 neuer Beleg"
        : $"Belegeingang: {Eingang.Count} neue Belege";

    // ---------- Vorschau für den rechten Beleg-Bereich ----------

    private BelegVorschauModell? _vorschau;

    /// <summary>
    /// Datei links (Liste, Eingang oder „Neu“) gegen Formular rechts – Übernehmen v.l.n.r.
    /// </summary>
    public BelegVorschauModell Vorschau => _vorschau ??= NeueVorschau();

    /// <summary>
    /// Created lazily on first access to Vorschau and then cached, so the page always has exactly
    /// one preview model; its Uebernehmen event feeds each field the user takes from the receipt
    /// into Uebernimm.
    /// </summary>
    private BelegVorschauModell NeueVorschau()
    {
        var m = new BelegVorschauModell(Dialoge);
        m.Uebernehmen += (_, u) => Uebernimm(u.Feld, u.Wert);
        return m;
    }

    /// <summary>Felder, die den Dublettenhinweis beeinflussen – ohne sie bliebe die Prüfung stehen.</summary>
    private static readonly HashSet<string> Dublettenfelder = ["Partner", "Belegnummer", "Belegdatum", "Brutto"];

    /// <summary>Felder, deren Änderung als ungespeicherte Änderung zählt.</summary>
    private static readonly HashSet<string> Formularfelder =
    [
        nameof(Belegdatum), nameof(Partner), nameof(Belegnummer), nameof(Beschreibung), nameof(Kategorie),
        nameof(Brutto), nameof(UstSatz), nameof(Bezahlt), nameof(BezahltAm), nameof(Zahlungsart),
        nameof(FaelligAm), nameof(Wiederkehrend), nameof(Nutzungsdauer), nameof(Notiz), nameof(Infotext),
        nameof(Zugehoerigkeitsjahr)
    ];

    public event EventHandler? FormularGewechselt;

    /// <summary>
    /// The listed properties are computed, not generated, so they get no change notification of
    /// their own; this raises one for each after Art, Kategorie, Brutto, UstSatz, Storniert or
    /// BearbeitetId changes.
    /// </summary>
    private void FormularGeaendert()
    {
        foreach (var name in new[]
        {
            nameof(FormularTitel), nameof(IstAusgabe), nameof(IstBearbeitbar), nameof(KannStornieren),
            nameof(KategorieHinweis), nameof(ZeigeNutzungsdauer), nameof(NettoText)
        })
        {
            OnPropertyChanged(name);
        }

        // Keeps the preview from offering field takeover while the entry is cancelled; Uebernimm
        // checks the same condition again.
        Vorschau.KannUebernehmen = IstBearbeitbar;
    }

    /// <summary>
    /// New entries show only the kind ("Neue Ausgabe" or "Neue sonstige Einnahme"); saved ones show
    /// the kind plus their number.
    /// </summary>
    public string FormularTitel => BearbeitetId is null
        ? (Art == BuchungsArt.Ausgabe ? "Neue Ausgabe" : "Neue sonstige Einnahme")
        : $"{(Art == BuchungsArt.Ausgabe ? "Ausgabe" : "Einnahme")} {Nummer}";

    /// <summary>Ausgaben zählen anders als Einnahmen (Vorsteuer, abzugsfähig) – das Formular passt sich an.</summary>
    public bool IstAusgabe => Art == BuchungsArt.Ausgabe;
    /// <summary>
    /// Only cancellation locks the form; paid or old entries stay editable.
    /// </summary>
    public bool IstBearbeitbar => !Storniert;
    /// <summary>
    /// Needs a saved entry: an unsaved form has nothing to cancel.
    /// </summary>
    public bool KannStornieren => BearbeitetId is not null && !Storniert;
    // -------- Feldabhängigkeit: Kategorie --------
    public string KategorieHinweis =>
        EuerKategorien.Alle.FirstOrDefault(k => k.Schluessel == Kategorie)?.Hinweis ?? "";

    /// <summary>
    /// Looks up the category by key; an unknown key yields null, which is not Linear, so the field
    /// stays hidden.
    /// </summary>
    public bool ZeigeNutzungsdauer =>
        EuerKategorien.Alle.FirstOrDefault(k => k.Schluessel == Kategorie)?.Abschreibung ==
        Abschreibungsart.Linear;

    // ---------- §11 Zehn-Tage-Regel ----------

    /// <summary>Felder, von denen die Zehn-Tage-Regel abhängt.</summary>
    private static readonly HashSet<string> ZehnTageFelder =
    [
        nameof(Bezahlt), nameof(BezahltAm), nameof(FaelligAm), nameof(Wiederkehrend), nameof(Kategorie)
    ];

    /// <summary>Fälligkeit nur bei offenen oder wiederkehrenden Zahlungen zeigen.</summary>
    public bool ZeigeFaelligkeit => !Bezahlt || Wiederkehrend;

    /// <summary>
    /// Decides whether the ten-day rule applies and offers the two possible years; it runs on each
    /// change of a field in ZehnTageFelder.
    /// </summary>
    private void ZehnTageRegelAktualisieren()
    {
        // All four conditions must hold: recurring, paid, and both a payment and a due date; a
        // missing date alone is enough to hide the choice.
        var vorziehbar = Wiederkehrend && Bezahlt && BezahltAm is { } von && FaelligAm is { } bis
                         && EuerBerechnung.ZehnTageRegelMoeglich(
                             DateOnly.FromDateTime(von), DateOnly.FromDateTime(bis));
        // Hiding the choice also means Daten sends no year, so a previously chosen year is not
        // saved.
        if (!vorziehbar)
        {
            ZeigeZugehoerigkeitsjahr = false;
            return;
        }

        // The null-forgiving operator is valid here because vorziehbar already required BezahltAm;
        // Jahreswechsel yields the new year N around whose turn the payment lies.
        var jahr = EuerBerechnung.Jahreswechsel(DateOnly.FromDateTime(BezahltAm!.Value));
        var jahresauswahl = new List<KeyValuePair<int, string>>
        {
            new(jahr - 1, $"{jahr - 1} (zum alten Jahr)"),
            new(jahr, $"{jahr} (zum neuen Jahr)")
        };

        // The list is replaced only when it does not already start with N-1, so a bound combo box
        // keeps its items and selection while unrelated fields change.
        if (!(Zugehoerigkeitsjahre.Count == 2 && Zugehoerigkeitsjahre[0].Key == jahr - 1))
        {
            Zugehoerigkeitsjahre = jahresauswahl;
        }

        // Wahl nicht überschreiben, solange sie noch zum Angebot passt – nur neu vorschlagen,
        // wenn noch nichts gewählt ist oder die Fälligkeit umgesetzt wurde
        if (Zugehoerigkeitsjahr is not { } gewaehlt || (gewaehlt != jahr - 1 && gewaehlt != jahr))
        {
            // FaelligAm is non-null here for the same reason as BezahltAm; the proposed year
            // depends on category and due date.
            Zugehoerigkeitsjahr =
                EuerBerechnung.VermutetesZugehoerigkeitsjahr(Kategorie, DateOnly.FromDateTime(FaelligAm!.Value));
        }

        ZeigeZugehoerigkeitsjahr = true;
    }
    /// <summary>
    /// Backs the tax out of the gross amount: gross 119 at 19 % gives 119 / 1.19 = 100 net and 19
    /// tax; at rate 0 or amount 0 the text is empty.
    /// </summary>
    public string NettoText =>
        UstSatz > 0 && Brutto != 0
            ? $"enthält {Geld.Format(Geld.Runden(Brutto - Brutto / (1 + UstSatz / 100m)))} USt · " +
              $"netto {Geld.Format(Geld.Runden(Brutto / (1 + UstSatz / 100m)))}" +
              (_kleinunternehmer ? " – als Kleinunternehmer zählt der Bruttobetrag" : "")
            : "";

    /// <summary>
    /// Starts as true until LadenAsync has read the profile; the NettoText note and the categories
    /// Fuelle offers depend on it.
    /// </summary>
    private bool _kleinunternehmer = true;

    /// <summary>Format der zuletzt geladenen E-Rechnung – wird bei <see cref="SpeichernAsync"/> mitgegeben.</summary>
    private string? _eRechnungFormat;

    // ========== Laden ==========

    public override async Task LadenAsync()
    {
        // The profile is read first so the small-business note in NettoText matches the current
        // profile before the list is shown.
        var profil = await _profilService.LadenAsync();
        _kleinunternehmer = profil.IstKleinunternehmer;

        // The inbox list is reread on every load, independently of the watcher event.
        Eingang = _eingangService.Liste();
        if (!_angemeldet)
        {
            // A weak event subscription, so the long-lived watcher does not keep this view model
            // alive through its handler.
            WeakEventManager<ScanOrdnerWaechter, EventArgs>.AddHandler(
                _scanWaechter, nameof(ScanOrdnerWaechter.EingangGeaendert), (_, _) => Eingang = _eingangService.Liste());
            _angemeldet = true;
        }

        // Year list for a current year N: "Alle", then N+1, N, N-1 down to N-5, newest first,
        // because Range(N-5, 7) runs N-5 to N+1 and is reversed.
        var jahr = _uhr.Heute.Year;
        var liste = new List<string> { "Alle" };
        liste.AddRange(Enumerable.Range(jahr - 5, 7).Reverse().Select(j => j.ToString()));
        Jahre = liste;
        
        // On the first load, setting Jahr triggers OnJahrChanged, which loads the list; later
        // loads keep Jahr unchanged, so no change event fires and the list is reloaded explicitly.
        if (string.IsNullOrEmpty(Jahr))
        {
            Jahr = jahr.ToString();
        }
        else
        {
            await ListeLadenAsync();
        }

        // Suggestions for the partner field, reread on each load and after each save.
        PartnerVorschlaege = await _buchungService.PartnerAsync();
    }

    /// <summary>Öffnet direkt einen bestimmten Eintrag.</summary>
    public async Task OeffneAsync(Guid id)
    {
        // LadenAsync comes first so the year list, inbox and profile exist before the entry is put
        // into the form.
        await LadenAsync();
        await LadeFormularAsync(id);
    }

    private async Task ListeLadenAsync()
    {
        // "Alle" and any other text that is not a number become null, which asks the service for
        // every year.
        int? filter = int.TryParse(Jahr, out var j) ? j : null;
        var jahr = Jahr;
        var rohdaten = await _buchungService.ListeAsync(filter);
        // A later year change makes this result stale; the newer load shows its own year.
        if (jahr != Jahr) return;

        // Rows are built against _uhr.Heute at load time and kept in _alle; Filtern works only on
        // this in-memory copy.
        _alle = rohdaten.Select(e => AusgabeZeile.Aus(e, _uhr.Heute)).ToList();

        Filtern();
    }

    private IReadOnlyList<AusgabeZeile> _alle = [];

    /// <summary>
    /// Applies the text search first and then the status filter; Filter and Suche changes call it
    /// directly, without a database round trip.
    /// </summary>
    private void Filtern()
    {
        // A search of only spaces trims to empty and therefore filters nothing.
        var suche = Suche.Trim();
        Liste = _alle.Where(z =>
        {
            // A row passes the search if the term occurs, ignoring case, in partner, description,
            // info text, number or category; a missing info text counts as no match.
            if (!string.IsNullOrEmpty(suche) &&
                !z.Partner.Contains(suche, StringComparison.CurrentCultureIgnoreCase) &&
                !z.Beschreibung.Contains(suche, StringComparison.CurrentCultureIgnoreCase) &&
                !(z.Infotext?.Contains(suche, StringComparison.CurrentCultureIgnoreCase) ?? false) &&
                !z.Nummer.Contains(suche, StringComparison.CurrentCultureIgnoreCase) &&
                !z.Kategorie.Contains(suche, StringComparison.CurrentCultureIgnoreCase))
                return false;
            // "Offen" includes overdue rows, and "Einnahmen" leaves out cancelled income; "Alle"
            // and unknown values fall to the default.
            return Filter switch
            {
                "Offen" => z.StatusText is "Offen" or "Überfällig",
                "Bezahlt" => z.StatusText == "Bezahlt",
                "Einnahmen" => z.Eintrag.Art == BuchungsArt.Einnahme && !z.Eintrag.Storniert,
                "Storniert" => z.Eintrag.Storniert,
                _ => true
            };
        }).ToList();

        // Die Zusammenfassung zeigt die Ausgaben der Auswahl und wie viele davon noch offen sind
        var ausgaben = Liste.Where(z => !z.Eintrag.Storniert && z.Eintrag.Art == BuchungsArt.Ausgabe).ToList();
        // Anything not "Bezahlt" counts as open, including "Überfällig": with four expenses of
        // which one is unpaid the summary reads "4 Ausgaben · <sum> · 1 noch offen".
        var offen = ausgaben.Count(z => z.StatusText != "Bezahlt");
        Zusammenfassung = $"{ausgaben.Count} Ausgaben · {Geld.Format(ausgaben.Sum(z => z.Eintrag.Brutto))}" +
            (offen > 0 ? $" · {offen} noch offen" : "");
    }

    // ========== Doppelte Erfassung ==========

    /// <summary>Felder, die Dublettenhinweis und Vorschau beeinflussen.</summary>
    private static readonly HashSet<string> Markierfelder =
    [
        nameof(Partner), nameof(Belegnummer), nameof(Belegdatum), nameof(Brutto), nameof(UstSatz), nameof(FaelligAm), nameof(Bezahlt), nameof(Kategorie)
    ];

    /// <summary>
    /// Token source of the most recent duplicate check; each new check and FormularSchliessen
    /// cancel it, so only the latest check may set Dublette.
    /// </summary>
    private CancellationTokenSource? _dublettenPruefung;
    /// <summary>
    /// Same-file hit found when the form was filled from a file; field edits cannot change which
    /// file is attached, so it outranks the field-based hits of later checks.
    /// </summary>
    private Dublette? _dateiDublette;

    /// <summary>
    /// Only the compared fields are filled; payment data, depreciation, notes and year stay null or
    /// false, and a missing receipt date falls back to today.
    /// </summary>
    private BuchungDaten Vergleichsdaten() => new(
        DateOnly.FromDateTime(Belegdatum ?? _uhr.Heute.ToDateTime(TimeOnly.MinValue)), Partner, Belegnummer,
        Beschreibung, Kategorie, Brutto, UstSatz, null, null, null, false, null, null, null, null);

    /// <summary>
    /// Prüft nach einer kurzen Pause seit der letzten Eingabe auf doppelte Erfassung;
    /// <paramref name="sofort"/> prüft ohne Pause.
    /// </summary>
    private async Task DublettenPruefenAsync(bool sofort = false)
    {
        // Cancelling the previous check and starting a new token debounces typing: each keystroke
        // restarts the pause.
        _dublettenPruefung?.Cancel();
        var abbruch = _dublettenPruefung = new CancellationTokenSource();
        try
        {
            if (!sofort)
            {
                // A cancelled delay throws OperationCanceledException, which the first catch
                // swallows, so superseded checks end silently.
                await Task.Delay(500, abbruch.Token);
            }

            // No file list is passed: file identity was already checked when the form was filled
            // and lives in _dateiDublette.
            var treffer = await _buchungService.DublettenAsync(Art, Vergleichsdaten(), null, BearbeitetId, abbruch.Token);
            // Checked again after the await because a newer check may have started while the query
            // ran; without it an older result could overwrite a newer one.
            if (!abbruch.IsCancellationRequested)
            {
                Dublette = _dateiDublette ?? treffer.FirstOrDefault();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // A failed check is only logged; the hint keeps its previous state.
            Log.Warning(e, "Dublettenprüfung fehlgeschlagen");
        }
    }

    /// <summary>Den vorhandenen Eintrag öffnen statt zweimal zu erfassen.</summary>
    [RelayCommand]
    private async Task DubletteOeffnenAsync() => await SicherAsync(async () =>
    {
        // Does nothing without a hit; Verwerfen asks only if there is something to lose, and
        // cancelling that prompt keeps the form.
        if (Dublette is not { } d || !Verwerfen())
        {
            return;
        }

        // The user has already agreed to discard, so the dirty flag is cleared before the existing
        // entry replaces the form.
        HatAenderungen = false;
        await LadeFormularAsync(d.Buchung.Id);
        // Syncs the list selection with the opened entry; if that entry is not in the filtered
        // list, the selection becomes null.
        Ausgewaehlt = Liste.FirstOrDefault(z => z.Id == d.Buchung.Id);
    });

    // ========== Vorschau: Felder des Belegs übernehmen ==========

    /// <summary>Ein Feld aus der Vorschau übernehmen – v.l.n.r.</summary>
    private void Uebernimm(BelegFeld feld, object wert)
    {
        // Takeover is ignored while no form is open or the entry is cancelled.
        if (!FormularSichtbar || !IstBearbeitbar)
        {
            return;
        }
        // Each case also checks the value type; a value of the wrong type falls through to default
        // and returns without a notification.
        switch (feld)
        {
            case BelegFeld.Lieferant when wert is string s: Partner = s; break;
            case BelegFeld.Rechnungsnummer when wert is string s: Belegnummer = s; break;
            case BelegFeld.Datum when wert is DateOnly d: Belegdatum = d.ToDateTime(TimeOnly.MinValue); break;
            case BelegFeld.Betrag when wert is decimal b: Brutto = b; break;
            // Taking a due date implies the invoice is still unpaid, so Bezahlt is cleared before
            // the date is set.
            case BelegFeld.Faelligkeit when wert is DateOnly f:
                Bezahlt = false;
                FaelligAm = f.ToDateTime(TimeOnly.MinValue);
                break;
            default:
                return;
        }
        // Reached only after a field was actually set, so the notification never claims a takeover
        // that did not happen.
        _benachrichtigung.Zeige($"{BelegVorschauModell.Name(feld)} übernommen");
    }

    /// <summary>Vorschau für eine Zeile im Formular – mit den Feldern, wie sie gerade sind.</summary>
    private Task ZeigeVorschauAsync(object quelle, Func<Task<BelegAnsicht>> laden)
        => Vorschau.ZeigeAsync(quelle, laden, Werte());

    /// <summary>
    /// Snapshot of the form for highlighting in the preview: amount 0 counts as no amount, a due
    /// date only while unpaid, and a category only for expenses.
    /// </summary>
    private BelegWerte Werte() => new(
        Partner, Belegnummer,
        Belegdatum is { } s ? DateOnly.FromDateTime(s) : null,
        Brutto != 0 ? Brutto : null,
        UstSatz,
        Bezahlt || FaelligAm is not { } f ? null : DateOnly.FromDateTime(f),
        IstAusgabe ? Kategorie : null);

    /// <summary>
    /// Builds the record to save; the payment date and payment method are sent only if paid, and
    /// the ten-day year only while its choice is shown.
    /// </summary>
    private BuchungDaten Daten()
    {
        int? nutzungsdauer = null;
        if (ZeigeNutzungsdauer)
        {
            // Text such as "3,5" or an empty field fails to parse and stops saving with a
            // business-rule error before any dialog appears.
            if (!int.TryParse(Nutzungsdauer.Trim(), out var n))
            {
                throw new GeschaeftsregelException("Bitte die Nutzungsdauer als ganze Zahl in Jahren angeben.");
            }

            nutzungsdauer = n;
        }

        return new BuchungDaten(
            DateOnly.FromDateTime(Belegdatum ?? _uhr.Heute.ToDateTime(TimeOnly.MinValue)),
            Partner, Belegnummer, Beschreibung, Kategorie, Brutto, UstSatz,
            Bezahlt && BezahltAm is { } von ? DateOnly.FromDateTime(von) : null,
            Bezahlt ? Zahlungsart : null,
            FaelligAm is { } bis ? DateOnly.FromDateTime(bis) : null,
            Wiederkehrend, nutzungsdauer, Notiz, Infotext, ZeigeZugehoerigkeitsjahr ? Zugehoerigkeitsjahr : null);
    }

    // ========== Befehle ==========

    [RelayCommand]
    private void NeueAusgabe()
    {
        // Both commands ask before discarding unsaved input and then open an empty form of the
        // matching kind.
        if (Verwerfen())
        {
            NeuesFormular(BuchungsArt.Ausgabe, null);
        }
    }

    [RelayCommand]
    private void NeueEinnahme()
    {
        if (Verwerfen())
        {
            NeuesFormular(BuchungsArt.Einnahme, null);
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: without changes and without files in a new form it returns
    /// true at once; otherwise the dialog decides. A new form holding only files still asks,
    /// because those files would be lost.
    /// </summary>
    private bool Verwerfen() =>
        !HatAenderungen && !(FormularSichtbar && !BearbeitetId.HasValue && NeueDateien.Count > 0) ||
        Dialoge.Bestaetigen("Ungespeicherte Änderungen", "Änderungen am aktuellen Eintrag verwerfen?",
            "Verwerfen", "Abbrechen");

    /// <summary>Neues Formular ohne eigene Eingaben – der nächste Beleg darf es beerben.</summary>
    private bool LeeresNeuesFormular => FormularSichtbar && !BearbeitetId.HasValue && !HatAenderungen
                                        && NeueDateien.Count == 0;

    // ----- Formular füllen: Datei, Drag & Drop, Vorschau -----

    [RelayCommand]
    private async Task AusDateiAsync() => await SicherAsync(async () =>
    {
        // Im leeren Neuformular bleibt die gewählte Art erhalten
        var artVorher = LeeresNeuesFormular ? Art : BuchungsArt.Ausgabe;
        // The kind is taken before Verwerfen so an empty new income form stays income; in every
        // other case a file starts an expense.
        if (!Verwerfen())
        {
            return;
        }

        // Only PDF, XML and image receipts can be chosen; the same filter is used by
        // BelegHinzufuegenAsync.
        var datei = Dialoge.DateiOeffnen("Beleg oder E-Rechnung wählen",
            "Belege (*.pdf;*.xml;*.png;*.jpg;*.jpeg)|*.pdf;*.xml;*.png;*.jpg;*.jpeg");
        if (datei is not null)
        {
            await NeuAusDateienAsync([datei], artVorher);
        }
    });

    /// <summary>
    /// Abgelegte Dateien an den geöffneten Eintrag anhängen oder daraus einen neuen Eintrag erfassen.
    /// </summary>
    public async Task DateienAblegenAsync(IReadOnlyList<string> dateien) => await SicherAsync(async () =>
    {
        // An empty drop does nothing, which also protects the dateien[0] accesses further down.
        if (dateien.Count == 0)
        {
            return;
        }

        // With a saved, non-cancelled entry open the user chooses: the first button attaches the
        // files, the second starts a new entry from them.
        if (FormularSichtbar && BearbeitetId is { } id && !Storniert)
        {
            var was = dateien.Count == 1 ? $"„{Path.GetFileName(dateien[0])}“" : $"{dateien.Count} Belege";
            if (Dialoge.Bestaetigen("Beleg zuordnen",
                    $"{was} an {(IstAusgabe ? "die Ausgabe" : "die Einnahme")} {Nummer} anhängen? " +
                    "Belege werden dabei unveränderlich archiviert.\n\n" +
                    "Oder daraus einen neuen Eintrag erfassen?",
                    $"An {Nummer} anhängen", "Neuen Eintrag erfassen"))
            {
                await AnhaengenAsync(id, dateien);
                return;
            }

            // The new entry replaces the open one, so unsaved changes must be confirmed first.
            if (!Verwerfen())
            {
                return;
            }

            // Drops outside an empty new form always start an expense.
            await NeuAusDateienAsync(dateien, BuchungsArt.Ausgabe);
            return;
        }

        // Every other case (no form, cancelled entry, new form) goes to InsFormularAsync.
        await InsFormularAsync(dateien);
    });

    /// <summary>
    /// Three cases: an empty new form is filled from the files, a new form with input collects
    /// them, and anything else is replaced by a new expense after confirmation.
    /// </summary>
    private async Task InsFormularAsync(IReadOnlyList<string> dateien)
    {
        if (FormularSichtbar && !BearbeitetId.HasValue)
        {
            // Leeres Neuformular: erster Beleg legt den Vorschlag fest, die weiteren hängen sich an
            if (LeeresNeuesFormular)
            {
                await NeuAusDateienAsync(dateien, Art);
                return;
            }

            // Paths are compared ignoring case, so dropping the same file twice, even written
            // differently, adds it once.
            foreach (var datei in dateien.Where(d => !NeueDateien.Contains(d, StringComparer.OrdinalIgnoreCase)))
            {
                // Beleg schon beim Ablegen analysieren
                _buchungService.Analysiere(datei);
                // Added files appear in the attachment list, and on save they go to AnlegenAsync.
                NeueDateien.Add(datei);
            }
            return;
        }

        // Reached with no form, a saved entry or a cancelled entry open; all of them are replaced.
        if (!Verwerfen())
        {
            return;
        }

        await NeuAusDateienAsync(dateien, BuchungsArt.Ausgabe);
    }

    /// <summary>
    /// Archives the files one after another, then rereads the entry's receipts from the service
    /// instead of appending locally, so the list shows what was actually stored.
    /// </summary>
    private async Task AnhaengenAsync(Guid id, IReadOnlyList<string> dateien)
    {
        foreach (var datei in dateien)
        {
            await _buchungService.BelegAnhaengenAsync(id, datei);
        }

        var (_, dateienNeu) = await _buchungService.LadenAsync(id);
        Belege = dateienNeu;
        // The list is reloaded as well so its row reflects the new attachment.
        await ListeLadenAsync();
        _benachrichtigung.Zeige(dateien.Count == 1
            ? $"Beleg an {Nummer} archiviert"
            : $"{dateien.Count} Belege an {Nummer} archiviert");
    }

    /// <summary>
    /// Only the first file is analysed and checked as a duplicate; the other files are only
    /// attached to the new form.
    /// </summary>
    private async Task NeuAusDateienAsync(IReadOnlyList<string> dateien, BuchungsArt art)
    {
        var analyse = await _buchungService.AnalysiereAsync(dateien[0]);
        var eRechnung = analyse.ERechnung;
        var erkennung = analyse.Erkennung;
        // For income the suggested category is forced to "einnahme", whatever the analysis
        // proposed.
        var vorschlag = art == BuchungsArt.Einnahme && analyse.Vorschlag is { } v
            ? v with { Kategorie = "einnahme" }
            : analyse.Vorschlag;

        // Ist die erste Datei schon erfasst, den vorhandenen Eintrag anbieten
        var treffer = await _buchungService.DublettenAsync(art, vorschlag ?? new BuchungDaten(
                _uhr.Heute, "", null, "", "sonstige", 0, 0, null, null, null, false, null, null, null, null),
            dateien, null);
        // Only a same-file hit leads to the offer below; other hits are merely shown as a hint.
        var gleicheDatei = treffer.FirstOrDefault(d => d.Grund == DublettenGrund.GleicheDatei);
        // If the user chooses "Vorhandenen öffnen", the existing entry is loaded instead of a new
        // form; otherwise a new entry is created despite the hit.
        if (gleicheDatei is not null && Dialoge.Bestaetigen("Beleg bereits erfasst",
                $"„{Path.GetFileName(dateien[0])}“ ist bereits gespeichert:\n{gleicheDatei.Beschreibung}\n\n" +
                "Doppelt erfasste Ausgaben verfälschen die EÜR. Den vorhandenen Eintrag öffnen?",
                "Vorhandenen öffnen", "Trotzdem neu erfassen"))
        {
            HatAenderungen = false;
            await LadeFormularAsync(gleicheDatei.Buchung.Id);
            Ausgewaehlt = Liste.FirstOrDefault(z => z.Id == gleicheDatei.Buchung.Id);
            return;
        }

        // The form is built first and the files added afterwards, so the new form starts with
        // exactly these files.
        NeuesFormular(art, vorschlag);
        foreach (var datei in dateien)
        {
            NeueDateien.Add(datei);
        }

        // Kept so that later field edits, whose checks compare no files, still show the same-file
        // hit first.
        _dateiDublette = gleicheDatei;
        // Shows the first hit of any kind right away, without waiting for the debounced check.
        Dublette = treffer.FirstOrDefault();

        // For an e-invoice the format is remembered for AnlegenAsync, and the hint names how the
        // category was found: learned from the supplier, derived from a keyword (e.g. the first
        // keyword "Software" gives "Kategorie anhand „Software“ – bitte prüfen."), or unknown.
        if (eRechnung is not null)
        {
            _eRechnungFormat = eRechnung.Format;
            ERechnungInfo = $"E-Rechnung erkannt: {eRechnung.Format} – Daten wurden übernommen. " +
                            (art == BuchungsArt.Ausgabe && erkennung is not null
                                ? (erkennung.KategorieGelernt ? "Kategorie wie zuletzt bei diesem Lieferanten."
                                   : (erkennung.KategorieAnhand is { Count: > 0 } k
                                       ? $"Kategorie anhand „{k[0]}“ – bitte prüfen."
                                       : "Bitte Kategorie prüfen."))
                                : "Bitte Kategorie prüfen.");
            ERechnungHinweise = eRechnung.Pruefhinweise;
            Formatpruefung = eRechnung.Pruefung;
            _formatpruefungDatei = Path.GetFileName(dateien[0]);
        }
        else
        {
            // The format from an earlier file must not carry over to a receipt that is no
            // e-invoice.
            _eRechnungFormat = null;
            if (erkennung is not null)
            {
                // Lists the recognised fields, up to two category keywords and the
                // learned-supplier note, and asks for the invoice number when none was found.
                ERechnungInfo = $"Per Texterkennung vorausgefüllt: {string.Join(", ", erkennung.ErkannteFelder)}" +
                                (art == BuchungsArt.Ausgabe && erkennung.KategorieAnhand.Count > 0
                                    ? $", Kategorie (anhand „{string.Join("“, „", erkennung.KategorieAnhand.Take(2))}“)"
                                    : "") +
                                (erkennung.KategorieGelernt && art == BuchungsArt.Ausgabe
                                    ? " (bekannter Lieferant – Kategorie wie zuletzt)"
                                    : "") +
                                ". Die Fundstellen sind im Beleg markiert – bitte vergleichen." +
                                (erkennung.Rechnungsnummer is null
                                    ? " Rechnungsnummer nicht erkannt: im Beleg anklicken oder eintragen" +
                                      " – beim nächsten Beleg dieses Lieferanten erkennt Obtelix sie am gewohnten Format."
                                    : "");
            }
            else
            {
                // Ohne E-Rechnung und ohne erkennbaren Text: Datei als Beleg-Referenz in die Beschreibung
                Beschreibung = Path.GetFileNameWithoutExtension(dateien[0]);
            }
        }

        // The preview gets the text already extracted during analysis together with the first
        // file.
        await ZeigeVorschauAsync(dateien[0], () => _buchungService.VorschauAsync(dateien[0], analyse.Text));
    }

    /// <summary>Einen Beleg aus dem Eingang erfassen.</summary>
    [RelayCommand]
    private async Task EingangErfassenAsync(EingangDatei? datei)
    {
        await SicherAsync(async () =>
        {
            // Nothing happens without a file or if the user keeps unsaved input.
            if (datei is null || !Verwerfen())
            {
                return;
            }

            // The form is hidden while it is refilled, so no debounced duplicate check starts from
            // field changes while it stays hidden (that check requires FormularSichtbar).
            FormularSichtbar = false;
            await NeuAusDateienAsync([datei.Pfad], BuchungsArt.Ausgabe);
            // Set only after the form is filled so SpeichernAsync can remove exactly this inbox
            // file once the entry is stored.
            _eingangDatei = datei.Pfad;
        });
    }

    /// <summary>Einen Beleg aus dem Eingang ansehen, ohne ihn zu erfassen – PDF im Fenster, sonst extern.</summary>
    [RelayCommand]
    private void EingangAnsehen(EingangDatei? datei)
    {
        if (datei is null)
        {
            return;
        }

        // PDF is decided by file extension, ignoring case; PDFs open in the app window from the
        // bytes the inbox service reads.
        if (datei.Dateiname.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            Dialoge.PdfAnzeigen(_eingangService.Lese(datei.Pfad), datei.Dateiname, null);
            return;
        }

        // Other file types open in the external program registered for them.
        Sicher(() => Extern.Datei(_eingangService.Klartextpfad(datei.Pfad), false));
    }

    /// <summary>Den Prüfbericht zur E-Rechnung als Fenster öffnen – Meldungen mit Ursache, Fundstelle und Abhilfe.</summary>
    [RelayCommand]
    private void Pruefbericht()
    {
        // Without a current check there is nothing to report, and the command does nothing.
        if (Formatpruefung is { } pruefung)
        {
            Dialoge.Pruefbericht(pruefung, _formatpruefungDatei);
        }
    }

    /// <summary>Eine XRechnung oder ZUGFeRD-Datei prüfen – vorm Versand, ohne sie verbuchen zu müssen.</summary>
    [RelayCommand]
    private async Task ERechnungPruefenAsync()
    {
        await SicherAsync(async () =>
        {
            var datei = Dialoge.DateiOeffnen("E-Rechnung prüfen", "E-Rechnungen (*.xml;*.pdf)|*.xml;*.pdf");
            if (datei is null)
            {
                return;
            }

            // The check runs on the thread pool so the window stays responsive while the rules are
            // applied.
            var e = await Task.Run(() => _buchungService.PruefeDatei(datei));
            // Three outcomes: a check result shows the report, an e-invoice without a check means
            // the rule folder is missing, and null means the file is no e-invoice.
            if (e?.Pruefung is { } pruefung)
            {
                Dialoge.Pruefbericht(pruefung, Path.GetFileName(datei));
            }
            else if (e is not null)
            {
                Dialoge.Hinweis("E-Rechnung prüfen",
                    "Die Formatprüfung ist nicht verfügbar – der Ordner „Pruefregeln“ fehlt im Programmordner.");
            }
            else
            {
                Dialoge.Hinweis("E-Rechnung prüfen",
                    $"„{Path.GetFileName(datei)}“ enthält keine E-Rechnung (XRechnung oder ZUGFeRD/Factur-X).");
            }
        });
    }

    /// <summary>Eine Datei aus dem Eingang verwerfen – das Original liegt unverändert im Ordner.</summary>
    [RelayCommand]
    private void EingangVerwerfen(EingangDatei? datei) => Sicher(() =>
    {
        if (datei is null)
        {
            return;
        }

        // The user must confirm; cancelling leaves the inbox unchanged.
        if (!Dialoge.Bestaetigen("Beleg verwerfen",
                $"„{datei.Dateiname}“ aus dem Eingang entfernen? Das Original liegt weiterhin im Scan-Ordner unter „Übernommen“.",
                "Verwerfen", "Abbrechen", true))
        {
            return;
        }

        _eingangService.Entfernen(datei.Pfad);
        // The list is reread from the service instead of removing the item locally.
        Eingang = _eingangService.Liste();
    });

    /// <summary>Scan-Ordner ansehen und alles darin Neue in den Eingang nehmen – ohne Erfassung.</summary>
    [RelayCommand]
    private async Task EingangAbholenAsync() => await SicherAsync(async () =>
    {
        // Without a configured scan folder the command does nothing.
        var ordner = _einstellungen.ScanOrdner;
        if (string.IsNullOrEmpty(ordner))
        {
            return;
        }

        var ergebnis = await _eingangService.AbholenAsync(ordner);
        Eingang = _eingangService.Liste();
        // Example: two new files and one already recorded give "2 neue(r) Beleg(e) übernommen, 1
        // bereits erfasst".
        _benachrichtigung.Zeige(ergebnis.Neu == 0
            ? "Keine neuen Belege im Scan-Ordner"
            : $"{ergebnis.Neu} neue(r) Beleg(e) übernommen" +
              (ergebnis.Doppelt > 0 ? $", {ergebnis.Doppelt} bereits erfasst" : ""));
    });

    /// <summary>Einen weiteren Beleg hinzufügen – an den gespeicherten Eintrag oder ins Formular.</summary>
    [RelayCommand]
    private async Task BelegHinzufuegenAsync() => await SicherAsync(async () =>
    {
        var datei = Dialoge.DateiOeffnen("Beleg hinzufügen",
            "Belege (*.pdf;*.xml;*.png;*.jpg;*.jpeg)|*.pdf;*.xml;*.png;*.jpg;*.jpeg");
        if (datei is null)
        {
            return;
        }

        // Unlike a drop, a saved entry gets the file attached directly, with no choice dialog.
        if (FormularSichtbar && BearbeitetId is { } id && !Storniert)
        {
            await AnhaengenAsync(id, [datei]);
        }
        else
        {
            await InsFormularAsync([datei]);
        }
    });

    /// <summary>Datei aus der Auswahl entfernen – die Datei auf der Festplatte bleibt unangetastet.</summary>
    [RelayCommand]
    private void NeueDateiEntfernen(string? pfad)
    {
        if (pfad is null)
        {
            return;
        }

        // Only the form's file list changes; the file on disk stays untouched.
        NeueDateien.Remove(pfad);

        // Die Vorschau gehört der entfernten Datei – nie die eines Belegs zeigen, der nicht mehr dazugehört
        if (!Vorschau.Zeigt(pfad))
        {
            // If the preview shows another file, it is left as it is.
            return;
        }

        // The preview moves to the next remaining file, or is cleared when none is left.
        if (NeueDateien.FirstOrDefault() is { } naechste)
        {
            _ = SicherAsync(() => ZeigeVorschauAsync(naechste, () => _buchungService.VorschauAsync(naechste, null)));
        }
        else
        {
            Vorschau.Leeren();
        }
    }

    /// <summary>Datei der Auswahl in der Vorschau zeigen.</summary>
    [RelayCommand]
    private async Task NeueDateiAnzeigenAsync(string? pfad)
    {
        // Previews a file of the new form from its path; no analysis text is passed, unlike in
        // NeuAusDateienAsync.
        await SicherAsync(async () =>
        {
            if (pfad is not null)
            {
                await ZeigeVorschauAsync(pfad, () => _buchungService.VorschauAsync(pfad, null));
            }
        });
    }

    /// <summary>Bereits archivierten Beleg in der Vorschau zeigen.</summary>
    [RelayCommand]
    private async Task BelegOeffnenAsync(BelegDatei? datei)
    {
        // Archived receipts are previewed by their stored Id, not by a file path.
        await SicherAsync(async () =>
        {
            if (datei is not null)
            {
                await ZeigeVorschauAsync(datei.Id, () => _buchungService.VorschauAsync(datei.Id));
            }
        });
    }

    [RelayCommand]
    private async Task SpeichernAsync() => await SicherAsync(async () =>
    {
        // A cancelled entry keeps its booking data: only the info text is saved, then the list and
        // form are reloaded.
        if (Storniert && BearbeitetId is { } stornoId)
        {
            await _buchungService.InfotextSpeichernAsync(stornoId, Infotext);
            HatAenderungen = false;
            await ListeLadenAsync();
            await LadeFormularAsync(stornoId);
            _benachrichtigung.Zeige("Infotext gespeichert");
            return;
        }
        // Daten can throw for an unparseable useful life, before any query or dialog.
        var daten = Daten();

        // Steht derselbe Eintrag schon im Bestand: stoppen, bevor die zweite Buchung entsteht
        var treffer = await _buchungService.DublettenAsync(Art, daten, BearbeitetId is null ? NeueDateien.ToList() : null, BearbeitetId);
        // New entries are compared including their files, edits without; up to three hits are
        // listed, and "offenbar" is used as soon as one of them is certain.
        if (treffer.Count > 0 && !Dialoge.Bestaetigen("Bereits erfasst?",
                (treffer.Any(d => d.Sicher)
                    ? "Dieser Beleg ist offenbar bereits erfasst:\n"
                    : "Dieser Beleg ist möglicherweise bereits erfasst:\n") +
                string.Join("\n", treffer.Take(3).Select(d => "• " + d.Beschreibung + " – " + d.GrundText)) +
                "\n\nDoppelt erfasste " + (IstAusgabe ? "Ausgaben" : "Einnahmen") + " verfälschen die EÜR. Trotzdem speichern?",
                "Trotzdem speichern", "Abbrechen"))
        {
            return;
        }

        // An edited entry stays open after saving: list, partner suggestions and form are
        // reloaded, and the row is selected again.
        if (BearbeitetId is { } id)
        {
            await _buchungService.SpeichernAsync(id, daten);
            HatAenderungen = false;
            await ListeLadenAsync();
            PartnerVorschlaege = await _buchungService.PartnerAsync();
            await LadeFormularAsync(id);
            Ausgewaehlt = Liste.FirstOrDefault(z => z.Id == id);
            _benachrichtigung.Zeige($"{(Art == BuchungsArt.Ausgabe ? "Ausgabe" : "Einnahme")} {Nummer} gespeichert");
        }
        else
        {
            // Ohne Beleg: für Betriebsausgaben nachfragen
            var art = Art;

            // Fahrten und Homeoffice kommen ohne Beleg aus – da ist die Abfrage überflüssig
            if (art == BuchungsArt.Ausgabe && NeueDateien.Count == 0
                && Kategorie is not ("homeoffice" or "fahrtkosten")
                && !Dialoge.Bestaetigen("Ohne Beleg speichern?",
                    "Für Betriebsausgaben sollte ein Beleg (Rechnung, Quittung) archiviert werden. " +
                    "Ohne Beleg erkennt das Finanzamt die Ausgabe ggf. nicht an.\n\n" +
                    "Trotzdem ohne Beleg speichern? Sie können den Beleg später hinzufügen.",
                    "Ohne Beleg speichern", "Abbrechen"))
            {
                // Expenses without a receipt need confirmation, except home office and travel
                // costs, which need no receipt.
                return;
            }

            // The stored format belongs to this entry only and is cleared right after creation.
            var neueId = await _buchungService.AnlegenAsync(art, daten, NeueDateien.ToList(), _eRechnungFormat);
            _eRechnungFormat = null;

            // Die verarbeitete E-Rechnung ist archiviert – die Datei aus dem Eingang räumen, sonst
            // würde sie beim nächsten Öffnen wieder als „wartend“ und als doppelt erfasst erscheinen.
            if (_eingangDatei is { } alt && NeueDateien.Contains(alt) && _eingangService.IstImEingang(alt))
            {
                // Removed only if that inbox file is still among the saved files and still in the
                // inbox; a file the user took off the list stays in the inbox.
                _eingangService.Entfernen(alt);
            }

            _eingangDatei = null;
            Eingang = _eingangService.Liste();

            // The new entry is loaded only for the number shown in the notification.
            var (neu, _) = await _buchungService.LadenAsync(neueId);
            HatAenderungen = false;
            // Unlike editing, creating closes the form so the next receipt can follow.
            FormularSchliessen();
            await ListeLadenAsync();
            PartnerVorschlaege = await _buchungService.PartnerAsync();
            _benachrichtigung.Zeige($"{(art == BuchungsArt.Ausgabe ? "Ausgabe" : "Einnahme")} {neu.Nummer} gespeichert – bereit für den nächsten Beleg");
        }
    });

    [RelayCommand]
    private async Task StornierenAsync() => await SicherAsync(async () =>
    {
        // Only saved entries can be cancelled.
        if (BearbeitetId is not { } id)
        {
            return;
        }

        // The reason prompt defaults to "doppelt erfasst"; an empty, blank or cancelled input
        // stops without cancelling.
        var grund = Dialoge.Eingabe("Buchung stornieren",
            Nummer + " wird storniert und zählt nicht mehr in der EÜR. Der Eintrag und seine Belege bleiben " +
            "zur Nachvollziehbarkeit erhalten.\n\nGrund:", "doppelt erfasst");
        if (string.IsNullOrWhiteSpace(grund))
        {
            return;
        }

        // The form is reloaded before the list, so it shows the cancelled state, and the
        // notification uses its number.
        await _buchungService.StornierenAsync(id, grund);
        await LadeFormularAsync(id);
        await ListeLadenAsync();
        _benachrichtigung.Zeige($"{Nummer} storniert");
    });

    [RelayCommand]
    private void Schliessen()
    {
        // Closing asks only when input would be lost.
        if (!Verwerfen())
        {
            return;
        }

        HatAenderungen = false;
        FormularSchliessen();
    }

    /// <summary>Öffnet ein leeres Formular der Art, auf Wunsch mit den Werten eines Vorschlags.</summary>
    private void NeuesFormular(BuchungsArt art, BuchungDaten? vorschlag)
    {
        BearbeitetId = null;
        Ausgewaehlt = null;
        Nummer = "";
        Art = art;
        NeueDateien = [];
        Belege = [];
        (Storniert, StornoGrund) = (false, null);
        Fuelle(vorschlag ?? new BuchungDaten(_uhr.Heute, "", "", "", art == BuchungsArt.Einnahme ? EuerKategorien.Einnahme : "sonstige", 0m, 19m, _uhr.Heute,
            Zahlungsart.Ueberweisung, null, false, null, ""));
    }

    /// <summary>Lädt eine gespeicherte Buchung mit ihren Belegdateien ins Formular.</summary>
    private async Task LadeFormularAsync(Guid id)
    {
        var (b, dateien) = await _buchungService.LadenAsync(id);
        BearbeitetId = id;
        Nummer = b.Nummer;
        Art = b.Art;
        NeueDateien = [];
        Belege = dateien;
        (Storniert, StornoGrund) = (b.Storniert, b.StornoGrund);
        Fuelle(new BuchungDaten(b.Belegdatum, b.Partner, b.Belegnummer ?? "", b.Beschreibung, b.Kategorie, b.Brutto,
            b.UstSatz, b.BezahltAm, b.Zahlungsart, b.FaelligAm, b.Wiederkehrend, b.Nutzungsdauer, b.Notiz ?? "",
            b.Infotext, b.Zugehoerigkeitsjahr));
    }

    private void Fuelle(BuchungDaten d)
    {
        _laedt = true;
        Kategorien = EuerKategorien.Fuer(Art, _kleinunternehmer).ToList();
        Belegdatum = d.Belegdatum.ToDateTime(TimeOnly.MinValue);
        (Partner, Belegnummer, Beschreibung, Kategorie, Brutto, UstSatz) = (d.Partner, d.Belegnummer, d.Beschreibung, d.Kategorie, d.Brutto, d.UstSatz);
        Bezahlt = d.BezahltAm is not null;
        BezahltAm = d.BezahltAm?.ToDateTime(TimeOnly.MinValue);
        Zahlungsart = d.Zahlungsart ?? Zahlungsart.Ueberweisung;
        FaelligAm = d.FaelligAm?.ToDateTime(TimeOnly.MinValue);
        Wiederkehrend = d.Wiederkehrend;
        Nutzungsdauer = d.Nutzungsdauer?.ToString() ?? "";
        (Notiz, Infotext, Zugehoerigkeitsjahr) = (d.Notiz, d.Infotext ?? "", d.Zugehoerigkeitsjahr);
        FormularSichtbar = true;
        HatAenderungen = false;
        _laedt = false;
        FormularGewechselt?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Resets every piece of per-form state, including the same-file hit, the inbox file and the
    /// check result, so nothing carries over to the next entry.
    /// </summary>
    private void FormularSchliessen()
    {
        FormularSichtbar = false;
        BearbeitetId = null;
        Ausgewaehlt = null;
        NeueDateien = [];
        Belege = [];
        ERechnungInfo = null;
        ERechnungHinweise = [];
        Formatpruefung = null;
        _eRechnungFormat = null;
        _eingangDatei = null;
        Vorschau.Leeren();
        // The pending check is cancelled before Dublette is cleared, so a late result cannot bring
        // the hint back.
        _dublettenPruefung?.Cancel();
        _dateiDublette = null;
        Dublette = null;
    }

    /// <summary>
    /// Changing the year reloads from the database; the task is not awaited.
    /// </summary>
    partial void OnJahrChanged(string value) => _ = SicherAsync(ListeLadenAsync);
    /// <summary>
    /// Filter and search only refilter the loaded rows.
    /// </summary>
    partial void OnFilterChanged(string value) => Filtern();
    partial void OnSucheChanged(string value) => Filtern();

    // Klick in der Liste öffnet den Eintrag direkt, auch mit Ungespeichertem noch in der Maske
    // –
    // nachgefragt wird nur, wenn es auch etwas zu verlieren gibt (Verwerfen).
    partial void OnAusgewaehltChanged(AusgabeZeile? value)
    {
        // Clearing the selection and reselecting the entry that is already open do nothing.
        if (value is null || value.Id == BearbeitetId)
        {
            return;
        }

        // If the user keeps the unsaved input, the form stays as it is.
        if (!Verwerfen())
        {
            return;
        }

        // Ladefehler (gesperrte/fehlende XML, kaputter Beleg) dürfen hier nicht unbehandelt durch den Dispatcher gehen
        _ = SicherAsync(() => LadeFormularAsync(value.Id));
    }

    /// <summary>
    /// Central reaction point for all property changes of the page; the base call comes first so
    /// bindings see the new value before the derived updates.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Eine als bezahlt markierte Buchung bekommt heute als Zahlungsdatum, solange noch keins gesetzt ist
        if (e.PropertyName == nameof(Bezahlt) && Bezahlt && BezahltAm is null && !_laedt)
        {
            // Setting BezahltAm raises this method again, which re-evaluates the ten-day rule and
            // marks the form changed, because BezahltAm is a form field.
            BezahltAm = _uhr.Heute.ToDateTime(TimeOnly.MinValue);
        }

        if (e.PropertyName is nameof(Kategorie) or nameof(Brutto) or nameof(UstSatz) or nameof(Art)
            or nameof(Storniert) or nameof(BearbeitetId))
        {
            // These properties feed the computed form properties, so their notifications are
            // raised again.
            FormularGeaendert();
        }

        if (e.PropertyName is nameof(Bezahlt) or nameof(Wiederkehrend))
        {
            // The due date is shown only while unpaid or recurring, so both flags have to refresh
            // it.
            OnPropertyChanged(nameof(ZeigeFaelligkeit));
        }

        // §11-Regel bei jeder Änderung der beteiligten Felder neu bewerten
        if (e.PropertyName is not null && ZehnTageFelder.Contains(e.PropertyName))
        {
            // Runs even while _laedt is true, so the ten-day choice matches the loaded data.
            ZehnTageRegelAktualisieren();
        }

        if (!_laedt && e.PropertyName is not null && Formularfelder.Contains(e.PropertyName))
        {
            // Art, Storniert and BearbeitetId are not in Formularfelder, so switching entries or
            // kinds does not count as unsaved input.
            HatAenderungen = true;
        }

        if (!_laedt && _vorschau is { Sichtbar: true } v && e.PropertyName is not null
            && Markierfelder.Contains(e.PropertyName))
        {
            // Highlighting is updated only while the preview is visible.
            v.Markiere(Werte());
        }

        if (!_laedt && FormularSichtbar && !Storniert && e.PropertyName is not null
            && Dublettenfelder.Contains(e.PropertyName))
        {
            // Starts the delayed duplicate check only for an open, non-cancelled form; the task is
            // not awaited, and each new call cancels the previous one.
            _ = DublettenPruefenAsync();
        }
    }
}
