// Stand-in for QuestPDF (not served by this machine's package registry): text blocks with
// styled spans, wrapped into lines and drawn with PDFsharp fonts.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elemente;

internal enum Spanart { Text, Seite, Seiten }

internal sealed class Spanne(Spanart art, string text)
{
    public Spanart Art => art;
    public string Inhalt => text;
    public TextStyle Stil { get; set; } = TextStyle.Default;
}

/// <summary>Ein Textblock aus Spannen mit eigenem Stil; bricht an Leerzeichen um.</summary>
internal sealed class Textblock : Element
{
    public List<Spanne> Spannen { get; } = [];
    public TextStyle Grundstil { get; set; } = TextStyle.Default;

    private sealed record Stueck(string Text, XFont Schrift, XColor Farbe, double Breite, double Zeilenhoehe, bool Leer);

    private sealed record Textzeile(List<Stueck> Stuecke, double Breite, double Hoehe);

    internal static XFont Schrift(TextStyle s)
    {
        Schriften.Einrichten();
        // Every style here resolves to the one family that Schriften supplies, chosen only by size
        // and bold, while QuestPDF honours the font family and italic setting a TextStyle can
        // carry.
        return new XFont(Schriften.Familie, s.Groesse ?? 12, s.Fett == true ? XFontStyleEx.Bold : XFontStyleEx.Regular);
    }

    private IEnumerable<Stueck> Stuecke(Kontext k)
    {
        foreach (var sp in Spannen)
        {
            var stil = k.Stil.Mit(Grundstil).Mit(sp.Stil);
            var schrift = Schrift(stil);
            var farbe = Farbe(stil.Farbe ?? "#000000");
            var zh = (stil.Groesse ?? 12) * (stil.Zeilenhoehe ?? 1.2f);
            // When the total page count is not known (zero or less), this stub prints the fixed
            // text 99 for it, whereas QuestPDF prints the document's actual number of pages.
            var text = sp.Art switch
            {
                Spanart.Seite => k.Seite.ToString(),
                Spanart.Seiten => k.Seiten > 0 ? k.Seiten.ToString() : "99",
                _ => sp.Inhalt
            };
            // Wörter und Leerräume getrennt, damit an Leerzeichen umbrochen werden kann.
            foreach (var teil in System.Text.RegularExpressions.Regex.Split(text, @"(\s+)"))
            {
                if (teil.Length == 0) continue;
                var leer = string.IsNullOrWhiteSpace(teil);
                var t = leer ? " " : teil;
                yield return new Stueck(t, schrift, farbe, k.G.MeasureString(t, schrift).Width, zh, leer);
            }
        }
    }

    private List<Textzeile> Zeilen(Kontext k, double breite)
    {
        var zeilen = new List<Textzeile>();
        var aktuell = new List<Stueck>();
        double w = 0;
        void Schliesse(double standard)
        {
            while (aktuell.Count > 0 && aktuell[^1].Leer)
            {
                w -= aktuell[^1].Breite;
                aktuell.RemoveAt(aktuell.Count - 1);
            }
            zeilen.Add(new Textzeile(aktuell, w, aktuell.Select(s => s.Zeilenhoehe).DefaultIfEmpty(standard).Max()));
            aktuell = [];
            w = 0;
        }
        var standardhoehe = (k.Stil.Mit(Grundstil).Groesse ?? 12) * (k.Stil.Mit(Grundstil).Zeilenhoehe ?? 1.2f);
        foreach (var s in Stuecke(k))
        {
            if (s.Leer && aktuell.Count == 0 && zeilen.Count > 0) continue;
            if (!s.Leer && w + s.Breite > breite + 0.01 && aktuell.Count > 0)
                Schliesse(standardhoehe);
            aktuell.Add(s);
            w += s.Breite;
        }
        Schliesse(standardhoehe);
        return zeilen;
    }

    public override XSize Messe(Kontext k, double breite, double hoehe)
    {
        var zeilen = Zeilen(k, breite);
        return new XSize(zeilen.Max(z => z.Breite), zeilen.Sum(z => z.Hoehe));
    }

    public override void Zeichne(Kontext k, XRect r)
    {
        var y = r.Y;
        foreach (var z in Zeilen(k, r.Width))
        {
            var x = r.X;
            foreach (var s in z.Stuecke)
            {
                if (!s.Leer)
                {
                    // Die Schrift sitzt mittig in der Zeilenhöhe.
                    var versatz = (z.Hoehe - s.Schrift.GetHeight()) / 2;
                    k.G.DrawString(s.Text, s.Schrift, new XSolidBrush(s.Farbe), x, y + versatz, XStringFormats.TopLeft);
                }
                x += s.Breite;
            }
            y += z.Hoehe;
        }
    }
}
