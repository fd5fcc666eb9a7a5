/*
 * Turns one recurring invoice into due-date entries up to a horizon date. Fristen numbers billing
 * periods from the count of invoices already created, so that count is the index of the next
 * period to bill. Gueltig stops at the contract end, and Zeitraum formats each period for the
 * details line. The first entry carries the create-now action; later ones only open the contract.
 */
using Gewerbe.Core.Belege;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Termine;

/// <summary>
/// Fristen aus wiederkehrenden Rechnungen: die Zeiträume, für die der
/// Vertrag noch keinen Beleg hat.
/// </summary>
public static class Vertragstermine
{
    // Sicherheitsnetz gegen zu viele Zeiträume bei kurzem Intervall.
    private const int MaxZeitraeume = 60;

    /// <summary>
    /// Fristen eines Vertrags bis zum Stichtag. Der nächste Zeitraum trägt
    /// die Aktion zum Erzeugen und zählt weitere schon begonnene Zeiträume
    /// mit; die späteren öffnen den Vertrag.
    /// </summary>
    public static IReadOnlyList<Frist> Fristen(
        WiederkehrendeRechnung v, string kunde, DateOnly heute, DateOnly bis)
    {
        var liste = new List<Frist>();
        // An inactive or ended contract, or one whose next date lies beyond the horizon, yields an
        // empty list.
        if (!v.Aktiv || v.IstBeendet || v.NaechstesDatum > bis) return liste;
        var serie = Serie(v);

        var titel = "Wiederkehrende Rechnung: " + v.Bezeichnung;
        var naechste = v.AnzahlErzeugt;
        // Weitere Zeiträume, die schon begonnen haben und noch keinen Beleg haben.
        var zusaetzlich = 0;
        // Counts the periods after the next one that began before the reference day, up to 60;
        // with index 3 next and periods 4 and 5 already begun, zusaetzlich becomes 2.
        while (zusaetzlich < MaxZeitraeume &&
               Gueltig(v, naechste + 1 + zusaetzlich) &&
               v.Periodenbeginn(naechste + 1 + zusaetzlich) < heute) zusaetzlich++;
        // Those begun periods get no entry of their own and appear only as this count in the first
        // entry's details.
        var mehr = zusaetzlich > 0 ? $" · +{zusaetzlich} weitere offen" : "";
        liste.Add(new Frist(v.NaechstesDatum, FristArt.RechnungStellen, titel,
            Zeitraum(v, naechste) + mehr, v.KundeId, kunde, v.SummeNetto,
            FristAktion.RechnungAusVorlage, v.Id, "Jetzt erzeugen", Serie: serie));

        // Starting after the counted periods keeps them from appearing twice, and the bound caps
        // the indices at 60 past the next one.
        for (var i = naechste + 1 + zusaetzlich; i <= naechste + MaxZeitraeume; i++)
        {
            // Stops at the first period that starts after the contract end or after the horizon.
            if (!Gueltig(v, i) || v.Periodenbeginn(i) > bis) break;
            liste.Add(new Frist(v.Periodenbeginn(i), FristArt.RechnungStellen, titel,
                Zeitraum(v, i), v.KundeId, kunde, v.SummeNetto,
                FristAktion.VertragOeffnen, v.Id, "Vertrag öffnen", Serie: serie));
        }
        return liste;
    }

    /// <summary>Die Serie einer wiederkehrenden Rechnung für die Frist-Karte.</summary>
    public static FristSerie Serie(WiederkehrendeRechnung v) =>
        new(v.Id, v.Bezeichnung, v.Intervall, v.Beginn, v.NaechstesDatum, v.Ende);

    /// <summary>Rhythmus als Text: Intervall und Ende des Vertrags.</summary>
    public static string Rhythmus(WiederkehrendeRechnung v) =>
        WiederkehrendeRechnung.Text(v.Intervall) +
        (v.Ende is { } ende ? " bis " + Geld.FormatDatum(ende) : "");

    /// <summary>
    /// A contract without an end date accepts every period.
    /// </summary>
    private static bool Gueltig(WiederkehrendeRechnung v, int index) =>
        v.Ende is not { } ende || v.Periodenbeginn(index) <= ende;

    internal static string Zeitraum(WiederkehrendeRechnung v, int index)
    {
        var (von, bis) = v.Zeitraum(index);
        // When start and end fall in the same year, the start shows only day and month, so the
        // year appears once.
        var jahr = von.Year == bis.Year ? von.ToString("dd.MM.", Geld.De) : Geld.FormatDatum(von);
        return $"Zeitraum {jahr} – {Geld.FormatDatum(bis)}";
    }
}
