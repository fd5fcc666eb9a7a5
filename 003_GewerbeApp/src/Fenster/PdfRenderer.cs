/*
 * Renders PDF pages and decodes images into frozen WPF bitmaps, paired with a display size in
 * device-independent pixels. RendereAsync and BildAsync both reject inputs over 50 MiB, then copy
 * the bytes into a WinRT in-memory stream through StreamAsync. RendereAsync sizes each page with
 * Zielgroesse and stops once a running pixel total passes its limit. Gueltig replaces page or
 * image sizes that are not finite or are below 1 with A4 defaults.
 */
using Gewerbe.Core.Allgemein;
using System.IO;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Wandelt PDF-Dokumente mit der nativen WinRT-PDF-API der Windows-Plattform in WPF-Bilder für
/// Anzeige, Mail-Vorschau, Formularansicht und Druck.
/// </summary>
public static class PdfRenderer
{
    /// <summary>Breite eines A4-Blatts bei standardisierten 96 dpi.</summary>
    private const double BildBreiteDip = 794.0;
    /// <summary>
    /// Limits for one page's bitmap, for the sum over all rendered pages, and for the longer side
    /// of a page, all in pixels.
    /// </summary>
    private const double MaxPixelJeSeite = 36_000_000.0;
    private const double MaxPixelGesamt = 400_000_000.0;
    private const double MaxSeitenlaenge = 16_000.0;

    /// <summary>
    /// Rendert die Seiten eines PDFs. Es werden höchstens <paramref name="maxSeiten"/> Seiten
    /// erzeugt; <see cref="GerenderteSeiten.Anzahl"/> nennt die tatsächliche Dokumentsseitenzahl.
    /// </summary>
    public static async Task<GerenderteSeiten> RendereAsync(byte[] pdf, double dpi,
        int maxSeiten = int.MaxValue, bool vollstaendig = false)
    {
        // 50 × 1024 × 1024 = 52,428,800 bytes; larger arrays are rejected before any decoding.
        if (pdf.Length > 50L * 1024 * 1024)
            throw new GeschaeftsregelException("Die PDF-Datei ist zu groß für die Anzeige in Obtelix. Bitte „Extern öffnen“ verwenden.");
        using var stream = await StreamAsync(pdf);
        var dokument = await PdfDocument.LoadFromStreamAsync(stream);
        // PageCount is unsigned, so it is capped to fit an int.
        var anzahl = (int)Math.Min(dokument.PageCount, int.MaxValue);
        // maxSeiten is forced into 1..200, so 0 still renders one page and int.MaxValue renders at
        // most 200.
        var zielAnzahl = Math.Min(anzahl, Math.Clamp(maxSeiten, 1, 200));
        // A print run needs every page, so a 250-page document fails here instead of printing only
        // the first 200.
        if (vollstaendig && zielAnzahl < anzahl)
            throw new GeschaeftsregelException(
                $"Die PDF-Datei hat {anzahl} Seiten – mehr, als Obtelix selbst druckt (200). Bitte „Extern öffnen“ verwenden und dort drucken.");
        var seiten = new List<PdfSeite>();
        double pixel = 0;

        // Each page is disposed at the end of its own iteration.
        for (uint index = 0; index < zielAnzahl; index++)
        {
            using var seite = dokument.GetPage(index);
            var (breite, hoehe) = Zielgroesse(seite.Size.Width, seite.Size.Height, dpi);
            pixel += (double)breite * hoehe;
            // At 300 dpi an A4 page is 2481 × 3509 ≈ 8.7 million pixels, so the 46th page passes
            // 400 million and only 45 pages are returned. Anzahl still reports the full page
            // count.
            if (pixel > MaxPixelGesamt)
            {
                if (vollstaendig)
                    throw new GeschaeftsregelException(
                        "Die PDF-Datei ist zu umfangreich für den Druck aus Obtelix. Bitte „Extern öffnen“ verwenden und dort drucken.");
                break;
            }

            using var ausgabe = new InMemoryRandomAccessStream();
            await seite.RenderToStreamAsync(ausgabe,
                new PdfPageRenderOptions { DestinationWidth = breite, DestinationHeight = hoehe });
            var bytes = new byte[ausgabe.Size];
            using var reader = new Windows.Storage.Streams.DataReader(ausgabe.GetInputStreamAt(0));
            await reader.LoadAsync((uint)ausgabe.Size);
            reader.ReadBytes(bytes);
            var bild = new BitmapImage();
            bild.BeginInit();
            // OnLoad decodes during EndInit, so the image no longer depends on the memory stream
            // afterwards.
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.StreamSource = new MemoryStream(bytes);
            bild.EndInit();
            // A frozen bitmap is read-only and can be used on threads other than the one that
            // created it.
            bild.Freeze();
            // The display size is the page size in DIPs, with A4 values as the fallback.
            seiten.Add(new PdfSeite(bild, Gueltig(seite.Size.Width, BildBreiteDip),
                Gueltig(seite.Size.Height, 1123.0)));
        }
        return new GerenderteSeiten(seiten, anzahl);
    }

    /// <summary>
    /// Bestimmt die tatsächliche Bildgröße einer Seite. Sehr hohe DPI-Einstellungen oder sehr
    /// große Seiten werden begrenzt, damit die Anwendung die Rasterbilder ohne Überlauf zuordnen
    /// kann; bei normalen A4-Seiten bleibt die eingestellte Qualität erhalten.
    /// </summary>
    internal static (uint Breite, uint Hoehe) Zielgroesse(double breiteDip, double hoeheDip, double dpi)
    {
        var breite = Gueltig(breiteDip, BildBreiteDip);
        var hoehe = Gueltig(hoeheDip, 1123.0);
        // The first limit only lowers the requested scale. At 300 dpi an A4 page gets 3.125, below
        // the pixel cap of about 6.35 and the side cap of about 14.25, giving 2481 × 3509.
        var massstab = dpi / 96.0;
        massstab = Math.Min(massstab, Math.Sqrt(MaxPixelJeSeite / (breite * hoehe)));
        massstab = Math.Min(massstab, MaxSeitenlaenge / Math.Max(breite, hoehe));
        // The Max(1, …) call keeps each side at least one pixel.
        return ((uint)Math.Max(1, Math.Round(breite * massstab)),
            (uint)Math.Max(1, Math.Round(hoehe * massstab)));
    }

    /// <summary>
    /// NaN, infinity and values below 1 yield the fallback value.
    /// </summary>
    private static double Gueltig(double wert, double ersatz)
        => double.IsFinite(wert) && wert >= 1 ? wert : ersatz;

    /// <summary>
    /// Lädt ein beliebiges Bild mit den nativen Imaging-Decodern und wandelt es
    /// für WPF in ein isoliertes BGRA-<see cref="BitmapSource"/>.
    /// </summary>
    public static async Task<PdfSeite> BildAsync(byte[] inhalt, uint maxPixel = 2400)
    {
        if (inhalt.Length > 50L * 1024 * 1024)
            throw new GeschaeftsregelException("Das Bild ist zu groß für die Anzeige in Obtelix. Bitte „Extern öffnen“ verwenden.");
        using var stream = await StreamAsync(inhalt);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        var maximum = (uint)Math.Max(1, Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        // Only downscaling happens here. A 4000 × 3000 image gets scale 0.6 and becomes 2400 ×
        // 1800, while smaller images keep their size.
        var massstab = Math.Min(1.0, maxPixel / (double)maximum);
        using var rohbild = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            new BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * massstab)),
                ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * massstab)),
                InterpolationMode = BitmapInterpolationMode.Fant,
            },
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage);

        var breite = rohbild.PixelWidth;
        var hoehe = rohbild.PixelHeight;
        // Four bytes per pixel for BGRA.
        var buffer = new Windows.Storage.Streams.Buffer((uint)(breite * hoehe * 4));
        rohbild.CopyToBuffer(buffer);
        var bytes = new byte[(int)buffer.Length];
        using (var reader = DataReader.FromBuffer(buffer))
            reader.ReadBytes(bytes);
        // Pbgra32 matches the premultiplied Bgra8 layout requested above, and each row is breite ×
        // 4 bytes.
        var source = BitmapSource.Create(breite, hoehe, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32, null, bytes, breite * 4);
        source.Freeze();
        // The width is set to the A4 width and the height keeps the aspect ratio, so 2400 × 1800
        // gives 794 × 595.5.
        return new PdfSeite(source, BildBreiteDip, BildBreiteDip * hoehe / Math.Max(1, breite));
    }

    private static async Task<InMemoryRandomAccessStream> StreamAsync(byte[] daten)
    {
        var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(daten);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the stream open when the writer is disposed.
            writer.DetachStream();
        }
        // Rewinding makes the callers' loaders read from the first byte.
        stream.Seek(0);
        return stream;
    }
}
