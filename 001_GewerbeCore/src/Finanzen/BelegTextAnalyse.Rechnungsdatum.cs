/*
 * Parses German dates, numeric or with the month written out, and reports each with its position
 * for highlighting and for ImDatum. Rechnungsdatum picks the invoice date by trying labels in
 * priority order before falling back to the first plausible date. Faelligkeit looks for
 * payment-target wording and either takes a date there or counts a number of days from the invoice
 * date.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Finanzen;

public static partial class BelegTextAnalyse
{
    /// <summary>
    /// Day and month of one or two digits, each followed by a dot and an optional blank, then a
    /// two- or four-digit year; digits directly before or after the date prevent a match.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(\d{1,2})\.\s?(\d{1,2})\.\s?(\d{4}|\d{2})(?!\d)", RegexOptions.None, 1000)]
    private static partial Regex DatumRegex();

    // Ausgeschriebener Monat ("04. Juli 2025").
    [GeneratedRegex(@"(?<!\d)(\d{1,2})\.?\s+(januar|februar|märz|maerz|april|mai|juni|juli|august|september|oktober|november|dezember)\s+(\d{4})", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex DatumTextRegex();

    internal static IEnumerable<DateOnly> DatenIn(string zeile) =>
        DatumTreffer(zeile).Select(t => t.Datum);

    internal static IEnumerable<(DateOnly Datum, int Index, int Laenge)> DatumTreffer(string zeile)
    {
        foreach (Match m in DatumRegex().Matches(zeile))
        {
            if (!int.TryParse(m.Groups[3].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var jahr))
            {
                continue;
            }
            // Zweistellige Jahre ("12.01.15") liegen in diesem Jahrhundert.
            if (jahr < 100)
            {
                // Two-digit years become 20xx, so "12.01.15" is 12 January 2015.
                jahr += 2000;
            }
            // Impossible days and months are rejected before the DateOnly is built, so
            // "31.02.2025" yields nothing instead of throwing. Only years 2001 to 2099 count, so a
            // two-digit "00", read as 2000, is rejected.
            if (int.TryParse(m.Groups[1].Value, out var tag)
                && int.TryParse(m.Groups[2].Value, out var monat)
                && monat is >= 1 and <= 12 && tag >= 1
                && tag <= DateTime.DaysInMonth(jahr, monat)
                && jahr is > 2000 and < 2100)
            {
                yield return (new DateOnly(jahr, monat, tag), m.Index, m.Length);
            }
        }
        foreach (Match m in DatumTextRegex().Matches(zeile))
        {
            // Parsed with German month names. "maerz" is first rewritten to "März", the culture's
            // spelling, and "04. Juli 2025" gives 4 July 2025.
            if (DateTime.TryParseExact(
                    $"{m.Groups[1].Value} {m.Groups[2].Value.Replace("maerz", "März", StringComparison.OrdinalIgnoreCase)} {m.Groups[3].Value}",
                    "d MMMM yyyy", De, DateTimeStyles.None, out var d))
            {
                yield return (DateOnly.FromDateTime(d), m.Index, m.Length);
            }
        }
    }

    // Das Belegdatum: zuerst nach einer Beschriftung (in derselben oder der
    // nächsten Zeile), sonst das erste Datum überhaupt. Es gilt nur, wenn es
    // höchstens 31 Tage in der Zukunft und nicht älter als maxAlterJahre ist.
    private static DateOnly? Rechnungsdatum(IReadOnlyList<string> zeilen, DateOnly heute,
        int maxAlterJahre)
    {
        // Window example: today 10 June 2025 with three years allowed accepts 10 June 2022 up to
        // 11 July 2025.
        bool ImRahmen(DateOnly d) => d <= heute.AddDays(31)
            && d >= heute.AddYears(-maxAlterJahre);

        // Each label is tried against every entry before the next label, so a specific label
        // anywhere beats the generic "datum". That label comes last also because it is contained
        // in most of the others.
        foreach (var label in new[]
        {
            "rechnungsdatum", "belegdatum", "datum der rechnung",
            "ausstellungsdatum", "invoice date", "datum",
        })
        {
            for (var i = 0; i < zeilen.Count; i++)
            {
                if (!zeilen[i].Contains(label, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Dates in the labelled entry and then in the entry after it are tried in order;
                // the first inside the window wins.
                var datum = DatenIn(zeilen[i]).Concat(
                        i + 1 < zeilen.Count ? DatenIn(zeilen[i + 1]) : [])
                    .FirstOrDefault(ImRahmen);
                // default(DateOnly) is 1 January 0001, which can never be inside the window, so it
                // stands for "none found".
                if (datum != default)
                {
                    return datum;
                }
            }
        }

        var unbezeichnet = zeilen.SelectMany(DatenIn).Where(ImRahmen).ToList();
        // Without any labelled date, the first date inside the window in reading order is taken,
        // whatever it belongs to.
        return unbezeichnet.Count > 0 ? unbezeichnet[0] : null;
    }

    // Fälligkeit: ein Datum bei einem Zielhinweis, sonst das Rechnungsdatum
    // plus die genannten Tage.
    private static DateOnly? Faelligkeit(IReadOnlyList<Zelle> zellen, DateOnly? datum)
    {
        for (var i = 0; i < zellen.Count; i++)
        {
            var gesamt = zellen[i].Text;
            // The right neighbour is appended only when the cell has neither a date nor a day
            // count, so "Zahlbar bis" followed by a date cell is read as one phrase.
            if (!DatenIn(gesamt).Any() && !TageRegex().IsMatch(gesamt.ToLowerInvariant())
                && Rechts(zellen, i) is { } rechts)
            {
                gesamt += " " + rechts.Text;
            }
            var klein = gesamt.ToLowerInvariant();
            if (!klein.Contains("zahlbar") && !klein.Contains("fällig")
                && !klein.Contains("faellig") && !klein.Contains("zahlungsziel")
                && !klein.Contains("bis zum") && !klein.Contains("abbuchung")
                && !klein.Contains("eingezogen"))
            {
                continue;
            }
            // A date in the phrase beats a day count. "Zahlbar innerhalb 14 Tagen" with invoice
            // date 1 March 2025 gives 15 March 2025. The due date is not checked against any
            // window.
            if (DatenIn(gesamt).FirstOrDefault() is var d && d != default)
            {
                return d;
            }
            // Without an invoice date a day count cannot be used, and the search moves on to the
            // next cell.
            if (datum is not null && TageRegex().Match(klein) is { Success: true } tm
                && int.TryParse(tm.Groups[1].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var tage))
            {
                return datum.Value.AddDays(tage);
            }
        }
        // null when no cell has payment-target wording with a usable date or day count.
        return null;
    }

    // Tage des Zahlungsziels nach dem Rechnungsdatum.
    [GeneratedRegex(@"(\d{1,3})\s*tage", RegexOptions.None, 1000)]
    private static partial Regex TageRegex();
}
