// Stand-in for QuestPDF (not served by this machine's package registry): the layout tree behind
// the fluent calls. Each element measures itself and draws onto a PDFsharp XGraphics.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elemente;

/// <summary>Zustand beim Messen und Zeichnen: Zeichenfläche, geerbter Textstil, Seitenzähler.</summary>
internal sealed record Kontext(XGraphics G, TextStyle Stil, int Seite, int Seiten, bool Wiederholt);

/// <summary>Ein Stück Inhalt, das nicht über eine Seitengrenze geteilt wird.</summary>
internal sealed class Block
{
    public required double Hoehe { get; init; }
    public required Action<Kontext, double> Zeichne { get; init; }
    /// <summary>Tabellenkopf, der auf jeder Folgeseite vor diesem Block wiederholt wird.</summary>
    public Block? Kopf { get; init; }
    /// <summary>Reiner Leerraum; entfällt am Anfang einer Folgeseite.</summary>
    public bool Leer { get; init; }
}

/// <summary>Grundform aller Layoutelemente.</summary>
internal abstract class Element
{
    public abstract XSize Messe(Kontext k, double breite, double hoehe);
    public abstract void Zeichne(Kontext k, XRect r);

    /// <summary>Zerlegt das Element für den Seitenumbruch; ohne Überschreibung bleibt es ganz.</summary>
    public virtual IEnumerable<Block> Bloecke(Kontext k, double x, double breite)
    {
        var h = Messe(k, breite, double.PositiveInfinity).Height;
        yield return new Block { Hoehe = h, Zeichne = (kz, y) => Zeichne(kz, new XRect(x, y, breite, h)) };
    }

    internal static double Punkt(float wert, Unit einheit) => einheit == Unit.Millimetre ? wert / 25.4 * 72 : wert;

    internal static XColor Farbe(string hex)
    {
        var h = hex.TrimStart('#');
        return h.Length == 6 && int.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)
            ? XColor.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF)
            : XColors.Black;
    }
}

/// <summary>Platz für ein Kindelement; leer misst er null.</summary>
internal class Platz : Element, ITableCellContainer
{
    public Element? Kind { get; set; }
    /// <summary>Das Element, dessen Inhalt dieser Platz ist (für BorderColor u. ä.).</summary>
    public Element? Besitzer { get; init; }

    public T Setze<T>(T kind) where T : Element
    {
        Kind = kind;
        return kind;
    }

    public override XSize Messe(Kontext k, double breite, double hoehe)
        => Kind?.Messe(k, breite, hoehe) ?? new XSize(0, 0);

    public override void Zeichne(Kontext k, XRect r) => Kind?.Zeichne(k, r);

    public override IEnumerable<Block> Bloecke(Kontext k, double x, double breite)
        => Kind?.Bloecke(k, x, breite) ?? [];
}

/// <summary>Element mit genau einem Inhalt.</summary>
internal abstract class Huelle : Element
{
    public Platz Inhalt { get; }
    protected Huelle() => Inhalt = new Platz { Besitzer = this };
}

internal sealed class Abstand : Huelle
{
    public double Oben, Unten, Links, Rechts;

    public override XSize Messe(Kontext k, double breite, double hoehe)
    {
        var s = Inhalt.Messe(k, Math.Max(0, breite - Links - Rechts), Math.Max(0, hoehe - Oben - Unten));
        return new XSize(s.Width + Links + Rechts, s.Height + Oben + Unten);
    }

    public override void Zeichne(Kontext k, XRect r)
        => Inhalt.Zeichne(k, new XRect(r.X + Links, r.Y + Oben, Math.Max(0, r.Width - Links - Rechts), Math.Max(0, r.Height - Oben - Unten)));

    public override IEnumerable<Block> Bloecke(Kontext k, double x, double breite)
    {
        if (Oben > 0) yield return new Block { Hoehe = Oben, Zeichne = (_, _) => { }, Leer = true };
        foreach (var b in Inhalt.Bloecke(k, x + Links, Math.Max(0, breite - Links - Rechts))) yield return b;
        if (Unten > 0) yield return new Block { Hoehe = Unten, Zeichne = (_, _) => { }, Leer = true };
    }
}

internal sealed class Rahmen : Huelle
{
    public double Oben, Unten, Links, Rechts;
    public string Farbe { get; set; } = "#000000";

    public override XSize Messe(Kontext k, double breite, double hoehe) => Inhalt.Messe(k, breite, hoehe);

    public override void Zeichne(Kontext k, XRect r)
    {
        Inhalt.Zeichne(k, r);
        void Linie(double w, double x1, double y1, double x2, double y2)
        {
            if (w > 0) k.G.DrawLine(new XPen(Farbe(this.Farbe), w), x1, y1, x2, y2);
        }
        Linie(Oben, r.Left, r.Top, r.Right, r.Top);
        Linie(Unten, r.Left, r.Bottom, r.Right, r.Bottom);
        Linie(Links, r.Left, r.Top, r.Left, r.Bottom);
        Linie(Rechts, r.Right, r.Top, r.Right, r.Bottom);
    }
}

internal sealed class Hintergrund(string farbe) : Huelle
{
    public override XSize Messe(Kontext k, double breite, double hoehe) => Inhalt.Messe(k, breite, hoehe);

    public override void Zeichne(Kontext k, XRect r)
    {
        k.G.DrawRectangle(new XSolidBrush(Farbe(farbe)), r);
        Inhalt.Zeichne(k, r);
    }
}

internal enum Richtung { Links, Mitte, Rechts, Oben, Unten }

internal sealed class Ausrichtung(Richtung richtung) : Huelle
{
    private bool Waagerecht => !Senkrecht && richtung is Richtung.Links or Richtung.Rechts or Richtung.Mitte;
    public bool Senkrecht { get; init; }

    public override XSize Messe(Kontext k, double breite, double hoehe) => Inhalt.Messe(k, breite, hoehe);

    public override void Zeichne(Kontext k, XRect r)
    {
        var s = Inhalt.Messe(k, r.Width, r.Height);
        if (Waagerecht)
        {
            var w = Math.Min(s.Width, r.Width);
            var x = richtung switch { Richtung.Rechts => r.Right - w, Richtung.Mitte => r.X + (r.Width - w) / 2, _ => r.X };
            Inhalt.Zeichne(k, new XRect(x, r.Y, w, r.Height));
        }
        else
        {
            var h = Math.Min(s.Height, r.Height);
            var y = richtung switch { Richtung.Unten => r.Bottom - h, Richtung.Mitte => r.Y + (r.Height - h) / 2, _ => r.Y };
            Inhalt.Zeichne(k, new XRect(r.X, y, r.Width, h));
        }
    }
}

/// <summary>Feste Breite und/oder Höhe.</summary>
internal sealed class Groesse : Huelle
{
    public double? Breite, Hoehe;

    public override XSize Messe(Kontext k, double breite, double hoehe)
    {
        var s = Inhalt.Messe(k, Breite ?? breite, Hoehe ?? hoehe);
        return new XSize(Breite ?? s.Width, Hoehe ?? s.Height);
    }

    public override void Zeichne(Kontext k, XRect r)
        => Inhalt.Zeichne(k, new XRect(r.X, r.Y, Breite ?? r.Width, Hoehe ?? r.Height));
}

/// <summary>Setzt den geerbten Textstil für den Inhalt.</summary>
internal sealed class Stil(Func<TextStyle, TextStyle> aenderung) : Huelle
{
    private Kontext Mit(Kontext k) => k with { Stil = k.Stil.Mit(aenderung(TextStyle.Default)) };

    public override XSize Messe(Kontext k, double breite, double hoehe) => Inhalt.Messe(Mit(k), breite, hoehe);
    public override void Zeichne(Kontext k, XRect r) => Inhalt.Zeichne(Mit(k), r);

    public override IEnumerable<Block> Bloecke(Kontext k, double x, double breite)
        => Inhalt.Bloecke(Mit(k), x, breite).Select(b => new Block
        {
            Hoehe = b.Hoehe, Kopf = b.Kopf, Leer = b.Leer, Zeichne = (kz, y) => b.Zeichne(Mit(kz), y)
        });
}

/// <summary>Wird nicht über Seiten geteilt.</summary>
internal sealed class Ganz : Huelle
{
    public override XSize Messe(Kontext k, double breite, double hoehe) => Inhalt.Messe(k, breite, hoehe);
    public override void Zeichne(Kontext k, XRect r) => Inhalt.Zeichne(k, r);
}

/// <summary>Sichtbarkeit in Kopf/Fuß: nur beim ersten (ShowOnce) oder nicht beim ersten Auftreten (SkipOnce).</summary>
internal sealed class Einmal(bool nurErstes) : Huelle
{
    private bool Sichtbar(Kontext k) => nurErstes ? !k.Wiederholt : k.Wiederholt;

    public override XSize Messe(Kontext k, double breite, double hoehe)
        => Sichtbar(k) ? Inhalt.Messe(k, breite, hoehe) : new XSize(0, 0);

    public override void Zeichne(Kontext k, XRect r)
    {
        if (Sichtbar(k)) Inhalt.Zeichne(k, r);
    }

    public override IEnumerable<Block> Bloecke(Kontext k, double x, double breite)
        => Sichtbar(k) ? Inhalt.Bloecke(k, x, breite) : [];
}

internal sealed class Ebenen : Element
{
    public List<(Platz Platz, bool Haupt)> Liste { get; } = [];

    public override XSize Messe(Kontext k, double breite, double hoehe)
        => Liste.FirstOrDefault(l => l.Haupt).Platz?.Messe(k, breite, hoehe) ?? new XSize(0, 0);

    public override void Zeichne(Kontext k, XRect r)
    {
        foreach (var (platz, _) in Liste) platz.Zeichne(k, r);
    }
}

internal sealed class Linie(double staerke) : Element
{
    public string Farbe { get; set; } = "#000000";

    public override XSize Messe(Kontext k, double breite, double hoehe) => new(breite, staerke);

    public override void Zeichne(Kontext k, XRect r)
        => k.G.DrawLine(new XPen(Farbe(Farbe), staerke), r.X, r.Y + staerke / 2, r.Right, r.Y + staerke / 2);
}

internal sealed class Bild(Image bild) : Element
{
    public bool Flaeche { get; set; }

    private XSize Groesse(double breite, double hoehe)
    {
        var verhaeltnis = (double)bild.PixelHoehe / bild.PixelBreite;
        var w = breite;
        var h = w * verhaeltnis;
        if (Flaeche && !double.IsInfinity(hoehe) && h > hoehe)
        {
            h = hoehe;
            w = h / verhaeltnis;
        }
        return new XSize(w, h);
    }

    public override XSize Messe(Kontext k, double breite, double hoehe) => Groesse(breite, hoehe);

    public override void Zeichne(Kontext k, XRect r)
    {
        var s = Groesse(r.Width, r.Height);
        using var x = XImage.FromStream(new MemoryStream(bild.Daten, false));
        k.G.DrawImage(x, r.X, r.Y, s.Width, s.Height);
    }
}

internal sealed class Spalte : Element
{
    public double Zwischenraum { get; set; }
    public List<Platz> Eintraege { get; } = [];

    public override XSize Messe(Kontext k, double breite, double hoehe)
    {
        double w = 0, h = 0;
        var erstes = true;
        foreach (var e in Eintraege)
        {
            var s = e.Messe(k, breite, double.PositiveInfinity);
            if (e.Kind is null && s.Height == 0) continue;
            if (!erstes) h += Zwischenraum;
            erstes = false;
            w = Math.Max(w, s.Width);
            h += s.Height;
        }
        return new XSize(w, h);
    }

    public override void Zeichne(Kontext k, XRect r)
    {
        var y = r.Y;
        var erstes = true;
        foreach (var e in Eintraege)
        {
            var s = e.Messe(k, r.Width, double.PositiveInfinity);
            if (e.Kind is null && s.Height == 0) continue;
            if (!erstes) y += Zwischenraum;
            erstes = false;
            e.Zeichne(k, new XRect(r.X, y, r.Width, s.Height));
            y += s.Height;
        }
    }

    public override IEnumerable<Block> Bloecke(Kontext k, double x, double breite)
    {
        var erstes = true;
        foreach (var e in Eintraege)
        {
            var bloecke = e.Bloecke(k, x, breite).ToList();
            if (bloecke.Count == 0) continue;
            if (!erstes && Zwischenraum > 0) yield return new Block { Hoehe = Zwischenraum, Zeichne = (_, _) => { }, Leer = true };
            erstes = false;
            foreach (var b in bloecke) yield return b;
        }
    }
}

internal enum Art { Fest, Anteil, Auto }

internal sealed class Zeile : Element
{
    public List<(Art Art, double Wert, Platz Platz)> Eintraege { get; } = [];

    private List<double> Breiten(Kontext k, double breite)
    {
        var breiten = new double[Eintraege.Count];
        var rest = breite;
        for (var i = 0; i < Eintraege.Count; i++)
        {
            var (art, wert, platz) = Eintraege[i];
            if (art == Art.Fest) breiten[i] = wert;
            else if (art == Art.Auto) breiten[i] = platz.Messe(k, Math.Max(0, rest), double.PositiveInfinity).Width;
            rest -= breiten[i];
        }
        var anteile = Eintraege.Where(e => e.Art == Art.Anteil).Sum(e => e.Wert);
        for (var i = 0; i < Eintraege.Count; i++)
            if (Eintraege[i].Art == Art.Anteil)
                breiten[i] = anteile > 0 ? Math.Max(0, rest) * Eintraege[i].Wert / anteile : 0;
        return [.. breiten];
    }

    public override XSize Messe(Kontext k, double breite, double hoehe)
    {
        var breiten = Breiten(k, breite);
        var h = Eintraege.Select((e, i) => e.Platz.Messe(k, breiten[i], hoehe).Height).DefaultIfEmpty(0).Max();
        var w = Eintraege.Any(e => e.Art == Art.Anteil) ? breite : breiten.Sum();
        return new XSize(w, h);
    }

    public override void Zeichne(Kontext k, XRect r)
    {
        var breiten = Breiten(k, r.Width);
        var x = r.X;
        for (var i = 0; i < Eintraege.Count; i++)
        {
            Eintraege[i].Platz.Zeichne(k, new XRect(x, r.Y, breiten[i], r.Height));
            x += breiten[i];
        }
    }
}

internal sealed class Tabelle : Element
{
    public List<(bool Fest, double Wert)> Spalten { get; } = [];
    public List<(Platz Platz, int Spanne)> Kopfzellen { get; } = [];
    public List<(Platz Platz, int Spanne)> Zellen { get; } = [];

    /// <summary>Legt die Zellen zeilenweise in das Spaltenraster.</summary>
    private List<List<(Platz Platz, int Spalte, int Spanne)>> Zeilen(List<(Platz Platz, int Spanne)> zellen)
    {
        var zeilen = new List<List<(Platz, int, int)>>();
        var aktuell = new List<(Platz, int, int)>();
        var spalte = 0;
        var anzahl = Math.Max(1, Spalten.Count);
        foreach (var (platz, spanne) in zellen)
        {
            var s = Math.Min(Math.Max(1, spanne), anzahl);
            if (spalte + s > anzahl)
            {
                zeilen.Add(aktuell);
                aktuell = [];
                spalte = 0;
            }
            aktuell.Add((platz, spalte, s));
            spalte += s;
        }
        if (aktuell.Count > 0) zeilen.Add(aktuell);
        return zeilen;
    }

    private double[] Breiten(double breite)
    {
        var fest = Spalten.Where(s => s.Fest).Sum(s => s.Wert);
        var anteile = Spalten.Where(s => !s.Fest).Sum(s => s.Wert);
        var rest = Math.Max(0, breite - fest);
        return [.. Spalten.Select(s => s.Fest ? s.Wert : anteile > 0 ? rest * s.Wert / anteile : 0)];
    }

    private sealed record Tabellenzeile(double Hoehe, List<(Platz Platz, double X, double Breite)> Zellen);

    private List<Tabellenzeile> Ordne(Kontext k, List<(Platz, int)> zellen, double breite)
    {
        var breiten = Breiten(breite);
        var ergebnis = new List<Tabellenzeile>();
        foreach (var zeile in Zeilen(zellen))
        {
            var liste = zeile.Select(z => (z.Platz, breiten.Take(z.Spalte).Sum(), breiten.Skip(z.Spalte).Take(z.Spanne).Sum())).ToList();
            var h = liste.Select(z => z.Platz.Messe(k, z.Item3, double.PositiveInfinity).Height).DefaultIfEmpty(0).Max();
            ergebnis.Add(new Tabellenzeile(h, liste));
        }
        return ergebnis;
    }

    private static void ZeichneZeile(Kontext k, Tabellenzeile z, double x, double y)
    {
        foreach (var (platz, zx, w) in z.Zellen)
            platz.Zeichne(k, new XRect(x + zx, y, w, z.Hoehe));
    }

    public override XSize Messe(Kontext k, double breite, double hoehe)
        => new(breite, Ordne(k, Kopfzellen, breite).Concat(Ordne(k, Zellen, breite)).Sum(z => z.Hoehe));

    public override void Zeichne(Kontext k, XRect r)
    {
        var y = r.Y;
        foreach (var z in Ordne(k, Kopfzellen, r.Width).Concat(Ordne(k, Zellen, r.Width)))
        {
            ZeichneZeile(k, z, r.X, y);
            y += z.Hoehe;
        }
    }

    public override IEnumerable<Block> Bloecke(Kontext k, double x, double breite)
    {
        var kopfzeilen = Ordne(k, Kopfzellen, breite);
        Block? kopf = kopfzeilen.Count == 0 ? null : new Block
        {
            Hoehe = kopfzeilen.Sum(z => z.Hoehe),
            Zeichne = (kz, y) =>
            {
                foreach (var z in kopfzeilen)
                {
                    ZeichneZeile(kz, z, x, y);
                    y += z.Hoehe;
                }
            }
        };
        if (kopf is not null) yield return kopf;
        foreach (var z in Ordne(k, Zellen, breite))
            yield return new Block { Hoehe = z.Hoehe, Kopf = kopf, Zeichne = (kz, y) => ZeichneZeile(kz, z, x, y) };
    }
}
