// Stand-in for QuestPDF (not served by this machine's package registry): only the members the
// Gewerbe documents call; layout and drawing are handed on to PDFsharp.
using QuestPDF.Elemente;

namespace QuestPDF.Infrastructure;

/// <summary>Maßeinheit für Längenangaben.</summary>
public enum Unit
{
    Point,
    Millimetre
}

/// <summary>Lizenzart, die vor dem ersten Dokument gesetzt sein muss.</summary>
public enum LicenseType
{
    Community,
    Professional
}

/// <summary>PDF/A-Konformität der Ausgabe.</summary>
public enum PDFA_Conformance
{
    None,
    PDFA_3B
}

/// <summary>Qualitätsstufe für eingebettete Bilder.</summary>
public enum ImageCompressionQuality
{
    Low,
    Medium,
    High
}

/// <summary>Platz für genau ein Element im Layoutbaum.</summary>
public interface IContainer
{
}

/// <summary>Tabellenzelle; kann mehrere Spalten überspannen.</summary>
public interface ITableCellContainer : IContainer
{
}

/// <summary>Nimmt die Seitenabschnitte eines Dokuments auf.</summary>
public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

/// <summary>Metadaten des PDF-Dokuments.</summary>
public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Subject { get; set; }
    public string? Author { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }
    public string? Language { get; set; }
}

/// <summary>Erzeugungseinstellungen eines Dokuments.</summary>
public sealed class DocumentSettings
{
    public PDFA_Conformance PDFA_Conformance { get; set; } = PDFA_Conformance.None;
    public int ImageRasterDpi { get; set; } = 288;
    public ImageCompressionQuality ImageCompressionQuality { get; set; } = ImageCompressionQuality.High;
}

/// <summary>Zugang zu den globalen Einstellungen unter dem Namensraum der Infrastruktur.</summary>
public static class Settings
{
    public static LicenseType? License
    {
        get => QuestPDF.Settings.License;
        set => QuestPDF.Settings.License = value;
    }
}

/// <summary>Seitengröße in Punkt.</summary>
public sealed record PageSize(float Width, float Height);

/// <summary>Textstil; nicht gesetzte Werte erben vom umgebenden Stil.</summary>
public sealed record TextStyle
{
    internal float? Groesse { get; init; }
    internal string? Farbe { get; init; }
    internal float? Zeilenhoehe { get; init; }
    internal bool? Fett { get; init; }

    public static TextStyle Default { get; } = new();

    public TextStyle FontSize(float value) => this with { Groesse = value };
    public TextStyle FontColor(string color) => this with { Farbe = color };
    public TextStyle LineHeight(float factor) => this with { Zeilenhoehe = factor };
    public TextStyle SemiBold() => this with { Fett = true };
    public TextStyle Bold() => this with { Fett = true };

    /// <summary>Überlagert diesen Stil mit den gesetzten Werten von <paramref name="oben"/>.</summary>
    internal TextStyle Mit(TextStyle? oben) => oben is null ? this : new TextStyle
    {
        Groesse = oben.Groesse ?? Groesse,
        Farbe = oben.Farbe ?? Farbe,
        Zeilenhoehe = oben.Zeilenhoehe ?? Zeilenhoehe,
        Fett = oben.Fett ?? Fett,
    };
}

/// <summary>Ein geladenes Rasterbild (PNG/JPEG) zum Zeichnen.</summary>
public sealed class Image
{
    internal byte[] Daten { get; }
    internal int PixelBreite { get; }
    internal int PixelHoehe { get; }

    private Image(byte[] daten, int breite, int hoehe)
    {
        Daten = daten;
        PixelBreite = breite;
        PixelHoehe = hoehe;
    }

    /// <summary>Liest das Bild; nicht lesbare Daten werfen eine Ausnahme.</summary>
    public static Image FromBinaryData(byte[] daten)
    {
        daten = Graustufen.AlsPalette(daten);
        var bild = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(daten, false));
        if (bild.PixelWidth <= 0 || bild.PixelHeight <= 0)
            throw new ArgumentException("Bild ohne Ausdehnung.", nameof(daten));
        return new Image(daten, bild.PixelWidth, bild.PixelHeight);
    }
}
