/*
 * Loads the sales documents of the kinds a concrete list covers and turns each one into a row with
 * a derived status text. The full set of rows is kept apart from the visible one. Every change to
 * the search text or the status filter reruns the same filtering, which rebuilds both the visible
 * rows and the summary line. Subclasses for invoices, orders and offers supply the document kinds,
 * the kind a new document gets, the filter labels and how a label matches a row. The commands pass
 * their work to the shared document actions through SicherAsync.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Belege;

/// <summary>
/// Die gemeinsame Liste der Vertriebsbelege: Rechnungen teilen sich die Liste
/// mit Angeboten und Aufträgen.
/// </summary>
public abstract partial class BelegListeViewModel : SeiteViewModel
{
    private readonly BelegService belege;
    private readonly BelegAktionen aktionen;
    /// <summary>
    /// Holds every row from the last load. Liste is only ever derived from it, so searching and
    /// filtering never query the service again.
    /// </summary>
    private IReadOnlyList<BelegZeile> _alle = [];
    [ObservableProperty] private IReadOnlyList<BelegZeile> _liste = [];
    [ObservableProperty] private string _suche = "";
    [ObservableProperty] private string _filter = "Alle";
    [ObservableProperty] private string _zusammenfassung = "";

    protected BelegListeViewModel(IDialogService dialoge, BelegService belege,
        BelegAktionen aktionen) : base(dialoge)
    {
        this.belege = belege;
        this.aktionen = aktionen;
    }

    /// <summary>Welche Belegarten diese Liste zeigt.</summary>
    protected abstract IReadOnlyCollection<BelegTyp> Typen { get; }

    /// <summary>Die Belegart, die „Neuer Beleg“ anlegt.</summary>
    protected abstract BelegTyp NeuTyp { get; }

    public abstract string NeuText { get; }
    public abstract string LeerText { get; }

    /// <summary>Die Spaltenüberschrift des Datums: Rechnung Fällig, Angebot
    /// Gültig bis, Auftrag Ausführung.</summary>
    public abstract string FristSpalte { get; }

    /// <summary>Was in der Filterleiste steht.</summary>
    public abstract IReadOnlyList<string> Filterwerte { get; }

    /// <summary>Ob die Liste zur Rechnung gehört.</summary>
    public bool IstRechnungsliste => NeuTyp == BelegTyp.Rechnung;

    /// <summary>
    /// The full set is replaced before filtering, so the current search and filter stay applied
    /// after each reload; until the first load both lists are empty.
    /// </summary>
    public override async Task LadenAsync()
    {
        var eintraege = await belege.ListeAsync(Typen);
        _alle = eintraege.Select(BelegZeile.Aus).ToList();
        Filtern();
    }

    protected abstract bool PasstFilter(BelegZeile zeile, string filter);

    /// <summary>
    /// The toolkit calls this after each change of Suche, so every keystroke rebuilds the list and
    /// the summary.
    /// </summary>
    partial void OnSucheChanged(string value) => Filtern();

    partial void OnFilterChanged(string value) => Filtern();

    private void Filtern()
    {
        // Trimming lets a search of only spaces match every row, and "Alle" skips the subclass
        // check entirely.
        var text = Suche.Trim();
        Liste = _alle.Where(z => z.Passt(text)
            && (Filter == "Alle" || PasstFilter(z, Filter))).ToList();
        // The volume leaves drafts out, but the open amount sums every visible row. Example: a
        // draft of 100 with 100 open and an invoice of 200 with 50 open give Summe 200 and offen
        // 150.
        var volumen = Liste.Where(z => z.Eintrag.Status != BelegStatus.Entwurf)
            .Sum(z => z.Brutto);
        var offen = Liste.Sum(z => z.Offen);
        // The wording is chosen by the kind that new documents get; any kind other than Rechnung
        // and Auftrag gets the offer wording, and only invoices show the open amount.
        Zusammenfassung = NeuTyp switch
        {
            BelegTyp.Rechnung => $"{Liste.Count} Belege · Summe {Geld.Format(volumen)} · offen {Geld.Format(offen)}",
            BelegTyp.Auftragsbestaetigung => $"{Liste.Count} Aufträge · Volumen {Geld.Format(volumen)}",
            _ => $"{Liste.Count} Angebote · Volumen {Geld.Format(volumen)}",
        };
    }

    [RelayCommand] private Task NeuAsync()
        => SicherAsync(() => aktionen.NeuAsync(NeuTyp));

    [RelayCommand] private Task UebernehmenAsync()
        => SicherAsync(aktionen.RechnungenUebernehmenAsync);

    /// <summary>
    /// A null row finishes at once without calling the actions.
    /// </summary>
    [RelayCommand] private Task OeffnenAsync(BelegZeile? zeile)
        => zeile is null ? Task.CompletedTask
            : SicherAsync(() => aktionen.OeffnenAsync(zeile.Id));
}

/// <summary>Die Liste der Rechnungen und Gutschriften.</summary>
public sealed class RechnungenViewModel : BelegListeViewModel
{
    public RechnungenViewModel(IDialogService dialoge, BelegService belege,
        BelegAktionen aktionen) : base(dialoge, belege, aktionen) { }

    public override string Titel => "Rechnungen";

    /// <summary>
    /// Credit notes share this list with invoices, while NeuTyp still creates invoices only.
    /// </summary>
    protected override IReadOnlyCollection<BelegTyp> Typen { get; } =
        [BelegTyp.Rechnung, BelegTyp.Gutschrift];

    protected override BelegTyp NeuTyp => BelegTyp.Rechnung;
    public override string NeuText => "Neue Rechnung";

    public override string LeerText =>
        "Noch keine Rechnungen. Erstellen Sie eine neue Rechnung oder übernehmen Sie ein angenommenes Angebot.";

    public override string FristSpalte => "Fällig";

    public override IReadOnlyList<string> Filterwerte { get; } =
    [
        "Alle", "Entwürfe", "Abschläge", "Offen", "Überfällig", "Bezahlt",
        "Storniert", "Nachlässe", "Übernommen",
    ];

    /// <summary>
    /// Matching compares the displayed status text and Art, so these strings must stay in step with
    /// what Anzeige.Status and Art produce. "Offen" also takes part-paid and overdue rows.
    /// "Abschläge" matches any Art containing "Abschlag" case-sensitively, plus final invoices. An
    /// unlisted label lets every row through.
    /// </summary>
    protected override bool PasstFilter(BelegZeile z, string filter) => filter switch
    {
        "Entwürfe" => z.StatusText == "Entwurf",
        "Abschläge" => z.Art.Contains("Abschlag", System.StringComparison.Ordinal)
            || z.Art == "Schlussrechnung",
        "Offen" => z.StatusText is "Offen" or "Teilbezahlt" or "Überfällig",
        "Überfällig" => z.StatusText == "Überfällig",
        "Bezahlt" => z.StatusText == "Bezahlt",
        "Storniert" => z.StatusText is "Storniert" or "Storno",
        "Nachlässe" => z.Eintrag.Typ == BelegTyp.Gutschrift || z.Eintrag.Nachlass > 0,
        "Übernommen" => z.Eintrag.Uebernommen,
        _ => true,
    };
}

/// <summary>Die Liste der Auftragsbestätigungen: Volumen, offene Aufträge und
/// was daraus bereits abgerechnet wurde.</summary>
public sealed class AuftraegeViewModel : BelegListeViewModel
{
    public AuftraegeViewModel(IDialogService dialoge, BelegService belege,
        BelegAktionen aktionen) : base(dialoge, belege, aktionen) { }

    public override string Titel => "Aufträge";
    protected override IReadOnlyCollection<BelegTyp> Typen { get; } = [BelegTyp.Auftragsbestaetigung];
    protected override BelegTyp NeuTyp => BelegTyp.Auftragsbestaetigung;
    public override string NeuText => "Neue Auftragsbestätigung";

    public override string LeerText =>
        "Noch keine Aufträge. Bestätigen Sie ein angenommenes Angebot oder erstellen "
        + "Sie eine neue Auftragsbestätigung – darauf bauen Abschlags- und Schlussrechnungen auf.";

    public override string FristSpalte => "Ausführung";

    public override IReadOnlyList<string> Filterwerte { get; } =
    ["Alle", "Entwürfe", "Bestätigt", "Abgerechnet", "Aufgehoben"];

    /// <summary>
    /// Only the drafts label differs from its status text. Every other label must equal a status
    /// text exactly, otherwise it shows no rows.
    /// </summary>
    protected override bool PasstFilter(BelegZeile z, string filter) =>
        filter == "Entwürfe" ? z.StatusText == "Entwurf" : z.StatusText == filter;
}

/// <summary>Die Liste der Angebote: was noch offen, was angenommen und was
/// bereits abgerechnet ist.</summary>
public sealed class AngeboteViewModel : BelegListeViewModel
{
    public AngeboteViewModel(IDialogService dialoge, BelegService belege,
        BelegAktionen aktionen) : base(dialoge, belege, aktionen) { }

    public override string Titel => "Angebote";
    protected override IReadOnlyCollection<BelegTyp> Typen { get; } = [BelegTyp.Angebot];
    protected override BelegTyp NeuTyp => BelegTyp.Angebot;
    public override string NeuText => "Neues Angebot";

    public override string LeerText =>
        "Noch keine Angebote. Erstellen Sie Ihr erstes Angebot – es lässt sich "
        + "später mit einem Klick in eine Rechnung übernehmen.";

    public override string FristSpalte => "Gültig bis";

    public override IReadOnlyList<string> Filterwerte { get; } =
    ["Alle", "Entwürfe", "Versendet", "Angenommen", "Abgerechnet", "Abgelehnt", "Abgelaufen"];

    /// <summary>
    /// This follows the same rule as the order list: every label apart from the drafts one is
    /// compared directly with the status text.
    /// </summary>
    protected override bool PasstFilter(BelegZeile z, string filter) =>
        filter == "Entwürfe" ? z.StatusText == "Entwurf" : z.StatusText == filter;
}

/// <summary>Eine Zeile der Belegliste.</summary>
public sealed record BelegZeile(
    BelegListenEintrag Eintrag,
    string StatusText,
    StatusArt StatusArt)
{
    public System.Guid Id => Eintrag.Id;
    public string Nummer => Eintrag.Anzeigenummer;
    /// <summary>
    /// A non-empty Bezeichnung wins over the type name. Any type other than the four listed falls
    /// back to "Stornorechnung".
    /// </summary>
    public string Art => Eintrag.Bezeichnung is { Length: > 0 } b
        ? b
        : Eintrag.Typ switch
        {
            BelegTyp.Angebot => "Angebot",
            BelegTyp.Auftragsbestaetigung => "Auftragsbestätigung",
            BelegTyp.Rechnung => "Rechnung",
            BelegTyp.Gutschrift => "Rechnungskorrektur",
            _ => "Stornorechnung",
        };

    /// <summary>
    /// Adopted documents always show "Übernommen". Otherwise the three plain default names give no
    /// hint, so any other Art, such as "Rechnungskorrektur" or a custom name, appears as the hint.
    /// </summary>
    public string? ArtHinweis => Eintrag.Uebernommen
        ? "Übernommen"
        : Art is "Rechnung" or "Angebot" or "Auftragsbestätigung" ? null : Art;

    public string Kunde => Eintrag.Kunde;
    public System.DateOnly Datum => Eintrag.Belegdatum;

    // Bei den Angeboten ist die Frist die Gültigkeit, bei den Aufträgen der
    // Erfüllungstag, bei Rechnungen die Fälligkeit.
    public System.DateOnly? Frist => Eintrag.Typ == BelegTyp.Angebot
        ? Eintrag.GueltigBis
        : Eintrag.Typ == BelegTyp.Auftragsbestaetigung ? Eintrag.Leistung : Eintrag.FaelligAm;

    public string Betreff => Eintrag.Betreff;
    public decimal Brutto => Eintrag.Brutto;
    public decimal Offen => Eintrag.Offen;

    public static BelegZeile Aus(BelegListenEintrag e)
    {
        // This is true only for a paid document whose open amount is above zero but below gross
        // minus discount. Example: with gross 1000, discount 100 and open 200 it is true; with
        // open 900 or 0 it is false.
        var voll = e.Status == BelegStatus.Bezahlt && e.Offen > 0 && e.Offen < e.Brutto - e.Nachlass;
        var (text, art) = Anzeige.Status(e.Typ, e.Status, e.Ueberfaellig, e.Abgelaufen, voll);
        return new BelegZeile(e, text, art);
    }

    /// <summary>
    /// A blank search matches every row. Otherwise the text must occur in the number, the customer
    /// or the subject, ignoring case under the current culture.
    /// </summary>
    public bool Passt(string suche) => string.IsNullOrWhiteSpace(suche)
        || Nummer.Contains(suche, System.StringComparison.CurrentCultureIgnoreCase)
        || Kunde.Contains(suche, System.StringComparison.CurrentCultureIgnoreCase)
        || Betreff.Contains(suche, System.StringComparison.CurrentCultureIgnoreCase);
}
