/*
 * Builds a date-sorted list of tax deadlines for a window from the switches in
 * SteuerEinstellungen. Termine generates entries for every year around the window and passes each
 * fixed date through Werktag. It then filters and sorts the entries at the end. Werktag skips
 * weekends and nationwide holidays, and the movable holidays are counted from the Easter Sunday
 * calculation. Erklaerungsfrist supplies one annual deadline that up to three returns share per
 * year.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Termine;

/// <summary>Ein Termin im Steuerkalender.</summary>
public sealed record Steuertermin(DateOnly Datum, string Titel, string Hinweis);

/// <summary>
/// Steuerkalender für Deutschland. Die festen Fälligkeiten der Steuerarten berechnet die
/// App selbst, die Daten der Bescheide (GewSt-Vorauszahlungen nach Hebesatz, SolZ, Kirchensteuer,
/// ESt-Veranlagung) hinterlegt die Person in den Einstellungen.
/// </summary>
public static class Steuerkalender
{
    /// <summary>Termine der eingeschalteten Steuerarten im angefragten Zeitraum.</summary>
    public static IReadOnlyList<Steuertermin> Termine(SteuerEinstellungen e, DateOnly von, DateOnly bis)
    {
        var liste = new List<Steuertermin>();
        // The year range is wider than the window because an entry built for one year can fall in
        // a later year. Examples are December VAT with extension, due in February, and the advised
        // return deadline, which falls in February two years after the assessed year. The final
        // filter drops whatever lands outside the window.
        for (int jahr = von.Year - 2; jahr <= bis.Year + 1; jahr++)
        {
            // ESt-Vorauszahlung zum 10. März, Juni, September, Dezember; GewSt-Vorauszahlung zum 15. Februar, Mai, August, November
            if (e.EstVorauszahlung)
                foreach (var (m, q) in new[] { (3, 1), (6, 2), (9, 3), (12, 4) })
                    liste.Add(new Steuertermin(Werktag(new DateOnly(jahr, m, 10)),
                        $"Einkommensteuer-Vorauszahlung Q{q}/{jahr}",
                        "Betrag laut Vorauszahlungsbescheid (ggf. mit Solidaritätszuschlag und Kirchensteuer)."));
            if (e.GewStVorauszahlung && e.Gewerbe)
                foreach (var (m, q) in new[] { (2, 1), (5, 2), (8, 3), (11, 4) })
                    liste.Add(new Steuertermin(Werktag(new DateOnly(jahr, m, 15)),
                        $"Gewerbesteuer-Vorauszahlung Q{q}/{jahr}",
                        "Betrag laut Gewerbesteuerbescheid der Gemeinde."));

            // USt-Voranmeldungen zum 10. des Folgemonats (Monatszahler) bzw. Quartals
            if (!e.Kleinunternehmer && e.Voranmeldung != UstVoranmeldung.Keine)
            {
                // The extension shifts every VAT due date by one month. The due date is the first
                // of the month plus 1 + verzug months plus 9 days. January is then due on the 10th
                // of February, or the 10th of March with extension.
                int verzug = e.Dauerfristverlaengerung ? 1 : 0;
                if (e.Voranmeldung == UstVoranmeldung.Monatlich)
                {
                    for (int m = 1; m <= 12; m++)
                    {
                        DateOnly monat = new(jahr, m, 1);
                        liste.Add(new Steuertermin(Werktag(monat.AddMonths(1 + verzug).AddDays(9)),
                            "USt-Voranmeldung " + monat.ToString("MMMM yyyy", Geld.De),
                            "Über ELSTER übermitteln und die Zahllast überweisen."));
                    }
                    // This entry is added only in the monthly branch and is due on the 10th of
                    // February of the same year.
                    if (e.Dauerfristverlaengerung == true)
                        liste.Add(new Steuertermin(
                            Werktag(new DateOnly(jahr, 2, 10)), $"Sondervorauszahlung {jahr} (Dauerfristverlängerung)",
                            "1/11 der Vorauszahlungen des Vorjahres, Antrag bzw. Anmeldung über ELSTER."));
                }
                else
                {
                    foreach (int q in new[] { 1, 2, 3, 4 })
                    {
                        // This is the first day of the quarter's last month. Q1 gives the first of
                        // March, so the due date becomes the 10th of April, or the 10th of May
                        // with extension.
                        DateOnly quartalsEnde = new(jahr, q * 3, 1);
                        liste.Add(new Steuertermin(
                            Werktag(quartalsEnde.AddMonths(1 + verzug).AddDays(9)),
                            $"USt-Voranmeldung Q{q}/{jahr}", "Über ELSTER übermitteln und die Zahllast überweisen."));
                    }
                }
            }

            // ESt- und GewSt-Erklärung (EÜR) bzw. Umsatzsteuer-Jahreserklärung für Vorjahr `jahr - 1`
            int veranlagung = jahr - 1;
            // One deadline serves the income tax, trade tax and VAT annual entries for the
            // previous year. With advice it is the day before the first of March two years on, so
            // a leap year yields the 29th of February.
            DateOnly frist = Erklaerungsfrist(veranlagung, e.MitSteuerberatung);
            string wo = e.MitSteuerberatung ? "über die Steuerberatung" : "über ELSTER";
            liste.Add(new Steuertermin(frist, $"Steuererklärung {veranlagung}: Einkommensteuer mit Anlage EÜR",
                $"Abgabe {wo}. Die EÜR-Seite liefert die Zahlen und das Paket für die Steuerberatung."));
            if (e.Gewerbe)
                liste.Add(new Steuertermin(frist, $"Gewerbesteuererklärung {veranlagung}",
                    "Pflicht, wenn der Gewinn den Freibetrag von 24.500 € übersteigt (natürliche Personen)."));
            if (!e.Kleinunternehmer)
                liste.Add(new Steuertermin(frist, $"Umsatzsteuer-Jahreserklärung {veranlagung}", $"Abgabe {wo}."));
        }
        // Both bounds are inclusive. OrderBy is stable, so entries on the same day keep the order
        // in which they were added.
        return liste.Where(t => t.Datum >= von && t.Datum <= bis).OrderBy(t => t.Datum).ToList();
    }

    /// <summary>
    /// Gesetzliche Abgabefrist der Steuererklärung für ein Veranlagungsjahr: 31.07. des Folgejahres,
    /// mit Steuerberatung grundsätzlich 31.03. des Zweitfolgejahres (ohne Aufforderung zur Abgabe).
    /// Fristverlängerungen auf Antrag bleiben unberücksichtigt.
    /// </summary>
    public static DateOnly Erklaerungsfrist(int veranlagungsjahr, bool mitSteuerberatung) =>
        mitSteuerberatung
            ? Werktag(new DateOnly(veranlagungsjahr + 2, 3, 1).AddDays(-1))
            : Werktag(new DateOnly(veranlagungsjahr + 1, 7, 31));

    /// <summary>Datum auf den nächsten Werktag verschieben (Mo-Fr außerhalb bundesweiter Feiertage).</summary>
    public static DateOnly Werktag(DateOnly datum)
    {
        // The loop crosses chains of days off. For example, 25 December on a Friday moves past the
        // 26th and the weekend to Monday the 28th. The movable holidays are day offsets from
        // Easter Sunday: -2, 1, 39 and 50.
        while (datum.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || IstBundesweiterFeiertag(datum))
            datum = datum.AddDays(1);
        return datum;
    }

    /// <summary>Bundesweite gesetzliche Feiertage, einschließlich der beweglichen (Karfreitag, Ostermontag, Himmelfahrt, Pfingstmontag).</summary>
    public static bool IstBundesweiterFeiertag(DateOnly d) =>
        (d.Month is 1 or 5 && d.Day == 1) ||
        (d.Month == 10 && d.Day == 3) ||
        (d.Month == 12 && d.Day is 25 or 26) ||
        d.DayNumber - Ostersonntag(d.Year).DayNumber is -2 or 1 or 39 or 50;

    /// <summary>Ostersonntag nach der gregorianischen Osterformel (Meeus/Jones/Butcher).</summary>
    public static DateOnly Ostersonntag(int jahr)
    {
        // Every step uses integer division and remainders. The final two terms split h + l - 7m +
        // 114 into month and day. For example, 123 gives month 123 / 31 = 3 and day 123 % 31 + 1 =
        // 31, which is the 31st of March.
        int a = jahr % 19, b = jahr / 100, c = jahr % 100, d = b / 4, e = b % 4, f = (b + 8) / 25,
            g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7,
            m = (a + 11 * h + 22 * l) / 451, monat = (h + l - 7 * m + 114) / 31, tag = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(jahr, monat, tag);
    }
}
