/*
 * Decides the invoice number from the label search and, for a known supplier, from patterns
 * learned from its earlier numbers. Nummernmuster turns the stored numbers into regexes by their
 * skeleton of letter, digit and separator runs. Punkte scores each hit in the text by the label
 * before it. PruefeNummer, also used by the label search and by WerteAn, filters out dates and
 * amounts.
 */
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Finanzen;

public static partial class BelegTextAnalyse
{
    // Rechnungsnummer: bekannte Nummernmuster des Lieferanten schlagen die
    // Bezeichnungssuche, wenn der Treffer eine passende Bezeichnung hat.
    private static string? Rechnungsnummer(IReadOnlyList<string> zeilen,
        IReadOnlyList<Zelle> zellen, BekannterLieferant? bekannt)
    {
        var nachBezeichnung = NachBezeichnung(zellen);

        // Without a known supplier or stored numbers, the label result stands unchanged.
        if (bekannt is not { Belegnummern: { } nummern and { Count: > 0 } })
        {
            return nachBezeichnung;
        }

        // Schreiben die bekannten Nummern keine Leerzeichen, fallen sie auch
        // im Ergebnis weg.
        string Normiere(string w) => nummern.All(b => !b.Any(char.IsWhiteSpace))
            ? Regex.Replace(w, @"\s", "", RegexOptions.None, Grenzen.Regexzeit)
            : w;

        var formate = Nummernmuster(nummern);
        // No pattern arises when no stored number contains a digit.
        if (formate.Count == 0)
        {
            return nachBezeichnung;
        }

        // Passt der Wert hinter der Bezeichnung ganz zu einem Muster, gilt er.
        if (nachBezeichnung is not null
            && formate.Any(m => m.Match(nachBezeichnung) is { Success: true } t
                && t.Length == nachBezeichnung.Length))
        {
            // The pattern must cover the whole value; a match of the value's length can only start
            // at its beginning. Normiere drops blanks from the result only when none of the stored
            // numbers contains any.
            return Normiere(nachBezeichnung);
        }

        var treffer = new List<(string Wert, int Punkte, bool NurZiffern, int Rang)>();
        // rang counts every hit across formats, lines and columns, so at equal points the hit
        // found first wins.
        var rang = 0;
        foreach (var format in formate)
        {
            for (var i = 0; i < zeilen.Count; i++)
            {
                foreach (Match m in format.Regex.Matches(zeilen[i]))
                {
                    if (PruefeNummer(m.Value) is not { } wert)
                    {
                        continue;
                    }
                    // Points come from the label: -3 for another number, 2 for an invoice
                    // reference, 0 for nothing.
                    treffer.Add((wert, Punkte(zeilen, zellen, i, m.Index), format.NurZiffern, rang++));
                }
            }
        }

        // Reine Ziffernmuster und Treffer neben einem Bezeichnungsfund
        // brauchen eine Bezeichnung davor.
        var beste = treffer
            .Where(t => t.Punkte >= (t.NurZiffern || nachBezeichnung is not null ? 1 : 0))
            .OrderByDescending(t => t.Punkte).ThenBy(t => t.Rang)
            .FirstOrDefault().Wert;

        // A hit needs at least 1 point, which means an invoice label, when its pattern is digits
        // only or when a label value exists; otherwise 0 suffices. With no accepted hit, the
        // default tuple has a null Wert and the label result is returned.
        return beste is null ? nachBezeichnung : Normiere(beste);
    }

    // Ein Wert taugt als Nummer, wenn er Ziffern hat, höchstens 40 Zeichen
    // lang ist und weder Datum noch Betrag ist.
    internal static string? PruefeNummer(string wert)
    {
        // Surrounding blanks and trailing punctuation are cut, so "4711." becomes "4711". A value
        // must then hold a digit and be 1 to 40 characters long.
        var kandidat = wert.Trim().TrimEnd('.', ',', ':', ';', '/', '-', '_');
        if (kandidat.Length is > 40 or 0 || !kandidat.Any(char.IsDigit))
        {
            return null;
        }
        // Whole dates like "12.03.2025" or "2025-03-12" and German amounts like "-12,50" are not
        // numbers, while "RE-2025-001" passes.
        if (Regex.IsMatch(kandidat, @"^\d{1,2}[./]\d{1,2}[./]\d{2,4}$", RegexOptions.None, Grenzen.Regexzeit)
            || Regex.IsMatch(kandidat, @"^\d{4}-\d{2}-\d{2}$", RegexOptions.None, Grenzen.Regexzeit)
            || Regex.IsMatch(kandidat, @"^-?\d+,\d{2}$", RegexOptions.None, Grenzen.Regexzeit))
        {
            return null;
        }
        return kandidat;
    }

    // Muster aus bekannten Nummern: Nummern mit gleichem Gerüst aus
    // Ziffern-, Buchstaben- und Trennzeichenläufen ergeben ein Muster.
    internal static IReadOnlyList<Nummernformat> Nummernmuster(IEnumerable<string> beispiele)
    {
        var formate = new List<Nummernformat>();
        // Numbers are reduced to runs and grouped by skeleton: letters become L, digits D, and
        // separators stay literal. "RE-2025-0012" and "RE-2024-0007" both give "L-D-D" and form
        // one pattern. Numbers without any digit are ignored.
        foreach (var gruppe in beispiele.Select(b => Laeufe(b.Trim()))
            .Where(l => l.Count > 0 && l.Any(x => x.Art == 'D'))
            .GroupBy(l => string.Concat(l.Select(x => x.Art == 'S' ? x.Text : x.Art.ToString()))))
        {
            var beispiele2 = gruppe.ToList();
            // Each pattern is framed so that it cannot start or end inside a longer word or
            // number.
            var namensVorschub = new System.Text.StringBuilder(@"(?<![\p{L}\d])");
            for (var i = 0; i < beispiele2[0].Count; i++)
            {
                // The same skeleton means the same number of runs, so position i exists in every
                // example of the group.
                var teile = beispiele2.Select(p => p[i]).ToList();
                var min = teile.Min(t => t.Text.Length);
                var max = teile.Max(t => t.Text.Length);
                switch (teile[0].Art)
                {
                    case 'D':
                        // Lange Ziffernläufe dürfen einzelne Leerzeichen enthalten.
                        namensVorschub.Append(max < 6 ? $@"\d{{{min},{max}}}" : $@"(?:\d ?){{{min - 1},{max - 1}}}\d");
                        // Short digit runs allow the observed lengths. When the longest run at
                        // this position has six or more digits, one optional blank is allowed
                        // after each digit: "20255819" gives (?:\d ?){7,7}\d, which also matches
                        // "2025 5819".
                        break;
                    case 'L':
                        // Gleiche Buchstaben bleiben wörtlich, wenn mehrere
                        // Beispiele sie teilen oder sie am Anfang stehen.
                        var gleich = teile.All(t => t.Text.Equals(teile[0].Text, StringComparison.OrdinalIgnoreCase));
                        // Letters stay literal and case-insensitive when all examples agree and
                        // either there are several examples or the run starts the number;
                        // otherwise any letters of the observed lengths are allowed. The two
                        // examples above give (?<![\p{L}\d])(?i:RE)-\d{4,4}-\d{4,4}(?![\p{L}\d]).
                        namensVorschub.Append(gleich && (beispiele2.Count > 1 || i == 0)
                            ? @"(?i:" + Regex.Escape(teile[0].Text) + ")"
                            : $@"\p{{L}}{{{min},{max}}}");
                        break;
                    default:
                        // A blank separator becomes optional; any other separator must appear as
                        // written.
                        namensVorschub.Append(teile[0].Text == " " ? " ?" : Regex.Escape(teile[0].Text));
                        break;
                }
            }
            namensVorschub.Append("(?![\\p{L}\\d])");
            // The format counts as digit-only when its skeleton has only digit runs and blanks.
            formate.Add(new Nummernformat(new Regex(namensVorschub.ToString(), RegexOptions.None,
                Grenzen.Regexzeit), beispiele2[0].All(x => x.Art == 'D' || x.Art == 'S' && x.Text == " ")));
        }
        return formate;
    }

    // Laufende Buchstaben- und Ziffernketten einer Zeichenkette; jedes
    // andere Zeichen ist ein eigener Lauf.
    private static List<(char Art, string Text)> Laeufe(string s)
    {
        var liste = new List<(char Art, string Text)>();
        foreach (var c in s.Trim())
        {
            var art = char.IsDigit(c) ? 'D' : char.IsLetter(c) ? 'L' : 'S';
            // Letters and digits extend the current run of the same kind. Any other character is a
            // run by itself, so "--" gives two separator runs and the skeleton keeps both.
            if (art != 'S' && liste.Count > 0 && liste[^1].Art == art)
            {
                liste[^1] = (art, liste[^1].Text + c);
            }
            else
            {
                liste.Add((art, c.ToString()));
            }
        }
        return liste;
    }

    // Gewicht eines Mustertreffers nach seiner Bezeichnung: andere Nummern
    // (Kunde, Auftrag ...) -3, Rechnungsbezug 2, sonst 0. Steht in der Zelle
    // nichts davor, gelten die Zelle links und der Spaltenkopf darüber.
    private static int Punkte(IReadOnlyList<string> zeilen, IReadOnlyList<Zelle> zellen,
        int zeile, int index)
    {
        // Keeps the part after the last digit, trimmed: "Kd.-Nr. 12 Rechnung" keeps "Rechnung", so
        // an earlier number in the same cell does not lend its label.
        static string OhneWerte(string s) =>
            Regex.Match(s, @"[^\d]*$", RegexOptions.None, Grenzen.Regexzeit).Value.Trim();

        static bool Rechnungsbezug(string s) => BezeichnungRegex().IsMatch(s)
            || s.Contains("rechnung", StringComparison.OrdinalIgnoreCase);

        var zelle = zellen.FirstOrDefault(z => z.Zeile == zeile
            && z.Start <= index && index < z.Ende);
        // Without a cell holding the hit, the label text is read from the start of the line.
        var start = zelle?.Start ?? 0;
        // The label text is what precedes the hit in its own cell: in "Rechnung Nr. RE-2025-0012"
        // it is "Rechnung Nr.", which scores 2.
        var davor = OhneWerte(zeilen[zeile][start..index]);
        string? ueber = null;
        // A hit at the start of its cell takes its label from the nearest cell to its left on the
        // same line, and its column header from the overlapping cell in the nearest line above.
        if (davor.Length == 0 && zelle is not null)
        {
            var links = zellen.LastOrDefault(z => z.Zeile == zeile && z.Ende <= zelle.Start);
            davor = links is not null ? OhneWerte(links.Text) : "";
            var zeileOben = zellen.Where(z => z.Zeile < zeile).Select(z => z.Zeile)
                .DefaultIfEmpty(-1).Max();
            ueber = zellen.Where(z => z.Zeile == zeileOben && z.Ueberlappung(zelle) > 0)
                .MaxBy(z => z.Ueberlappung(zelle))?.Text;
        }
        // Only the last 40 characters count, so long text before the hit contributes only its end.
        if (davor.Length > 40)
        {
            davor = davor[^40..];
        }
        // Another number's label is checked first and outweighs any invoice wording.
        if (AndereNummerRegex().IsMatch(davor))
        {
            return -3;
        }
        // The column header only counts towards an invoice reference, never towards the -3 case.
        return Rechnungsbezug(davor) || ueber is not null && Rechnungsbezug(ueber) ? 2 : 0;
    }
}
