/*
 * Drives the bank page. ListeLadenAsync fetches the year's entries from BankService, wraps each in
 * an UmsatzZeile and keeps them all in _alle. Filtern then builds Liste and the summary in memory.
 * Selecting a row runs DetailLadenAsync, which fills match candidates and booking defaults for
 * open transactions. Each command acts on the selected row through BankService and then calls
 * ListeLadenAsync, which re-reads the data and restores the selection by Id. LadenAsync must run
 * first so that Jahre and _kleinunternehmer are set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Bank;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Profil;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Bank;

/// <summary>
/// Banktransaktionen importieren, automatisch abgleichen und als Buchung oder
/// Rechnungszahlung erfassen.
/// </summary>
public sealed partial class BankViewModel : SeiteViewModel
{
    private readonly BankService _bank;
    private readonly ProfilService _profil;
    private readonly BelegAktionen _belege;
    private readonly Benachrichtigung _info;
    private readonly IUhr _uhr;
    /// <summary>
    /// Every row returned for the current year, before status and search filtering; Filtern reads
    /// it and ListeLadenAsync replaces it.
    /// </summary>
    private IReadOnlyList<UmsatzZeile> _alle = [];
    /// <summary>
    /// Stays true until LadenAsync reads the company profile; DetailLadenAsync passes it to
    /// EuerKategorien.Fuer to choose the categories offered.
    /// </summary>
    private bool _kleinunternehmer = true;

    [ObservableProperty]
    private IReadOnlyList<string> _jahre;

    [ObservableProperty]
    private string _jahr;

    [ObservableProperty]
    private string _filter;

    [ObservableProperty]
    private string _suche;

    [ObservableProperty]
    private IReadOnlyList<UmsatzZeile> _liste;

    [ObservableProperty]
    private UmsatzZeile? _ausgewaehlt;

    [ObservableProperty]
    private string _zusammenfassung;

    /// <summary>
    /// Number of open rows whose stored suggestion has IstSicher set, as counted in
    /// ListeLadenAsync.
    /// </summary>
    [ObservableProperty]
    private int _anzahlSicher;

    [ObservableProperty]
    private string? _importInfo;

    [ObservableProperty]
    private IReadOnlyList<AbgleichKandidat> _vorschlaege;

    /// <summary>
    /// Candidates for manual choice, with every Id already in Vorschlaege removed.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AbgleichKandidat> _auswahl;

    /// <summary>
    /// Candidate picked by hand for ManuellZuordnenAsync; DetailLadenAsync resets it to null for
    /// each newly selected row.
    /// </summary>
    [ObservableProperty]
    private AbgleichKandidat? _manuell;

    [ObservableProperty]
    private IReadOnlyList<EuerKategorie> _kategorien;

    [ObservableProperty]
    private string _kategorie;

    [ObservableProperty]
    private string _buchungstext;

    [ObservableProperty]
    private decimal _ustSatz;

    public BankViewModel(
        IDialogService dialoge,
        BankService bank,
        ProfilService profil,
        BelegAktionen belege,
        Benachrichtigung info,
        IUhr uhr) : base(dialoge)
    {
        _bank = bank;
        _profil = profil;
        _belege = belege;
        _info = info;
        _uhr = uhr;

        // These strings must match the cases in the Filtern switch; "Alle" falls through to the
        // default arm and keeps every status.
        Filterwerte =
        [
            "Offen",
            "Zugeordnet",
            "Ignoriert",
            "Alle"
        ];
        _jahre = [];
        // An empty Jahr tells LadenAsync that this is the first load.
        _jahr = "";
        _filter = "Offen";
        _suche = "";
        _liste = [];
        _zusammenfassung = "";
        _vorschlaege = [];
        _auswahl = [];
        _kategorien = [];
        _kategorie = "kontofuehrung";
        _buchungstext = "";
    }

    public override string Titel => "Bank";
    public IReadOnlyList<string> Filterwerte { get; }
    public bool DetailSichtbar => Ausgewaehlt is not null;
    /// <summary>
    /// With no selection the comparison is null against Offen, so the result is false.
    /// </summary>
    public bool IstOffen => Ausgewaehlt?.Umsatz.Status == UmsatzStatus.Offen;
    /// <summary>
    /// True for any status other than Offen, such as Zugeordnet or Ignoriert.
    /// </summary>
    public bool IstErledigt => Ausgewaehlt is { } a && a.Umsatz.Status != UmsatzStatus.Offen;
    public bool KeineSicheren => AnzahlSicher == 0;

    /// <summary>
    /// With no selection the null-coalescing gives false, so the expense title is shown.
    /// </summary>
    public string ErfassenTitel => Ausgewaehlt?.IstEingang ?? false
        ? "Als sonstige Einnahme erfassen"
        : "Als Ausgabe erfassen";

    /// <summary>
    /// Changing the year needs a new query to the service, unlike filter and search changes, which
    /// only re-filter _alle.
    /// </summary>
    partial void OnJahrChanged(string value) => SicherAsync(ListeLadenAsync);

    partial void OnFilterChanged(string value) => Filtern();

    partial void OnSucheChanged(string value) => Filtern();

    partial void OnAusgewaehltChanged(UmsatzZeile? value)
    {
        // These computed properties depend on Ausgewaehlt, so their change notifications are
        // raised by hand.
        foreach (string name in new[] { nameof(DetailSichtbar), nameof(IstOffen), nameof(IstErledigt), nameof(ErfassenTitel) })
        {
            OnPropertyChanged(name);
        }

        // On deselection the previous detail lists are left as they are; the detail area is hidden
        // through DetailSichtbar.
        if (value is null)
        {
            return;
        }

        SicherAsync(() => DetailLadenAsync(value));
    }

    partial void OnAnzahlSicherChanged(int value) => OnPropertyChanged(nameof(KeineSicheren));

    public override async Task LadenAsync()
    {
        Firmenprofil profil = await _profil.LadenAsync();
        _kleinunternehmer = profil.IstKleinunternehmer;

        // For example, if today is in 2025, Range(2020, 7) gives 2020 to 2026, which is reversed
        // after "Alle": one year ahead and five back.
        int jahr = _uhr.Heute.Year;
        List<string> jahre = ["Alle"];
        jahre.AddRange(Enumerable.Range(jahr - 5, 7).Reverse().Select(j => j.ToString()));
        Jahre = [.. jahre];

        // On the first load, assigning Jahr fires OnJahrChanged, which loads the list. Later calls
        // keep the same Jahr, which raises no change, so they reload directly.
        if (string.IsNullOrEmpty(Jahr))
        {
            Jahr = jahr.ToString();
        }
        else
        {
            await ListeLadenAsync();
        }
    }

    private async Task ListeLadenAsync()
    {
        // "Alle" does not parse, so null is passed and no year filter applies.
        int? jahrFilter = int.TryParse(Jahr, out int j) ? j : null;
        // The Id is kept because the rows are rebuilt as new objects, and the old selection cannot
        // be found by reference.
        Guid? markiert = Ausgewaehlt?.Id;
        string jahr = Jahr;
        IReadOnlyList<BankListenEintrag> daten = await _bank.ListeAsync(jahrFilter);
        // A later year change makes this result stale; the newer load shows its own year.
        if (jahr != Jahr) return;
        _alle = daten.Select(UmsatzZeile.Aus).ToList();

        AnzahlSicher = _alle.Count(z => z.Umsatz.Status == UmsatzStatus.Offen && (z.Eintrag.Vorschlag?.IstSicher ?? false));
        Filtern();
        // If the row no longer passes the filter, for example after a match while "Offen" is
        // shown, the selection becomes null and the detail closes.
        Ausgewaehlt = markiert is { } id ? Liste.FirstOrDefault(z => z.Id == id) : null;
    }

    private void Filtern()
    {
        string suche = Suche.Trim();
        Liste = _alle.Where(z =>
        {
            // Name and purpose are matched ignoring case; the amount is matched as text against
            // its currency-less format.
            bool trifft = suche.Length == 0
                || z.Name.Contains(suche, StringComparison.CurrentCultureIgnoreCase)
                || z.Zweck.Contains(suche, StringComparison.CurrentCultureIgnoreCase)
                || Geld.FormatOhneWaehrung(z.Betrag).Contains(suche);
            if (!trifft)
            {
                return false;
            }

            return Filter switch
            {
                "Offen" => z.Umsatz.Status == UmsatzStatus.Offen,
                "Zugeordnet" => z.Umsatz.Status == UmsatzStatus.Zugeordnet,
                "Ignoriert" => z.Umsatz.Status == UmsatzStatus.Ignoriert,
                _ => true
            };
        }).ToList();

        // The summary counts over _alle and not Liste, so it ignores status and search. For
        // example, amounts +100, −30 and −20 give inflow 100 and outflow 50, because the negative
        // sum is negated.
        int offen = _alle.Count(z => z.Umsatz.Status == UmsatzStatus.Offen);
        Zusammenfassung = _alle.Count == 0
            ? "Noch keine Umsätze importiert"
            : $"{_alle.Count} Umsätze · {offen} offen · "
              + $"Eingänge {Geld.Format(_alle.Where(z => z.Betrag > 0).Sum(z => z.Betrag))} · "
              + $"Ausgänge {Geld.Format(-_alle.Where(z => z.Betrag < 0).Sum(z => z.Betrag))}";
    }

    private async Task DetailLadenAsync(UmsatzZeile z)
    {
        // Rows that are already settled get no candidates.
        if (z.Umsatz.Status != UmsatzStatus.Offen)
        {
            Vorschlaege = [];
            Auswahl = [];
            return;
        }

        // Vorschlaege is assigned first because the Auswahl filter on the next line reads it.
        IReadOnlyList<AbgleichKandidat> vorschlaege = await _bank.VorschlaegeAsync(z.Id);
        Vorschlaege = vorschlaege;
        // Alles, was nicht ohnehin schon als Vorschlag angezeigt wird
        Auswahl = (await _bank.AuswahlAsync(z.Id)).Where(a => Vorschlaege.All(v => v.Id != a.Id)).ToList();
        Manuell = null;

        // The category list and its default follow the direction of the money: "einnahme" for
        // inflows and "kontofuehrung" for outflows.
        BuchungsArt art = z.IstEingang ? BuchungsArt.Einnahme : BuchungsArt.Ausgabe;
        Kategorien = EuerKategorien.Fuer(art, _kleinunternehmer).ToList();
        Kategorie = z.IstEingang ? "einnahme" : "kontofuehrung";
        // The default booking text is the purpose passed through Grenzen.Kuerze with 120.
        Buchungstext = Grenzen.Kuerze(z.Zweck, 120);
        // Each newly opened row starts with a tax rate of 0.
        UstSatz = 0m;
    }

    // ------------------------------------------------------------------ INTERAKTION

    [RelayCommand]
    private Task ImportierenAsync() => SicherAsync(async () =>
    {
        string? datei = Dialoge.DateiOeffnen(
            "Kontoauszug importieren",
            "Kontoauszug (*.xml;*.zip;*.csv)|*.xml;*.zip;*.csv;*.txt|Alle Dateien (*.*)|*.*");
        if (datei is not null)
        {
            await DateienAblegenAsync([datei]);
        }
    });

    /// <summary>Importiert mehrere Kontoauszüge – per Auswahl oder Rein-Ziehen aus dem Explorer.</summary>
    public Task DateienAblegenAsync(IReadOnlyList<string> dateien) => SicherAsync(async () =>
    {
        // Collects one result line per file; the lines are joined with line breaks into
        // ImportInfo.
        List<string> texte = [];
        foreach (string datei in dateien)
        {
            BankImportErgebnis ergebnis = await _bank.ImportierenAsync(datei, true);
            string text = $"{Path.GetFileName(datei)}: {ergebnis.Gelesen} Umsätze gelesen ({ergebnis.Format}), {ergebnis.Neu} neu";
            if (ergebnis.Doppelt > 0)
            {
                text += $", {ergebnis.Doppelt} bereits vorhanden";
            }
            if (ergebnis.AutomatischZugeordnet > 0)
            {
                text += $", {ergebnis.AutomatischZugeordnet} automatisch zugeordnet";
            }

            // Any notes from the import are appended after a dash, separated by spaces.
            texte.Add(text + (ergebnis.Hinweise.Count > 0 ? " – " + string.Join(" ", ergebnis.Hinweise) : ""));
        }

        ImportInfo = string.Join("\n", texte);
        // Switching to "Offen" shows the newly imported rows. The assignment may first re-filter
        // the old _alle before the reload below.
        Filter = "Offen";
        await ListeLadenAsync();
        _info.Zeige("Kontoauszug importiert");
    });

    [RelayCommand]
    private Task SichereUebernehmenAsync() => SicherAsync(async () =>
    {
        // The count returned by the service is used only in the notification.
        int anzahl = await _bank.SichereZuordnenAsync();
        await ListeLadenAsync();
        _info.Zeige($"{anzahl} Zahlungen zugeordnet");
    });

    [RelayCommand]
    private Task ZuordnenAsync(AbgleichKandidat? k) => SicherAsync(async () =>
    {
        UmsatzZeile? z = Ausgewaehlt;
        if (z is null || k is null)
        {
            return;
        }

        // Weicht der Umsatz vom offenen Rechnungsbetrag ab, vor dem Zuordnen nachfragen.
        if (k.Art == "Rechnung" && z.Betrag != k.Betrag)
        {
            bool ok = Dialoge.Bestaetigen(
                "Betrag weicht ab",
                $"Der Umsatz ({Geld.Format(z.Betrag)}) entspricht nicht dem offenen Betrag von {k.Nummer} ({Geld.Format(k.Betrag)}). " +
                "Als Teilzahlung bzw. Zahlung zuordnen?",
                "Zuordnen",
                "Abbrechen",
                false);
            if (!ok)
            {
                return;
            }
        }

        await _bank.ZuordnenAsync(z.Id, k);
        await ListeLadenAsync();
        _info.Zeige("Zugeordnet zu " + k.Nummer);
    });

    [RelayCommand]
    private Task ManuellZuordnenAsync() => Manuell is { } k ? ZuordnenAsync(k) : Task.CompletedTask;

    [RelayCommand]
    private Task ErfassenAsync() => SicherAsync(async () =>
    {
        UmsatzZeile? z = Ausgewaehlt;
        if (z is null)
        {
            return;
        }

        // Takes the current form values Kategorie, Buchungstext and UstSatz, which
        // DetailLadenAsync preset for this row.
        await _bank.AlsBuchungErfassenAsync(z.Id, Kategorie, Buchungstext, UstSatz);
        await ListeLadenAsync();
        _info.Zeige(z.IstEingang ? "Als Einnahme erfasst" : "Als Ausgabe erfasst – Beleg bitte unter „Ausgaben“ ergänzen");
    });

    [RelayCommand]
    private Task IgnorierenAsync() => SicherAsync(async () =>
    {
        UmsatzZeile? z = Ausgewaehlt;
        if (z is null)
        {
            return;
        }

        string? begruendung = Dialoge.Eingabe(
            "Umsatz ignorieren",
            "Der Umsatz ist nicht betrieblich (z. B. Privatentnahme, Umbuchung). Notiz:",
            "privat");
        // A null result from the dialog ends the command without changes.
        if (begruendung is null)
        {
            return;
        }

        await _bank.IgnorierenAsync(z.Id, begruendung);
        await ListeLadenAsync();
    });

    [RelayCommand]
    private Task LoesenAsync() => SicherAsync(async () =>
    {
        UmsatzZeile? z = Ausgewaehlt;
        if (z is null)
        {
            return;
        }

        // BelegId is checked before BuchungId, so a row with an invoice link always shows the
        // invoice message.
        string hinweis = z.Umsatz.BelegId is not null
            ? "Die Zuordnung wird gelöst und die Zahlung an der Rechnung wieder entfernt."
            : z.Umsatz.BuchungId is not null
                ? "Die Zuordnung wird gelöst. Die Ausgabe bleibt als bezahlt erfasst – bei Bedarf dort anpassen oder stornieren."
                : "Der Umsatz wird wieder als offen markiert.";
        if (!Dialoge.Bestaetigen("Zuordnung lösen?", hinweis, "Lösen", "Abbrechen", false))
        {
            return;
        }

        await _bank.ZuordnungLoesenAsync(z.Id);
        await ListeLadenAsync();
    });

    [RelayCommand]
    private Task RechnungOeffnenAsync() => SicherAsync(async () =>
    {
        // Does something only when the selected row carries a BelegId.
        if (Ausgewaehlt?.Umsatz.BelegId is { } belegId)
        {
            await _belege.OeffnenAsync(belegId);
        }
    });
}
