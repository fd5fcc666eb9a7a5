/*
 * Turns the words of each page into one receipt text. It records, for each word, its character
 * offset in that text and its box on the page, scaled to 0–1. From these records it finds
 * highlight boxes for a range of the text and the word nearest a point on a page. Aus builds the
 * text page by page, and pages are numbered by their order in the input. Bereiche and WortAn both
 * go through Woerter in the stored order: Bereiche merges a box only with the box before it, and
 * WortAn keeps the earlier word when two are equally close.
 */
namespace Gewerbe.Core.Finanzen;

/// <summary>Ein Wort mit seiner Position im Beleg: Seite und Ausdehnung auf der Seite in relativen
/// Koordinaten, von links oben (0; 0) nach rechts unten (1; 1).</summary>
public readonly record struct Bereich(int Seite, double Links, double Oben, double Rechts, double Unten);

/// <summary>Die Wörter einer Seite mit der Ausdehnung der Seite in gleichen Einheiten. Der Ersatztext
/// gilt für eine Seite, deren Wörter keinen Text ergeben.</summary>
public sealed record Seitenwoerter(
    IReadOnlyList<Wortlage> Woerter, double Breite, double Hoehe, string? Ersatztext = null);

/// <summary>Der auf dem Beleg sichtbare Text und, wo bekannt, die Lage seiner Wörter auf den Seiten.</summary>
public sealed record Belegtext(string Text, IReadOnlyList<Wortstelle> Woerter)
{
    /// <summary>Ein Beleg ohne Text.</summary>
    public static Belegtext Leer { get; } = new("", Array.Empty<Wortstelle>());

    /// <summary>Der Text an Stellen, an denen keine Wörter bekannt sind, etwa weil er von Hand eingegeben
    /// ist; für solchen Text wird keine Stelle im Beleg gezeigt.</summary>
    public static Belegtext NurText(string text) => new(text, Array.Empty<Wortstelle>());

    /// <summary>Ob die Lage der Wörter bekannt ist; ohne sie lässt sich in dem Beleg nichts markieren.</summary>
    public bool HatLage => Woerter.Count > 0;

    /// <summary>Die Bereiche im Beleg, die einer Stelle des Textes entsprechen. Fehlt die Lage, gibt es
    /// keine Bereiche.</summary>
    public IReadOnlyList<Bereich> Bereiche(int start, int laenge)
    {
        var ende = start + laenge;
        var bereiche = new List<Bereich>();
        foreach (var wort in Woerter)
        {
            // A word counts when its range from Start up to Ende overlaps the range from start up
            // to ende, where ende itself is excluded; words with Laenge 0 are skipped, which also
            // prevents a division by zero below.
            if (wort.Ende <= start || wort.Start >= ende || wort.Laenge == 0) continue;
            // The box is cut in proportion to the characters, as if every character were equally
            // wide; for example, a word at 10 with length 8 and a selection from 12 to 16 gives
            // anfang 2/8 = 0.25 and stueck 6/8 = 0.75, so the box covers the middle half of the
            // word.
            var anfang = (double)(Math.Max(start, wort.Start) - wort.Start) / wort.Laenge;
            var stueck = (double)(Math.Min(ende, wort.Ende) - wort.Start) / wort.Laenge;
            var breite = wort.Rechts - wort.Links;
            var bereich = new Bereich(wort.Seite,
                wort.Links + breite * anfang, wort.Oben,
                wort.Links + breite * stueck, wort.Unten);
            // Wörter derselben Zeile ergeben einen durchgehenden Streifen.
            if (bereiche.Count > 0)
            {
                var letzter = bereiche[^1];
                // Boxes merge when they are on the same page and overlap vertically by more than
                // half the smaller height; for example, 0.100–0.120 and 0.105–0.125 overlap by
                // 0.015, which is more than 0.010, so they merge.
                if (letzter.Seite == bereich.Seite
                    && Math.Min(letzter.Unten, bereich.Unten) - Math.Max(letzter.Oben, bereich.Oben)
                        > 0.5 * Math.Min(letzter.Unten - letzter.Oben, bereich.Unten - bereich.Oben))
                {
                    bereiche[^1] = new Bereich(letzter.Seite,
                        Math.Min(letzter.Links, bereich.Links), Math.Min(letzter.Oben, bereich.Oben),
                        Math.Max(letzter.Rechts, bereich.Rechts), Math.Max(letzter.Unten, bereich.Unten));
                    continue;
                }
            }
            bereiche.Add(bereich);
        }
        return bereiche;
    }

    /// <summary>Das Wort, an das ein Zeigen auf einer Seite am dichtesten heranreicht, wobei die Nähe an
    /// der Höhe der Zeile gemessen wird, damit das Wort dieser Zeile vor dem einer benachbarten gilt; `null`
    /// wo man daneben zeigt.</summary>
    public Wortstelle? WortAn(int seite, double x, double y)
    {
        Wortstelle? treffer = null;
        double bester = double.MaxValue;
        foreach (var wort in Woerter)
        {
            if (wort.Seite != seite) continue;
            var zeile = wort.Unten - wort.Oben;
            // The gap outside the box on each axis, or 0 when the point lies within the box's span
            // on that axis.
            var seitlich = x < wort.Links ? wort.Links - x : x > wort.Rechts ? x - wort.Rechts : 0;
            var hoch = y < wort.Oben ? wort.Oben - y : y > wort.Unten ? y - wort.Unten : 0;
            // The allowed distance grows with the word's height; for example, a height of 0.02
            // allows 0.012 to the side and 0.008 above or below.
            if (seitlich > zeile * 0.6 || hoch > zeile * 0.4) continue;
            var abstand = seitlich + hoch;
            // With equal distance, such as 0 for a point inside two overlapping boxes, the earlier
            // word is kept.
            if (abstand >= bester) continue;
            bester = abstand;
            treffer = wort;
        }
        return treffer;
    }

    /// <summary>Der Text aus der Lage bestimmter Wörter, Seite für Seite; eine Seite ohne Text aus Wörtern
    /// trägt ihren Ersatztext bei. Liefert auch die Stelle des Textes, an der jedes Wort steht.</summary>
    public static Belegtext Aus(IEnumerable<Seitenwoerter> seiten)
    {
        var text = new System.Text.StringBuilder();
        var woerter = new List<Wortstelle>();
        var seite = 0;
        foreach (var s in seiten)
        {
            // Each page after the first starts on a new line, even when the page adds no text.
            if (seite > 0) text.Append('\n');
            var (stueck, stellen) = Textlayout.Setze(s.Woerter);
            // Such a page adds only its fallback text, or nothing, and no word positions, so
            // nothing on that page can be highlighted.
            if (string.IsNullOrWhiteSpace(stueck))
            {
                text.Append(s.Ersatztext ?? "");
            }
            else
            {
                // Positions from Setze count from the start of this page's text, so the offset of
                // the page within the whole text is added.
                var anfang = text.Length;
                // A tiny minimum avoids dividing by a zero page size; the clamped result keeps
                // every coordinate between 0 and 1.
                var breite = Math.Max(s.Breite, 1e-9);
                var hoehe = Math.Max(s.Hoehe, 1e-9);
                foreach (var (stelle, wort) in stellen)
                    woerter.Add(new Wortstelle(anfang + stelle, wort.Text.Length, seite,
                        Math.Clamp(wort.Links / breite, 0, 1), Math.Clamp(wort.Oben / hoehe, 0, 1),
                        Math.Clamp(wort.Rechts / breite, 0, 1), Math.Clamp(wort.Unten / hoehe, 0, 1)));
                text.Append(stueck);
            }
            seite++;
        }
        return new Belegtext(text.ToString(), woerter);
    }
}
