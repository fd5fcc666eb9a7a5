/*
 * Works out, from dated incoming payments and a reference day, the received turnover of the
 * current year up to that day, the whole previous year's total, a linear full-year projection and
 * a status per turnover limit, plus German notice texts. Berechne filters the payments, then calls
 * Stand once per limit with the same current-year turnover. It builds the notices from those two
 * results and from the previous-year total. Tsd formats the limits for the notice texts. All
 * members are static and share no state.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Finanzen;

/// <summary>Stand gegenueber einer einzelnen Umsatzgrenze.</summary>
/// <param name="VoraussichtlichErreichtAm">
/// Wann die Grenze bei gleichbleibendem Tempo voraussichtlich erreicht wird. <c>null</c>, solange noch nicht erreicht oder noch kein Umsatz da ist.
/// </param>
public sealed record Grenzstand(
    decimal Grenze,
    decimal Umsatz,
    double Anteil,
    Ampel Ampel,
    DateOnly? VoraussichtlichErreichtAm);

/// <summary>
/// Stand der beiden Umsatzgrenzen: 25.000 € im Vorjahr und 100.000 € laufend – die
/// Rahmen aus der Kleinunternehmerregelung (§ 19 UStG).
/// </summary>
public sealed record UmsatzgrenzenStatus(
    int Jahr,
    decimal UmsatzJahr,
    decimal UmsatzVorjahr,
    decimal PrognoseJahr,
    Grenzstand Vorjahresgrenze,
    Grenzstand Jahresgrenze,
    bool VorjahrUeberschritten,
    IReadOnlyList<string> Hinweise);

/// <summary>
/// Wächter für die Umsatzgrenzen der Kleinunternehmerregelung (§ 19 UStG).
///
/// Geprüft wird auf Grundlage des vereinnahmten Umsatzes des laufenden Jahres – also der
/// gebuchten Zahlungseingänge.
/// </summary>
public static class UmsatzgrenzenWaechter
{
    /// <summary>Grenze Vorjahr: 25.000 €.</summary>
    public static readonly decimal StandardGrenzeVorjahr = 25000m;

    /// <summary>Grenze laufend: 100.000 €.</summary>
    public static readonly decimal StandardGrenzeLaufend = 100000m;

    public static UmsatzgrenzenStatus Berechne(
        IEnumerable<(DateOnly Datum, decimal Betrag)> zahlungseingaenge,
        DateOnly heute,
        decimal grenzeVorjahr = 25000m,
        decimal grenzeLaufend = 100000m)
    {
        // The payments are enumerated twice below, so they are materialised once here.
        var zahlungen = zahlungseingaenge.ToList();
        var jahr = heute.Year;

        // Teilperiodisch: nur was bis heute eingegangen ist – kein Umsatz aus der Zukunft.
        var umsatzJahr = zahlungen.Where(z => z.Datum.Year == jahr && z.Datum <= heute).Sum(z => z.Betrag);
        // No cut-off by day is applied to the previous year: every payment dated in that year
        // counts.
        var umsatzVorjahr = zahlungen.Where(z => z.Datum.Year == jahr - 1).Sum(z => z.Betrag);

        // Projection example: 20,000 € received by 1 March of a non-leap year (DayOfYear 60) gives
        // 20,000 / 60 × 365 = 121,666.67 €.
        var jahreslaenge = DateTime.IsLeapYear(jahr) ? 366 : 365;
        var vergangen = heute.DayOfYear;
        var prognose = vergangen > 0
            ? Math.Round(umsatzJahr / vergangen * jahreslaenge, 2)
            : 0m;

        // Both limits are measured against this year's turnover; the 25,000 € limit reached now
        // matters for the following year.
        var vorjahresgrenze = Stand(grenzeVorjahr, umsatzJahr, heute, vergangen);
        var jahresgrenze = Stand(grenzeLaufend, umsatzJahr, heute, vergangen);

        var hinweise = new List<string>();

        var vorjahrUeberschritten = umsatzVorjahr > grenzeVorjahr;
        if (vorjahrUeberschritten)
            hinweise.Add(
                $"Der Umsatz im Vorjahr lag über {Tsd(grenzeVorjahr)}. Die Kleinunternehmerregelung gilt in {jahr} voraussichtlich nicht mehr – bitte steuerlich prüfen.");

        // The comparison is strictly greater, so a turnover exactly at the limit is not
        // "exceeded". Its share of 1.0 is red, so it gets the approaching notice instead.
        if (umsatzJahr > grenzeLaufend)
        {
            hinweise.Add("Die Grenze von " + Tsd(grenzeLaufend) +
                         " ist überschritten. Ab dem Umsatz, mit dem sie überschritten wurde, gilt die Regelbesteuerung!");
        }
        else if (jahresgrenze.Ampel != Ampel.Gruen)
        {
            hinweise.Add("Sie nähern sich der Grenze von " + Tsd(grenzeLaufend) +
                         ". Bei Überschreiten muss ab diesem Umsatz Umsatzsteuer berechnet werden.");
        }

        // Above 100,000 € this branch is skipped, and the else branch adds nothing either, because
        // Stand gives no date once turnover has reached the limit.
        if (umsatzJahr > grenzeVorjahr && umsatzJahr <= grenzeLaufend)
        {
            hinweise.Add(
                $"Der Umsatz {jahr} liegt über {Tsd(grenzeVorjahr)}. Im Folgejahr gilt die Kleinunternehmerregelung voraussichtlich nicht mehr.");
        }
        else if (vorjahresgrenze.VoraussichtlichErreichtAm is { } am)
        {
            hinweise.Add(
                $"Bei gleichbleibendem Tempo erreichen Sie {Tsd(grenzeVorjahr)} etwa am {Geld.FormatDatum(am)}.");
        }

        return new UmsatzgrenzenStatus(
            jahr, umsatzJahr, umsatzVorjahr, prognose,
            vorjahresgrenze, jahresgrenze, vorjahrUeberschritten, hinweise);
    }

    private static string Tsd(decimal betrag) => betrag.ToString("#,##0", Geld.De) + " €";

    /// <summary>
    /// Share example: 21,000 € against 25,000 € gives 0.84, which is yellow (from 0.80); red starts
    /// at 0.95. A limit of zero or below yields share 0 and green.
    /// </summary>
    private static Grenzstand Stand(decimal grenze, decimal umsatz, DateOnly heute, int vergangen)
    {
        var anteil = grenze > decimal.Zero ? (double)(umsatz / grenze) : 0d;
        var ampel = anteil >= 0.95 ? Ampel.Rot : anteil >= 0.80 ? Ampel.Gelb : Ampel.Gruen;

        DateOnly? am = null;
        // A date is only projected while turnover is positive and still below the limit.
        if (umsatz > decimal.Zero && umsatz < grenze && vergangen > 0)
        {
            // Bei gleichbleibendem Tempo (Umsatz je vergangenem Tag) kommt die Grenze hier.
            var tageBisGrenze = grenze / (umsatz / vergangen);
            var jahreslaenge = DateTime.IsLeapYear(heute.Year) ? 366 : 365;
            // If the projected day falls beyond the current year, the date stays null.
            if (tageBisGrenze <= jahreslaenge)
                am = new DateOnly(heute.Year, 1, 1).AddDays((int)Math.Ceiling(tageBisGrenze) - 1);
        }

        return new Grenzstand(grenze, umsatz, anteil, ampel, am);
    }
}
