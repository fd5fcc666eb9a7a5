/*
 * The search across pages and records: it matches menu entries by title, adds the SucheService
 * hits and gives each entry the action that opens its page or record. HauptViewModel fills Seiten
 * with the menu entries and hands EintraegeAsync to the search dialog.
 */
using Gewerbe.App.Module.Belege;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Die Suche über alle Seiten und Datensätze: jeder Treffer weiß, wie er sich öffnet.</summary>
public sealed class GlobaleSuche(SucheService suche, Navigation navigation, BelegAktionen belege)
{
    /// <summary>Die Menüpunkte, die die Suche neben den Datensätzen findet.</summary>
    public IReadOnlyList<NavEintrag> Seiten { get; set; } = [];

    public async Task<IReadOnlyList<SuchEintrag>> EintraegeAsync(string text)
    {
        var seiten = Seiten.Where(s => s.Titel.Contains(text.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .Select(s => new SuchEintrag(s.Icon, s.Titel, "", "Seiten", "", s.Oeffnen));
        var treffer = await suche.SucheAsync(text);
        return [.. seiten, .. treffer.Select(t => new SuchEintrag("\uE721", t.Titel, t.Untertitel, t.Art.ToString(),
            t.Betrag is { } betrag ? Gewerbe.Core.Allgemein.Geld.Format(betrag) : t.Datum is { } datum ? Gewerbe.Core.Allgemein.Geld.FormatDatum(datum) : "",
            () => Oeffne(t)))];
    }

    private Task Oeffne(Suchtreffer t) => t.Art switch
    {
        TrefferArt.Kunde or TrefferArt.Notiz => navigation.GeheZuAsync<Module.Kunden.KundeDetailViewModel>(vm => vm.LadeAsync(t.Id), true),
        TrefferArt.Beleg => belege.OeffnenAsync(t.Id),
        TrefferArt.Mahnung => belege.OeffnenAsync(t.BezugId ?? t.Id),
        TrefferArt.Ausgabe => navigation.GeheZuAsync<Module.Ausgaben.AusgabenViewModel>(vm => vm.OeffneAsync(t.Id), true),
        TrefferArt.Anliegen => navigation.GeheZuAsync<Module.Kundenanliegen.AnliegenViewModel>(vm => vm.OeffneAsync(t.Id), true),
        TrefferArt.Fahrt => navigation.GeheZuAsync<Module.Fahrten.FahrtenViewModel>(vm => vm.OeffneAsync(t.Id), true),
        TrefferArt.Vertrag => navigation.GeheZuAsync<Module.Vertraege.VertraegeViewModel>(vm => vm.OeffneAsync(t.Id), true),
        TrefferArt.Termin => navigation.GeheZuAsync<Module.Termine.TermineViewModel>(trenne: true),
        _ => navigation.GeheZuAsync<Module.Arbeit.ArbeitViewModel>(trenne: true),
    };
}
