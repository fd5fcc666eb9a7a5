/*
 * Builds the start page's state from the data the dashboard service returns for the chosen year:
 * headline figures, a scaled monthly bar chart, two revenue-limit displays and the texts that
 * depend on whether that year is already over. LadenAsync loads the figures first, then the
 * deadlines for the next 14 days and the backup, subscription, update and retention reminders.
 * KennzahlenLadenAsync runs again on its own whenever Jahr changes. The _laedtJahr flag stops that
 * rerun when the method itself writes back the year the service settled on. The commands only hand
 * off to the injected action and navigation services, each through SicherAsync.
 */
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;
using Gewerbe.App.Module.Einstellungen;
using Gewerbe.App.Module.Hilfe;
using Gewerbe.App.Module.Kunden;
using Gewerbe.App.Module.Profil;
using Gewerbe.App.Module.Termine;
using Gewerbe.App.Module.Arbeit;
using Gewerbe.App.Module.Kundenanliegen;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Gewerbe.App.Module.Uebersicht;

public sealed partial class UebersichtViewModel : SeiteViewModel
{
    /// <summary>
    /// The injected services, each in a field named after the constructor parameter it holds.
    /// </summary>
    private readonly DashboardService _dashboard;
    private readonly BelegAktionen _belegAktionen;
    private readonly Navigation _navigation;
    private readonly AppEinstellungen _einstellungen;
    private readonly FristenService _fristen;
    private readonly DatenschutzService _datenschutz;
    private readonly LizenzService _lizenz;
    private readonly Aktualisierung _aktualisierung;
    private readonly Einrichtungsassistent _einrichtung;
    private readonly IUhr _uhr;

    [ObservableProperty]
    private string? _updateHinweis;

    [ObservableProperty]
    private string? _aboHinweis;

    [ObservableProperty]
    private string? _fristenHinweis;

    [ObservableProperty]
    private DashboardDaten? _daten;

    /// <summary>
    /// Height of the tallest bar; every other bar is scaled against it in KennzahlenLadenAsync.
    /// </summary>
    private const double MaxBalkenHoehe = 140;

    [ObservableProperty]
    private IReadOnlyList<MonatsBalken> _balken = [];

    [ObservableProperty]
    private IReadOnlyList<GrenzAnzeige> _grenzen = [];

    [ObservableProperty]
    private string? _backupHinweis;

    [ObservableProperty]
    private IReadOnlyList<FristZeile> _naechsteFristen = [];

    [ObservableProperty]
    private string _fristenText = "";

    /// <summary>Betrachtetes Kalenderjahr. Kennzahlen, Monatsverlauf und Umsatzgrenzen stammen
    /// aus diesem Jahr; offene Posten und Fristen zeigen immer den heutigen Stand.</summary>
    [ObservableProperty]
    private int _jahr;

    [ObservableProperty]
    private IReadOnlyList<int> _jahre;

    /// <summary>
    /// Set while KennzahlenLadenAsync writes Jahr back, so OnJahrChanged does not start a second
    /// load for the same year.
    /// </summary>
    private bool _laedtJahr;

    /// <summary>
    /// Counts the figure loads; only the most recently started one writes its result.
    /// </summary>
    private int _ladeNr;

    public UebersichtViewModel(
        IDialogService dialoge, DashboardService dashboard, BelegAktionen belegAktionen,
        Navigation navigation, AppEinstellungen einstellungen, FristenService fristen,
        DatenschutzService datenschutz, LizenzService lizenz,
        Aktualisierung aktualisierung, Einrichtungsassistent einrichtung, IUhr uhr) : base(dialoge)
    {
        _dashboard = dashboard; _belegAktionen = belegAktionen; _navigation = navigation; _einstellungen = einstellungen; _fristen = fristen;
        _datenschutz = datenschutz; _lizenz = lizenz; _aktualisierung = aktualisierung; _einrichtung = einrichtung; _uhr = uhr;
        // Starts on the clock's current year, with only that year selectable, until the first load
        // supplies the real list.
        _jahr = uhr.Heute.Year;
        _jahre = [uhr.Heute.Year];
    }

    partial void OnJahrChanged(int value)
    {
        // A year picked by the user reloads only the year-bound figures; the discarded task runs
        // on its own.
        if (!_laedtJahr) _ = SicherAsync(KennzahlenLadenAsync);
    }

    public override string Titel => "Übersicht";

    public bool IstVorjahr => Daten?.IstVorjahr ?? false;

    public string EinnahmenTitel => $"Einnahmen {Jahr}";
    public string EinnahmenZusatz
    {
        get
        {
            if (Daten is not { } d) return "";
            // For a finished year UmsatzMonat is labelled as a monthly average; for the running
            // year it is labelled as this month's revenue.
            return d.IstVorjahr ? "Ø je Monat: " + Betrag(d.UmsatzMonat) : "davon diesen Monat: " + Betrag(d.UmsatzMonat);
        }
    }
    public string AusgabenTitel => $"Ausgaben {Jahr}";
    public string GewinnText => Daten is { } d
        ? (d.IstVorjahr ? "Gewinn: " : "Gewinn vorläufig: ") + Betrag(d.GewinnJahr) : "";

    /// <summary>Beträge nie umbrechen lassen: „3.700,00 €" wird sonst am Leerzeichen
    /// zu „3.700,00" / „€".</summary>
    private static string Betrag(decimal betrag) => Geld.Format(betrag).Replace(' ', '\u00A0');

    public string VerlaufTitel => IstVorjahr ? $"Einnahmen {Jahr} je Monat"
        : "Einnahmen der letzten 12 Monate";

    /// <summary>Vergleich zum Vorjahr. Bei einem laufenden Jahr wird der gleich lange Zeitraum des
    /// Vorjahres verglichen, sonst müsste jeder Monat im Mai schlimmer aussehen als fast jeder
    /// Monat im Vorjahr – allein weil das Jahr noch nicht vorbei war.</summary>
    public string VergleichText
    {
        get
        {
            // No prior-year revenue means no comparison, which also keeps the division below from
            // dividing by zero.
            if (Daten is not { } d || d.UmsatzVorjahr == 0) return "";
            // Relative change as a fraction, e.g. 12 000 this year against 10 000 gives 0.2, shown
            // as +20 % in whole percent.
            var unterschied = (d.UmsatzJahr - d.UmsatzVorjahr) / d.UmsatzVorjahr;
            // For a finished year the label is just the previous year, e.g. 2023; for the running
            // year it reads 2023 bis heute.
            var zeitraum = d.IstVorjahr ? $"{Jahr - 1}" : $"{Jahr - 1} bis heute";
            // The sign is written separately, with a typographic minus for decreases, and the
            // amount is passed through Math.Abs so no second sign appears.
            return $"{zeitraum}: {Betrag(d.UmsatzVorjahr)} ({(unterschied >= 0 ? "+" : "−")}{Math.Abs(unterschied):P0})";
        }
    }

    public string JahrHinweis => !IstVorjahr ? ""
        : $"Kennzahlen, Monatsverlauf und Umsatzgrenzen für {Jahr}. Offene Forderungen, Fristen "
          + "und offene Posten zeigen immer den heutigen Stand.";

    public bool HatUnabgerechnet => Daten?.UnabgerechnetStunden > 0;

    public string Begruessung
    {
        get
        {
            var stunde = DateTime.Now.Hour;
            // Before 11 o'clock gives morning, 11 to 17 gives day, 18 onward gives evening.
            return stunde < 11 ? "Guten Morgen" : stunde < 18 ? "Guten Tag" : "Guten Abend";
        }
    }

    public string Heute => DateTime.Now.ToString("dddd, d. MMMM yyyy", Geld.De);

    public override async Task LadenAsync()
    {
        // The figures come first; everything after this reflects today rather than the chosen
        // year.
        await KennzahlenLadenAsync();

        var fristen = await _fristen.LadenAsync(14);
        var heute = _uhr.Heute;
        // Only the first six deadlines are listed, but the summary text below counts all of them.
        NaechsteFristen = fristen.Take(6).Select(f => new FristZeile(f, heute)).ToList();
        var ueberfaellig = fristen.Count(f => f.Dringlichkeit(heute) == Gewerbe.Core.Termine.Dringlichkeit.Ueberfaellig);
        FristenText = fristen.Count == 0 ? "Nichts zu tun in den nächsten 14 Tagen."
            : $"{(fristen.Count == 1 ? "1 Eintrag" : $"{fristen.Count} Einträge")} in den nächsten 14 Tagen"
              + (ueberfaellig > 0 ? $", davon {ueberfaellig} überfällig" : "");

        var lage = Sicherungslage.Bewerte(_einstellungen, DateTime.Now);
        // Only the lowest backup level produces a hint; null hides it.
        BackupHinweis = lage.Stufe == Sicherungsstufe.Fehler ? lage.Text : null;
        AboHinweis = _lizenz.Lage.AboErinnerung;
        UpdateHinweis = _aktualisierung.Erinnerung(DateTime.Now);

        // Cleared first so a hint from an earlier load does not stay when the check below is
        // skipped or finds nothing.
        FristenHinweis = null;
        // Retention periods are only previewed if they were never checked or were last checked
        // before 1 January of the current year.
        if (_einstellungen.FristenGeprueftAm is not { } geprueftAm || geprueftAm < new DateOnly(heute.Year, 1, 1))
        {
            var vorschau = await _datenschutz.FristenVorschauAsync();
            if (vorschau.Count > 0)
                FristenHinweis = "Bei " + (vorschau.Count == 1 ? "einer Unterlage" : $"{vorschau.Count} Unterlagen")
                    + " ist die Aufbewahrungsfrist abgelaufen. Sie können sie unter „Einstellungen“ > „Aufbewahrung und Löschung“ ansehen und löschen – Obtelix löscht nichts von selbst.";
        }
    }

    private async Task KennzahlenLadenAsync()
    {
        // The service may answer with a different year than asked for; daten.Jahr is taken as the
        // one actually shown.
        var nr = ++_ladeNr;
        var daten = await _dashboard.LadenAsync(Jahr);
        if (nr != _ladeNr) return;
        Daten = daten;
        _laedtJahr = true;
        var jahre = daten.Jahre ?? new[] { daten.Jahr };
        // The list is only replaced when its contents differ, so an unchanged year selection is
        // not rebound.
        if (!Jahre.SequenceEqual(jahre)) Jahre = jahre;
        Jahr = daten.Jahr;
        _laedtJahr = false;
        // These computed properties read Daten or Jahr and have no generated notification of their
        // own, so they are raised by hand.
        foreach (var eigenschaft in new[] { nameof(HatUnabgerechnet), nameof(IstVorjahr),
            nameof(EinnahmenTitel), nameof(EinnahmenZusatz), nameof(AusgabenTitel), nameof(GewinnText),
            nameof(VerlaufTitel), nameof(VergleichText), nameof(JahrHinweis) })
            OnPropertyChanged(eigenschaft);

        // An empty series gives a maximum of 0, and with a maximum of 0 every bar height is 0.
        var max = daten.Umsatzverlauf.Count > 0 ? daten.Umsatzverlauf.Max(m => m.Betrag) : 0m;
        var letzter = daten.Umsatzverlauf.LastOrDefault();
        Balken = daten.Umsatzverlauf.Select(m =>
        {
            var monat = new DateOnly(m.Jahr, m.Monat, 1);
            // Heights are proportional to the largest month, e.g. 1 250 against a maximum of 5 000
            // gives 0.25 × 140 = 35.
            var hoehe = max > 0 ? (double)(m.Betrag / max) * MaxBalkenHoehe : 0;
            return new MonatsBalken(monat.ToString("MMM", Geld.De).TrimEnd('.'),
                m.Betrag > 0 ? Math.Max(hoehe, 3) : 0,          // damit auch kleine Werte sichtbar sind
                monat.ToString("MMMM yyyy", Geld.De) + ": " + Geld.Format(m.Betrag),
                m == letzter || (m.Betrag == max && max > 0) ? Betrag(m.Betrag) : null);
        }).ToList();

        var grenzen = daten.Grenzen;
        // Two limits are shown: the previous-year limit, which governs the following year, and the
        // hard limit of the current year.
        Grenzen = new[]
        {
            Grenze(Betrag(grenzen.Vorjahresgrenze.Grenze) ?? "", $"maßgeblich für {grenzen.Jahr + 1}", grenzen.Vorjahresgrenze),
            Grenze(Betrag(grenzen.Jahresgrenze.Grenze) ?? "", $"harte Grenze im Jahr {grenzen.Jahr}", grenzen.Jahresgrenze),
        };
    }

    private static GrenzAnzeige Grenze(string titel, string untertitel, Grenzstand s)
    {
        // Green and any unlisted light both read as within limits.
        var (text, art) = s.Ampel switch
        {
            Ampel.Gelb => ("beobachten", StatusArt.Warnung),
            Ampel.Rot => ("kritisch", StatusArt.Fehler),
            _ => ("im Rahmen", StatusArt.Erfolg),
        };
        // Anteil is a fraction, so 1.25 shows as 125 % erreicht while the bar is capped at 100.
        return new GrenzAnzeige(titel, untertitel, $"{s.Anteil:P0} erreicht",
            Math.Min(100, s.Anteil * 100), art, text);
    }

    /// <summary>
    /// Every command passes its action through SicherAsync, the same way the year reload does.
    /// </summary>
    [RelayCommand]
    private Task NeueRechnungAsync() => SicherAsync(() => _belegAktionen.NeuAsync(BelegTyp.Rechnung));

    [RelayCommand]
    private Task NeuesAngebotAsync() => SicherAsync(() => _belegAktionen.NeuAsync(BelegTyp.Angebot));

    [RelayCommand]
    private Task NeuerKundeAsync() =>
        SicherAsync(() => _navigation.GeheZuAsync<KundeDetailViewModel>(vm => vm.NeuAsync(), false));

    [RelayCommand]
    private Task PostenOeffnenAsync(OffenerPosten? posten) =>
        posten is null ? Task.CompletedTask : SicherAsync(() => _belegAktionen.OeffnenAsync(posten.BelegId));

    [RelayCommand]
    private Task ProfilOeffnenAsync() =>
        SicherAsync(() => _navigation.GeheZuAsync<ProfilViewModel>());

    [RelayCommand]
    private Task EinrichtungStartenAsync() => SicherAsync(() => _einrichtung.StartenAsync(false));

    [RelayCommand]
    private Task FristenOeffnenAsync() => SicherAsync(() => EinstellungenViewModel.OeffneAsync(_navigation, "Fristen"));

    [RelayCommand]
    private Task HilfeOeffnenAsync() => SicherAsync(() => _navigation.GeheZuAsync<HilfeViewModel>());

    [RelayCommand]
    private Task TermineOeffnenAsync() => SicherAsync(() => _navigation.GeheZuAsync<TermineViewModel>());

    [RelayCommand]
    private Task ArbeitOeffnenAsync() => SicherAsync(() => _navigation.GeheZuAsync<ArbeitViewModel>());

    [RelayCommand]
    private Task AnliegenOeffnenAsync() => SicherAsync(() => _navigation.GeheZuAsync<AnliegenViewModel>());

    [RelayCommand]
    private Task RechnungenOeffnenAsync() => SicherAsync(() => _navigation.GeheZuAsync<RechnungenViewModel>());
}
