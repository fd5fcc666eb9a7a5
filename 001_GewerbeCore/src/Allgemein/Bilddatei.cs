/*
 * Recognises PNG and JPEG images by their leading bytes and rejects empty, oversized or other
 * files with a GeschaeftsregelException. ProfilService (logo), LeistungsnachweisService (photos),
 * the Leistungsnachweis window and Bildquelle in Documents call it.
 */
namespace Gewerbe.Core.Allgemein;

/// <summary>Erkennt PNG- und JPEG-Bilder an ihren ersten Bytes und prüft ihre Größe.</summary>
public static class Bilddatei
{
    /// <summary>Das erkannte Format und die passende Dateiendung (mit Punkt).</summary>
    public sealed record Info(string Format, string Endung);

    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF];

    /// <summary>PNG oder JPEG nach der Signatur; sonst null.</summary>
    public static Info? Erkenne(byte[] daten) =>
        daten.AsSpan().StartsWith(Png) ? new Info("PNG", ".png")
        : daten.AsSpan().StartsWith(Jpeg) ? new Info("JPEG", ".jpg")
        : null;

    /// <summary>Liest eine Bilddatei bis <paramref name="maxBytes"/> und erkennt ihr Format.</summary>
    public static (byte[] Inhalt, Info Info) Lese(string pfad, long maxBytes)
    {
        var datei = new FileInfo(pfad);
        if (datei.Exists && datei.Length > maxBytes)
            throw new GeschaeftsregelException($"Das Bild „{datei.Name}“ ist zu groß (höchstens {maxBytes / 1024 / 1024} MB).");
        var inhalt = SicheresEinlesen.Datei(pfad, $"Das Bild „{datei.Name}“");
        Pruefe(datei.Name, inhalt, maxBytes);
        return (inhalt, Erkenne(inhalt)!);
    }

    /// <summary>Wirft, wenn das Bild leer, zu groß oder kein PNG/JPEG ist.</summary>
    public static void Pruefe(string titel, byte[] bild, long maxBytes)
    {
        if (bild.Length == 0 || bild.Length > maxBytes)
            throw new GeschaeftsregelException($"Das Bild „{titel}“ ist leer oder zu groß (höchstens {maxBytes / 1024 / 1024} MB).");
        if (Erkenne(bild) is null)
            throw new GeschaeftsregelException($"„{titel}“ ist kein Bild im Format PNG oder JPG.");
    }
}
