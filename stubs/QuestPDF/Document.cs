// Stand-in for QuestPDF (not served by this machine's package registry): documents and page
// sections; GeneratePdf paginates the layout and draws every page with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Elemente;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Ein Seitenabschnitt: Größe, Ränder, Grundstil, Hintergrund, Kopf, Inhalt und Fuß.</summary>
public sealed class PageDescriptor
{
    internal PageSize Groesse { get; private set; } = Helpers.PageSizes.A4;
    internal double Oben, Unten, Links, Rechts;
    internal TextStyle Stil { get; private set; } = TextStyle.Default;
    internal Platz Hintergrund { get; } = new();
    internal Platz Kopf { get; } = new();
    internal Platz Inhalt { get; } = new();
    internal Platz Fuss { get; } = new();

    public void Size(PageSize groesse) => Groesse = groesse;

    public void Margin(float wert, Unit einheit = Unit.Point)
    {
        var p = Element.Punkt(wert, einheit);
        Oben = Unten = Links = Rechts = p;
    }

    public void MarginTop(float wert, Unit einheit = Unit.Point) => Oben = Element.Punkt(wert, einheit);
    public void MarginBottom(float wert, Unit einheit = Unit.Point) => Unten = Element.Punkt(wert, einheit);
    public void MarginLeft(float wert, Unit einheit = Unit.Point) => Links = Element.Punkt(wert, einheit);
    public void MarginRight(float wert, Unit einheit = Unit.Point) => Rechts = Element.Punkt(wert, einheit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> stil) => Stil = TextStyle.Default.Mit(stil(TextStyle.Default));

    public IContainer Background() => Hintergrund;
    public IContainer Header() => Kopf;
    public IContainer Content() => Inhalt;
    public IContainer Footer() => Fuss;
}

/// <summary>Ein zu erzeugendes Dokument aus einem oder mehreren Seitenabschnitten.</summary>
public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _abschnitte = [];
    private DocumentMetadata _metadaten = new();
    private DocumentSettings _einstellungen = new();

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var d = new Document();
        handler(d);
        return d;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var seite = new PageDescriptor();
        handler(seite);
        _abschnitte.Add(seite);
    }

    public Document WithMetadata(DocumentMetadata metadaten)
    {
        _metadaten = metadaten;
        return this;
    }

    public Document WithSettings(DocumentSettings einstellungen)
    {
        _einstellungen = einstellungen;
        return this;
    }

    /// <summary>Eine fertig umbrochene Seite: Abschnitt, Nummer im Abschnitt und die Inhaltsblöcke mit ihrer Lage.</summary>
    private sealed record Seite(PageDescriptor Abschnitt, int NummerImAbschnitt, List<(Block Block, double Y)> Bloecke);

    public byte[] GeneratePdf()
    {
        if (QuestPDF.Settings.License is null)
            throw new InvalidOperationException("Vor dem Erzeugen eines Dokuments muss Settings.License gesetzt sein.");
        Schriften.Einrichten();

        // Erster Durchgang: Inhalt in Blöcke zerlegen und auf Seiten verteilen.
        using var messung = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var seiten = new List<Seite>();
        foreach (var a in _abschnitte)
            seiten.AddRange(Umbrechen(a, messung));

        // Zweiter Durchgang: zeichnen, jetzt mit bekannter Seitenanzahl.
        var pdf = new PdfDocument();
        pdf.Info.Title = _metadaten.Title ?? "";
        pdf.Info.Subject = _metadaten.Subject ?? "";
        pdf.Info.Author = _metadaten.Author ?? "";
        pdf.Info.Creator = _metadaten.Creator ?? "";
        if (_metadaten.Language is { } sprache) pdf.Language = sprache;

        var nummer = 0;
        foreach (var s in seiten)
        {
            nummer++;
            var a = s.Abschnitt;
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(a.Groesse.Width);
            page.Height = XUnit.FromPoint(a.Groesse.Height);
            using var g = XGraphics.FromPdfPage(page);
            var k = new Kontext(g, a.Stil, nummer, seiten.Count, s.NummerImAbschnitt > 1);
            var breite = a.Groesse.Width - a.Links - a.Rechts;

            a.Hintergrund.Zeichne(k, new XRect(0, 0, a.Groesse.Width, a.Groesse.Height));
            var kopfHoehe = a.Kopf.Messe(k, breite, double.PositiveInfinity).Height;
            a.Kopf.Zeichne(k, new XRect(a.Links, a.Oben, breite, kopfHoehe));
            foreach (var (block, y) in s.Bloecke)
                block.Zeichne(k, y);
            var fussHoehe = a.Fuss.Messe(k, breite, double.PositiveInfinity).Height;
            a.Fuss.Zeichne(k, new XRect(a.Links, a.Groesse.Height - a.Unten - fussHoehe, breite, fussHoehe));
        }

        // PDFsharp verlangt für PDF/A gesetzt nach dem Zeichnen (vorher gälte jede Zeichnung als PDF/UA-Inhalt).
        if (_einstellungen.PDFA_Conformance == PDFA_Conformance.PDFA_3B) pdf.SetPdfA();
        using var ms = new MemoryStream();
        pdf.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Verteilt die Blöcke eines Abschnitts auf Seiten; Tabellenköpfe werden auf Folgeseiten wiederholt.</summary>
    private static List<Seite> Umbrechen(PageDescriptor a, XGraphics messung)
    {
        var breite = a.Groesse.Width - a.Links - a.Rechts;
        var seiten = new List<Seite>();

        (double Oben, double Unten) Bereich(int nummerImAbschnitt)
        {
            var k = new Kontext(messung, a.Stil, nummerImAbschnitt, 0, nummerImAbschnitt > 1);
            var kopf = a.Kopf.Messe(k, breite, double.PositiveInfinity).Height;
            var fuss = a.Fuss.Messe(k, breite, double.PositiveInfinity).Height;
            return (a.Oben + kopf, a.Groesse.Height - a.Unten - fuss);
        }

        var inhalt = new Kontext(messung, a.Stil, 1, 0, false);
        var aktuell = new List<(Block, double)>();
        var (oben, unten) = Bereich(1);
        var y = oben;
        foreach (var block in a.Inhalt.Bloecke(inhalt, a.Links, breite))
        {
            if (y + block.Hoehe > unten + 0.01 && aktuell.Count > 0)
            {
                seiten.Add(new Seite(a, seiten.Count + 1, aktuell));
                aktuell = [];
                (oben, unten) = Bereich(seiten.Count + 1);
                y = oben;
                if (block.Kopf is { } kopf)
                {
                    aktuell.Add((kopf, y));
                    y += kopf.Hoehe;
                }
            }
            // Reiner Leerraum am Seitenanfang entfällt.
            if (aktuell.Count == 0 && y == oben && seiten.Count > 0 && block.Leer) continue;
            aktuell.Add((block, y));
            y += block.Hoehe;
        }
        seiten.Add(new Seite(a, seiten.Count + 1, aktuell));
        return seiten;
    }
}
