/*
 * Maps an offset in the original text back to its line and column in the Zerlege split and reports
 * what stands there: the label part of the cell, a date, an amount and a number. This part also
 * holds helpers used by the other parts of the class: line starts, regex hits per line, whole-name
 * and date positions, the label context left of or above a value, and the length-preserving Norm.
 */
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Finanzen;

public static partial class BelegTextAnalyse
{
    // Was an einer Stelle des Textes steht: Bezeichnung der Zelle, Datum,
    // Betrag und die Nummer, auf der die Stelle liegt.
    public static Stellenwerte WerteAn(string text, int index)
    {
        // An empty text or an offset outside it yields an empty label and no values.
        if (string.IsNullOrEmpty(text) || index < 0 || index >= text.Length)
        {
            return new Stellenwerte("", null, null, null);
        }
        var (zeilen, zellen) = Zerlege(text);
        var anfang = Zeilenanfaenge(text);
        var zeile = Math.Max(0, Array.FindLastIndex(anfang, a => a <= index));
        // Lines beyond the 10000 kept by Zerlege have no entry and yield empty values.
        if (zeile >= zeilen.Count)
        {
            return new Stellenwerte("", null, null, null);
        }
        var spalte = index - anfang[zeile];
        var ganz = zeilen[zeile];
        // Offsets on trimmed trailing blanks, or on the line break itself, have no column in the
        // split line.
        if (spalte >= ganz.Length)
        {
            return new Stellenwerte("", null, null, null);
        }
        var zelle = zellen.FirstOrDefault(c => c.Zeile == zeile
            && c.Start <= spalte && spalte < c.Ende);

        // Bezeichnung: der Teil der Zelle zwischen Trennzeichen (·, |, •).
        var bezeichnung = "";
        if (zelle is not null)
        {
            var spalteIm = zelle.Start;
            // The lookaround split keeps each separator as a part of its own, so the part lengths
            // add up to the cell and spalteIm stays aligned. Parts that are only separators or
            // blanks are passed over. Pointing at "Hauptstr." in "Muster GmbH · Hauptstr. 1" gives
            // "Hauptstr. 1".
            foreach (var teil in
                Regex.Split(zelle.Text, @"(?<=[·|•])|(?=[·|•])", RegexOptions.None, Grenzen.Regexzeit))
            {
                if (spalte < spalteIm + teil.Length && teil.Trim('·', '|', '•', ' ').Length > 0)
                {
                    bezeichnung = teil.Trim('·', '|', '•', ' ', ',');
                    break;
                }
                spalteIm += teil.Length;
            }
        }

        bezeichnung = Grenzen.Kuerze(bezeichnung, 80);

        bool Getroffen(int start, int laenge) => start <= spalte && spalte < start + laenge;

        // Datum an der Stelle.
        var datum = DatumTreffer(ganz).Where(t => Getroffen(t.Index, t.Laenge))
            .Select(t => (DateOnly?)t.Datum).FirstOrDefault();

        static bool Ziffern(string z) => z.Length > 0 && z.All(char.IsDigit);

        // Betrag: genau das Vorkommen, auf dem die Stelle liegt.
        decimal? betrag = null;
        // An amount is only read where no date was found, because BetragRegex would read "12.01"
        // inside "12.01.25" as an amount.
        if (datum is null
            && BetragRegex().Matches(ganz).FirstOrDefault(m =>
                Getroffen(m.Groups[1].Index, m.Groups[1].Length)) is { } treffer)
        {
            betrag = LeseBetrag(treffer.Groups[1].Value);
        }

        // Nummer: das Wort an der Stelle; eine Ziffernkette wird um Ziffern-
        // blöcke erweitert, die nur ein einzelnes Leerzeichen trennt.
        var links = spalte;
        // The word at the offset runs up to the nearest blank on each side.
        while (links > 0 && ganz[links - 1] != ' ')
        {
            links--;
        }
        var rechts = spalte;
        while (rechts < ganz.Length && ganz[rechts] != ' ')
        {
            rechts++;
        }
        if (Ziffern(ganz[links..rechts]))
        {
            // Digit blocks separated by exactly one space are joined on the left and right, as
            // long as each block is a whole word. Pointing at "5819" in "Nr. 2025 5819" yields
            // "2025 5819", and "Nr." stops the extension.
            while (links >= 2 && ganz[links - 1] == ' ' && ganz[links - 2] != ' ' && Regex.Match(
                    ganz[..(links - 1)], @"\d+$", RegexOptions.None, Grenzen.Regexzeit) is { Success: true } vorher
                && (vorher.Index == 0 || ganz[vorher.Index - 1] == ' '))
            {
                links = vorher.Index;
            }
            while (rechts + 1 < ganz.Length && ganz[rechts] == ' ' && ganz[rechts + 1] != ' '
                && Regex.Match(ganz[(rechts + 1)..], @"^\d+", RegexOptions.None, Grenzen.Regexzeit) is { Success: true } nach
                && (rechts + 1 + nach.Length == ganz.Length || ganz[rechts + 1 + nach.Length] == ' '))
            {
                rechts += 1 + nach.Length;
            }
        }
        var nachweis = ganz[links..rechts];
        // Everything up to the last colon or "#" is a label glued to the value, so "Nr.:4711"
        // gives "4711". A colon at the very end is left for the trim below.
        var doppelpunkt = nachweis.LastIndexOfAny(new[] { ':', '#' });
        if (doppelpunkt >= 0 && doppelpunkt < nachweis.Length - 1)
        {
            nachweis = nachweis[(doppelpunkt + 1)..];
        }
        // Brackets around the value are stripped and PruefeNummer decides, so a date or an amount
        // at the offset gives no number.
        var nummer = PruefeNummer(nachweis.TrimStart(':', '#', '(').TrimEnd(')'));
        return new Stellenwerte(bezeichnung, nummer, betrag, datum);
    }

    /// <summary>
    /// True when the index falls inside a date that DatumTreffer recognises in the line.
    /// </summary>
    private static bool ImDatum(string zeile, int index) =>
        DatumTreffer(zeile).Any(t => t.Index <= index && index < t.Index + t.Laenge);

    // Anfang jeder Zeile im Originaltext.
    private static int[] Zeilenanfaenge(string text)
    {
        // Only '\n' starts a line; Zerlege also splits on '\n', so line numbers agree in both.
        var liste = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                liste.Add(i + 1);
            }
        }
        return [.. liste];
    }

    private static IEnumerable<(int Zeile, int Index, int Laenge)> Treffer(
        IReadOnlyList<string> zeilen, Regex muster)
    {
        for (var i = 0; i < zeilen.Count; i++)
        {
            foreach (Match m in muster.Matches(zeilen[i]))
            {
                // Zero-length matches are dropped, so patterns that can match empty produce no
                // empty highlights.
                if (m.Length > 0)
                {
                    yield return (i, m.Index, m.Length);
                }
            }
        }
    }

    // Ein Name als ganzes Wort, beliebige Leerräume zwischen seinen Wörtern.
    private static IEnumerable<(int Zeile, int Index, int Laenge)> NamensTreffer(
        IReadOnlyList<string> zeilen, string name) =>
        Treffer(zeilen, new Regex("(?<![\\p{L}\\d])"
            + string.Join(@"\s+", name.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape))
            + "(?![\\p{L}\\d])", RegexOptions.IgnoreCase, Grenzen.Regexzeit));

    [GeneratedRegex(@"(?<!\d)(\d{4})-(\d{2})-(\d{2})(?!\d)", RegexOptions.None, 1000)]
    private static partial Regex IsoDatumRegex();

    // Stellen eines Datums, deutsch geschrieben oder als yyyy-MM-dd.
    private static IEnumerable<(int Zeile, int Index, int Laenge)> DatumStellen(
        IReadOnlyList<string> zeilen, DateOnly gesucht)
    {
        // Yields German-written dates through DatumTreffer and, separately, ISO dates, keeping
        // only those equal to the date sought.
        for (var i = 0; i < zeilen.Count; i++)
        {
            foreach (var (datum, index, laenge) in DatumTreffer(zeilen[i]))
            {
                if (datum == gesucht)
                {
                    yield return (i, index, laenge);
                }
            }
            foreach (Match m in IsoDatumRegex().Matches(zeilen[i]))
            {
                // TryParseExact rejects impossible ISO dates, such as month 13, that the pattern
                // still allows.
                if (DateOnly.TryParseExact(m.Value, "yyyy-MM-dd", out var d) && d == gesucht)
                {
                    yield return (i, m.Index, m.Length);
                }
            }
        }
    }

    // Was als Bezeichnung vor einem Wert gilt: der Text vor der Stelle, der
    // mit einem Buchstaben beginnt und keine Ziffern enthält.
    [GeneratedRegex(@"(?:^|(?<=\s))\p{L}[\p{L}\s.\-/#:()]*$", RegexOptions.None, 1000)]
    private static partial Regex BezeichnungDavorRegex();

    private static string Bezeichnungskontext(IReadOnlyList<string> zeilen,
        IReadOnlyList<Zelle> zellen, int zeile, int index)
    {
        // The label is the trailing text left of the value that starts with a letter and contains
        // no digits. In "Artikel 3 Summe 12,00" it is "Summe", because the digit cuts "Artikel 3"
        // off.
        var links = BezeichnungDavorRegex().Match(zeilen[zeile][..index].TrimEnd()).Value.Trim();
        // Nur Währung oder Doppelpunkt davor trägt keine Bezeichnung.
        if (Regex.Replace(links, @"(?i)\b(eur|euro)\b|[€:]", "", RegexOptions.None,
            Grenzen.Regexzeit).Count(char.IsLetter) >= 2)
        {
            // A label that keeps at least two letters once currency words, euro signs and colons
            // are removed is used as is: "Summe EUR" keeps "Summe".
            return links;
        }
        // Sonst gilt die überlappende Zelle der Zeile darüber als Spaltenkopf.
        var zelle = zellen.FirstOrDefault(z => z.Zeile == zeile
            && z.Start <= index && index < z.Ende);
        // A value outside any cell has no column to look above.
        if (zelle is null)
        {
            return links;
        }
        // The header row is the nearest earlier line with cells; of its cells, the one with the
        // largest column overlap is appended after the left context. "EUR 12,00" under "Gesamt"
        // gives "EUR Gesamt".
        var zeileOben = zellen.Where(z => z.Zeile < zeile).Select(z => z.Zeile)
            .DefaultIfEmpty(-1).Max();
        var ueber = zellen.Where(z => z.Zeile == zeileOben && z.Ueberlappung(zelle) > 0)
            .MaxBy(z => z.Ueberlappung(zelle))?.Text;
        return ueber is not null ? (links + " " + ueber).Trim() : links;
    }

    // Kleinschreibung ohne Akzente und Umlaute, gleich lang wie die Eingabe.
    private static string Norm(string s)
    {
        // Each character maps to exactly one character, so the result has the input's length and
        // positions found in it are valid in the original: "Straße" becomes "strase" and "Büro"
        // becomes "buro".
        var chars = new char[s.Length];
        for (var i = 0; i < s.Length; i++)
        {
            var c = char.ToLowerInvariant(s[i]);
            chars[i] = c switch
            {
                'à' or 'á' or 'â' or 'ä' => 'a',
                'ò' or 'ó' or 'ô' or 'ö' => 'o',
                'ù' or 'ú' or 'û' or 'ü' => 'u',
                'è' or 'é' or 'ê' => 'e',
                'ß' => 's',
                _ => c,
            };
        }
        return new string(chars);
    }
}
