/*
 * Rebuilds plain text lines from words with page coordinates. Setze drops unusable words, groups
 * the rest into lines by their vertical centre, and lays each line out left to right, using spaces
 * to approximate horizontal positions. Alongside the text it returns the character offset of each
 * placed word in the result, so text positions can be mapped back to page positions. Zeilen keeps
 * only the text.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Ein einzelnes Wort einer Textseite mit seiner Lage auf der Seite:
/// <c>Links</c>/<c>Rechts</c> vom linken, <c>Oben</c>/<c>Unten</c> vom
/// oberen Seitenrand.
/// </summary>
public readonly record struct Wortlage(string Text, double Links, double Oben,
    double Rechts, double Unten);

/// <summary>
/// Setzt die Wörter einer Textseite wieder in Zeilenform zusammen.
/// </summary>
public static class Textlayout
{
    // Ab dieser Lücke (in Zeichenbreiten) zum vorigen Wort wird ein Wort an
    // seine Spalte gerückt statt mit einem Leerzeichen angehängt.
    private const double Spaltenluecke = 2.0;

    /// <summary>Nur die Zeilenfassung – siehe <see cref="Setze"/>.</summary>
    public static string Zeilen(IEnumerable<Wortlage> woerter) => Setze(woerter).Text;

    /// <summary>
    /// Ordnet die Wörter zu Zeilen (Wortmitten innerhalb einer halben
    /// Zeilenhöhe, <c>Median</c> der Worthöhen) und setzt jede Zeile von links
    /// her: Die Zeichenbreite ist der Median der Breite je Zeichen; ein Wort
    /// mit weniger als <see cref="Spaltenluecke"/> Zeichenbreiten Abstand zum
    /// vorigen folgt nach einem Leerzeichen, sonst rückt es an seine Spalte
    /// (mindestens zwei Leerzeichen). Liefert zum Text die Offsets aller Wörter.
    /// </summary>
    public static (string Text, IReadOnlyList<(int Offset, Wortlage Wort)> Stellen)
        Setze(IEnumerable<Wortlage> woerter)
    {
        // Words that are blank, have non-finite coordinates, or have zero or negative width or
        // height are dropped; at most 100000 words are kept, and each text is trimmed and passed
        // to Grenzen.Kuerze with a limit of 1000.
        var sauber = woerter
            .Where(w => !string.IsNullOrWhiteSpace(w.Text)
                        // NaN-/Unendlich-Koordinaten befallen alles Folgende
                        // (Sortierung, Zeilenbrüche, Spaltenlücken).
                        && double.IsFinite(w.Links) && double.IsFinite(w.Rechts)
                        && double.IsFinite(w.Oben) && double.IsFinite(w.Unten)
                        && w.Rechts > w.Links && w.Unten > w.Oben)
            .Take(100_000)
            .Select(w =>
                w with { Text = Grenzen.Kuerze(w.Text.Trim(), 1000) })
            .ToList();
        if (sauber.Count == 0)
            return ("", []);

        // The character width is the median width per character over all words, floored at 0.01 so
        // the divisions below never divide by zero; e.g. a word "Summe" that is 30 wide gives 6
        // per character.
        var zeichenbreite = Math.Max(Median(sauber.Select(w =>
            (w.Rechts - w.Links) / Math.Max(1, w.Text.Length))), 0.01);
        var zeilenhoehe = Median(sauber.Select(w => w.Unten - w.Oben));
        // The leftmost word edge on the page is column 0 for every line.
        var links = sauber.Min(w => w.Links);

        // Zeilenbildung nach der Wortmitte, fahrend gemittelt.
        var absaetze = new List<(double Y, List<Wortlage> Wörter)>();
        // Words are sorted by centre, then left edge; a word joins the current line when its
        // centre lies within half the median height of the line's running mean, e.g. height 10
        // allows a difference of up to 5.
        foreach (var w in sauber.OrderBy(w => (w.Oben + w.Unten) / 2).ThenBy(w => w.Links))
        {
            var mitte = (w.Oben + w.Unten) / 2;
            if (absaetze.Count > 0
                && Math.Abs(mitte - absaetze[^1].Y) <= zeilenhoehe * 0.5)
            {
                var letzte = absaetze[^1]; letzte.Wörter.Add(w);
                // Incremental mean: for a line of one word at 100, a new centre of 104 gives 100 +
                // 4 / 2 = 102.
                absaetze[^1] = (letzte.Y + (mitte - letzte.Y) / letzte.Wörter.Count,
                                letzte.Wörter);
            }
            else
            {
                absaetze.Add((mitte, [w]));
            }
        }

        var text = new System.Text.StringBuilder();
        var stellen = new List<(int Offset, Wortlage Wort)>();
        foreach (var absatz in absaetze)
        {
            var zeile = new System.Text.StringBuilder();
            double? endeLetzt = null;
            foreach (var s in absatz.Wörter.OrderBy(w => w.Links))
            {
                // The target column is the distance to the leftmost edge in character widths,
                // capped at 400 to bound the padding.
                var rand = (int)Math.Round(Math.Min(
                    (s.Links - links) / zeichenbreite, 400.0));

                if (endeLetzt is { } eL)
                {
                    // Gap to the previous word's right edge in character widths; below 2 it
                    // becomes a single space, otherwise the line is padded to the target column,
                    // with at least two spaces even when the line already reaches past it.
                    var info = (s.Links - eL) / zeichenbreite;
                    zeile.Append(' ', info >= Spaltenluecke
                        ? Math.Max(2, rand - zeile.Length)
                        : 1);
                }
                else
                    zeile.Append(' ', Math.Max(0, rand));

                // The offset counts within the whole text, which already holds the earlier lines
                // and their newlines; word texts are trimmed, so the later TrimEnd removes nothing
                // that shifts an offset.
                stellen.Add((text.Length + zeile.Length, s));
                zeile.Append(s.Text);
                endeLetzt = s.Rechts;
            }
            text.Append(zeile.ToString().TrimEnd()).Append('\n');
        }
        // Only trailing newlines are removed, so every recorded offset stays valid.
        return (text.ToString().TrimEnd('\n'), stellen);
    }

    private static double Median(IEnumerable<double> werte)
    {
        // The median of the sorted values; even counts average the two middle ones, e.g. 2, 4, 6,
        // 8 gives 5, and empty input gives 0.
        var liste = werte.Order().ToList();
        return liste.Count == 0 ? 0
            : liste.Count % 2 == 1 ? liste[liste.Count / 2]
            : (liste[liste.Count / 2 - 1] + liste[liste.Count / 2]) / 2.0;
    }
}
