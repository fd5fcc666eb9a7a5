/*
 * Turns work entries into invoice line data: one hour-based line per entry, ordered by date and
 * start time, plus at most one travel line that adds up all kilometres. Every line shares one VAT
 * category and rate, and small-business mode forces the rate to 0. Leistungszeitraum returns the
 * date span of the same entries.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Arbeit;

/// <summary>
/// Aus Arbeitseinträgen werden Rechnungspositionen - eine je Eintrag, in zeitlicher Folge.
/// Der Kunde soll sehen, wann was getan wurde, nicht eine Summe.
/// </summary>
public static class Abrechnung
{
    /// <summary>
    /// Aus den Einträgen werden Positionen. Gleichartige Arbeit aufsummieren wäre schöner,
    /// stiftet aber Streit: „10,5 Stunden“ ist keine Leistung. Deshalb ein Eintrag = eine Zeile.
    /// </summary>
    public static IReadOnlyList<PositionDaten> Positionen(
        IEnumerable<Arbeitseintrag> eintraege, decimal kilometerSatz,
        bool kleinunternehmer, decimal ustSatz)
    {
        // On the same day, entries without a start time sort before timed ones, because null
        // compares lowest.
        var nachZeit = eintraege.OrderBy(e => e.Datum).ThenBy(e => e.Von).ToList();
        var kategorie = kleinunternehmer ? UstKategorie.Kleinunternehmer : UstKategorie.Standard;
        var satz = kleinunternehmer ? 0m : ustSatz;

        var positionen = nachZeit.Select(e => new PositionDaten(
            e.Taetigkeit,
            Beschreibung(e),
            e.Stunden,
            "Std.",
            e.Stundensatz,
            0,
            satz,
            kategorie)).ToList();

        var mitFahrt = nachZeit.Where(e => e.Kilometer > 0).ToList();
        // Travel is billed only at a positive rate. Each date is listed once: entries on 03.05.
        // and two on 07.05. give "Fahrten am 03.05., 07.05."
        if (kilometerSatz > 0 && mitFahrt.Count > 0)
        {
            positionen.Add(new PositionDaten(
                "Fahrtkosten",
                $"Fahrten am {string.Join(", ", mitFahrt.Select(e => e.Datum.ToString("dd.MM.", Geld.De)).Distinct())}",
                mitFahrt.Sum(e => e.Kilometer),
                "km",
                kilometerSatz,
                0,
                satz,
                kategorie));
        }

        return positionen;
    }

    /// <summary>Der Zeitraum der Leistung - als Rechnungsdatum ist er nur Angabe.</summary>
    public static (DateOnly Von, DateOnly? Bis) Leistungszeitraum(IReadOnlyCollection<Arbeitseintrag> eintraege)
    {
        // Min and Max throw on an empty collection, so at least one entry is required.
        var von = eintraege.Min(e => e.Datum);
        var bis = eintraege.Max(e => e.Datum);
        // A single day gives Bis as null.
        return (von, bis == von ? null : bis);
    }

    private static string? Beschreibung(Arbeitseintrag e)
    {
        // The time range appears only when both times are set, for example " · 08:00–12:30 Uhr".
        // The user's description follows on the next line.
        var zeit = e.Von is { } v && e.Bis is { } b
            ? $" · {v.ToString("HH:mm", Geld.De)}–{b.ToString("HH:mm", Geld.De)} Uhr"
            : "";
        var kopf = Geld.FormatDatum(e.Datum) + zeit;
        return e.Beschreibung is null ? kopf : $"{kopf}\n{e.Beschreibung}";
    }
}
