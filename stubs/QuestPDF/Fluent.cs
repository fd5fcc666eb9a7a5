// Stand-in for QuestPDF (not served by this machine's package registry): the fluent calls build
// a layout tree that is measured, paginated and drawn with PDFsharp.
using QuestPDF.Elemente;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Spalte: Einträge untereinander.</summary>
public sealed class ColumnDescriptor
{
    internal Spalte Spalte { get; } = new();

    public void Spacing(float wert, Unit einheit = Unit.Point) => Spalte.Zwischenraum = Element.Punkt(wert, einheit);

    public IContainer Item()
    {
        var platz = new Platz { Besitzer = Spalte };
        Spalte.Eintraege.Add(platz);
        return platz;
    }
}

/// <summary>Zeile: Einträge nebeneinander.</summary>
public sealed class RowDescriptor
{
    internal Zeile Zeile { get; } = new();

    private IContainer Neu(Art art, double wert)
    {
        var platz = new Platz { Besitzer = Zeile };
        Zeile.Eintraege.Add((art, wert, platz));
        return platz;
    }

    public IContainer RelativeItem(float anteil = 1) => Neu(Art.Anteil, anteil);
    public IContainer ConstantItem(float breite, Unit einheit = Unit.Point) => Neu(Art.Fest, Element.Punkt(breite, einheit));
    public IContainer AutoItem() => Neu(Art.Auto, 0);
}

/// <summary>Spaltendefinition einer Tabelle.</summary>
public sealed class TableColumnsDefinitionDescriptor
{
    internal Tabelle Tabelle { get; init; } = null!;

    public void ConstantColumn(float breite, Unit einheit = Unit.Point) => Tabelle.Spalten.Add((true, Element.Punkt(breite, einheit)));
    public void RelativeColumn(float anteil = 1) => Tabelle.Spalten.Add((false, anteil));
}

/// <summary>Kopfzeilen einer Tabelle; sie werden auf jeder Folgeseite wiederholt.</summary>
public sealed class TableCellDescriptor
{
    internal Tabelle Tabelle { get; init; } = null!;

    public ITableCellContainer Cell()
    {
        var zelle = new Zelle { Besitzer = Tabelle };
        Tabelle.Kopfzellen.Add((zelle, 1));
        zelle.Liste = Tabelle.Kopfzellen;
        return zelle;
    }
}

/// <summary>Tabelle mit Spaltenraster; Zellen füllen es zeilenweise.</summary>
public sealed class TableDescriptor
{
    internal Tabelle Tabelle { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new() { Tabelle = Tabelle });
    public void Header(Action<TableCellDescriptor> handler) => handler(new() { Tabelle = Tabelle });

    public ITableCellContainer Cell()
    {
        var zelle = new Zelle { Besitzer = Tabelle };
        Tabelle.Zellen.Add((zelle, 1));
        zelle.Liste = Tabelle.Zellen;
        return zelle;
    }
}

/// <summary>Ebenen übereinander; die Hauptebene bestimmt die Größe.</summary>
public sealed class LayersDescriptor
{
    internal Ebenen Ebenen { get; } = new();

    private IContainer Neu(bool haupt)
    {
        var platz = new Platz { Besitzer = Ebenen };
        Ebenen.Liste.Add((platz, haupt));
        return platz;
    }

    public IContainer PrimaryLayer() => Neu(true);
    public IContainer Layer() => Neu(false);
}

/// <summary>Eine Textspanne; die Stilmethoden wirken auf sie.</summary>
public class TextSpanDescriptor
{
    internal Spanne Spanne { get; }
    internal TextSpanDescriptor(Spanne spanne) => Spanne = spanne;
}

/// <summary>Der Text eines Text(string)-Aufrufs.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal TextBlockDescriptor(Spanne spanne) : base(spanne)
    {
    }
}

/// <summary>Seitenzahl oder Seitenanzahl innerhalb eines Textes.</summary>
public sealed class TextPageNumberDescriptor : TextSpanDescriptor
{
    internal TextPageNumberDescriptor(Spanne spanne) : base(spanne)
    {
    }
}

/// <summary>Text aus mehreren Spannen.</summary>
public sealed class TextDescriptor
{
    internal Textblock Block { get; } = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> stil) => Block.Grundstil = stil(TextStyle.Default);

    private Spanne Neu(Spanart art, string text)
    {
        var s = new Spanne(art, text);
        Block.Spannen.Add(s);
        return s;
    }

    public TextSpanDescriptor Span(string? text) => new(Neu(Spanart.Text, text ?? ""));
    public TextPageNumberDescriptor CurrentPageNumber() => new(Neu(Spanart.Seite, ""));
    public TextPageNumberDescriptor TotalPages() => new(Neu(Spanart.Seiten, ""));
}

/// <summary>Ein gezeichnetes Bild.</summary>
public sealed class ImageDescriptor
{
    internal Bild Bild { get; }
    internal ImageDescriptor(Bild bild) => Bild = bild;

    /// <summary>Skaliert das Bild so, dass es ganz in Breite und Höhe passt.</summary>
    public ImageDescriptor FitArea()
    {
        Bild.Flaeche = true;
        return this;
    }
}

/// <summary>Eine waagerechte Linie.</summary>
public sealed class LineDescriptor
{
    internal Linie Linie { get; }
    internal LineDescriptor(Linie linie) => Linie = linie;

    public LineDescriptor LineColor(string farbe)
    {
        Linie.Farbe = farbe;
        return this;
    }
}

/// <summary>Tabellenzelle mit Spaltenspanne.</summary>
internal sealed class Zelle : Platz
{
    public List<(Platz Platz, int Spanne)> Liste { get; set; } = null!;
}

/// <summary>Stilmethoden für Textspannen.</summary>
public static class TextSpanExtensions
{
    private static T Stil<T>(T d, Func<TextStyle, TextStyle> f) where T : TextSpanDescriptor
    {
        d.Spanne.Stil = f(d.Spanne.Stil);
        return d;
    }

    public static T FontSize<T>(this T d, float groesse) where T : TextSpanDescriptor => Stil(d, s => s.FontSize(groesse));
    public static T FontColor<T>(this T d, string farbe) where T : TextSpanDescriptor => Stil(d, s => s.FontColor(farbe));
    /// <summary>
    /// In this stub SemiBold sets the same bold flag as Bold, so both look the same, while QuestPDF
    /// gives semibold (weight 600) and bold (weight 700) different font weights.
    /// </summary>
    public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Stil(d, s => s.SemiBold());
    public static T Bold<T>(this T d) where T : TextSpanDescriptor => Stil(d, s => s.Bold());
    public static T LineHeight<T>(this T d, float faktor) where T : TextSpanDescriptor => Stil(d, s => s.LineHeight(faktor));
}

/// <summary>Die Aufrufe an einem Container: jeder setzt ein Element ein und gibt dessen Inhalt zurück.</summary>
public static class ContainerExtensions
{
    private static Platz P(IContainer c) => (Platz)c;

    private static IContainer Einsetzen(IContainer c, Huelle h)
    {
        P(c).Setze(h);
        return h.Inhalt;
    }

    private static IContainer MitAbstand(IContainer c, double oben, double unten, double links, double rechts)
        => Einsetzen(c, new Elemente.Abstand { Oben = oben, Unten = unten, Links = links, Rechts = rechts });

    public static IContainer Padding(this IContainer c, float w, Unit e = Unit.Point) { var p = Elemente.Element.Punkt(w, e); return MitAbstand(c, p, p, p, p); }
    public static IContainer PaddingTop(this IContainer c, float w, Unit e = Unit.Point) => MitAbstand(c, Elemente.Element.Punkt(w, e), 0, 0, 0);
    public static IContainer PaddingBottom(this IContainer c, float w, Unit e = Unit.Point) => MitAbstand(c, 0, Elemente.Element.Punkt(w, e), 0, 0);
    public static IContainer PaddingLeft(this IContainer c, float w, Unit e = Unit.Point) => MitAbstand(c, 0, 0, Elemente.Element.Punkt(w, e), 0);
    public static IContainer PaddingRight(this IContainer c, float w, Unit e = Unit.Point) => MitAbstand(c, 0, 0, 0, Elemente.Element.Punkt(w, e));
    public static IContainer PaddingVertical(this IContainer c, float w, Unit e = Unit.Point) { var p = Elemente.Element.Punkt(w, e); return MitAbstand(c, p, p, 0, 0); }
    public static IContainer PaddingHorizontal(this IContainer c, float w, Unit e = Unit.Point) { var p = Elemente.Element.Punkt(w, e); return MitAbstand(c, 0, 0, p, p); }

    private static IContainer MitRahmen(IContainer c, double oben, double unten, double links, double rechts)
        => Einsetzen(c, new Elemente.Rahmen { Oben = oben, Unten = unten, Links = links, Rechts = rechts });

    public static IContainer Border(this IContainer c, float w) => MitRahmen(c, w, w, w, w);
    public static IContainer BorderTop(this IContainer c, float w) => MitRahmen(c, w, 0, 0, 0);
    public static IContainer BorderBottom(this IContainer c, float w) => MitRahmen(c, 0, w, 0, 0);

    /// <summary>Färbt den unmittelbar davor gesetzten Rahmen.</summary>
    public static IContainer BorderColor(this IContainer c, string farbe)
    {
        // In this stub the colour takes effect only when BorderColor is called directly on the
        // container that Border, BorderTop or BorderBottom returned, because only then is that
        // container's owner the frame element; anywhere else the colour is silently dropped. In
        // QuestPDF the order of Border and BorderColor does not matter, since either call creates
        // or updates the border element.
        if (P(c).Besitzer is Elemente.Rahmen r) r.Farbe = farbe;
        return c;
    }

    public static IContainer Background(this IContainer c, string farbe) => Einsetzen(c, new Hintergrund(farbe));

    public static IContainer AlignLeft(this IContainer c) => Einsetzen(c, new Ausrichtung(Richtung.Links));
    public static IContainer AlignRight(this IContainer c) => Einsetzen(c, new Ausrichtung(Richtung.Rechts));
    public static IContainer AlignCenter(this IContainer c) => Einsetzen(c, new Ausrichtung(Richtung.Mitte));
    public static IContainer AlignMiddle(this IContainer c) => Einsetzen(c, new Ausrichtung(Richtung.Mitte) { Senkrecht = true });
    public static IContainer AlignBottom(this IContainer c) => Einsetzen(c, new Ausrichtung(Richtung.Unten) { Senkrecht = true });

    public static IContainer Width(this IContainer c, float w, Unit e = Unit.Point) => Einsetzen(c, new Groesse { Breite = Elemente.Element.Punkt(w, e) });
    public static IContainer Height(this IContainer c, float h, Unit e = Unit.Point) => Einsetzen(c, new Groesse { Hoehe = Elemente.Element.Punkt(h, e) });

    public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> stil) => Einsetzen(c, new Stil(stil));

    public static IContainer ShowEntire(this IContainer c) => Einsetzen(c, new Ganz());
    public static IContainer ShowOnce(this IContainer c) => Einsetzen(c, new Einmal(true));
    public static IContainer SkipOnce(this IContainer c) => Einsetzen(c, new Einmal(false));

    /// <summary>Lässt die Zelle <paramref name="spalten"/> Spalten überspannen.</summary>
    public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint spalten)
    {
        var zelle = (Zelle)c;
        var i = zelle.Liste.FindIndex(z => ReferenceEquals(z.Platz, zelle));
        zelle.Liste[i] = (zelle, (int)spalten);
        return zelle;
    }

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        P(c).Setze(d.Spalte);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        P(c).Setze(d.Zeile);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        P(c).Setze(d.Tabelle);
    }

    public static void Layers(this IContainer c, Action<LayersDescriptor> handler)
    {
        var d = new LayersDescriptor();
        handler(d);
        P(c).Setze(d.Ebenen);
    }

    public static TextBlockDescriptor Text(this IContainer c, string? text)
    {
        var block = P(c).Setze(new Textblock());
        var spanne = new Spanne(Spanart.Text, text ?? "");
        block.Spannen.Add(spanne);
        return new TextBlockDescriptor(spanne);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var d = new TextDescriptor();
        handler(d);
        P(c).Setze(d.Block);
    }

    public static ImageDescriptor Image(this IContainer c, Image bild) => new(P(c).Setze(new Bild(bild)));
    public static ImageDescriptor Image(this IContainer c, byte[] daten) => c.Image(Infrastructure.Image.FromBinaryData(daten));

    public static LineDescriptor LineHorizontal(this IContainer c, float staerke, Unit e = Unit.Point)
        => new(P(c).Setze(new Linie(Elemente.Element.Punkt(staerke, e))));
}
