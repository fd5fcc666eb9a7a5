/*
 * Turns the bytes of a receipt file into text plus word positions. A PDF is first read through its
 * text layer on a worker thread. If that yields no text, up to three pages are rendered to bitmaps
 * and recognised. PNG and JPEG files are decoded and recognised directly. Both OCR paths copy the
 * bytes into a WinRT stream with StreamAsync, cap the pixel size with Begrenze and read each page
 * with ErkenneAsync. Any exception becomes empty text plus a warning.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Gewerbe.Core.Finanzen;
using Gewerbe.Documents;
using Serilog;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Texterkennung über das in Windows eingebaute Verfahren (<c>Windows.Media.Ocr</c>). Lesbarer
/// PDF-Text kommt direkt aus der Ebene; reine Bild-Scans (als PDF oder als Foto) werden mit OCR
/// gelesen.
/// </summary>
public sealed class WindowsTexterkennung : ITexterkennung
{
    private const double SeitenbreitePixel = 2480; // ≈ 300 dpi: genug Kleinbuchstaben-Höhe für die OCR

    public async Task<Belegtext> LeseAsync(byte[] inhalt, string dateiname, CancellationToken ct = default)
    {
        try
        {
            // Files above 52,428,800 bytes return empty text at once, without a log entry, before
            // any parsing.
            if (inhalt.Length > 50 * 1024 * 1024) return Belegtext.Leer;
            if (PdfTextleser.IstPdf(inhalt))
            {
                // Ohne die Schriftlage werden Zahlen-Gruppen und ganze Wörter zu einer undurchsuchbaren Masse verklebt.
                var text = await Task.Run(() => PdfTextleser.LeseMitLage(inhalt), ct);
                // Gar keine Textebene?  Dann ein Scan – die Seiten werden mit OCR gelesen.
                return PdfTextleser.HatText(text.Text) ? text : await PdfOcrAsync(inhalt);
            }

            // Comparison is case-insensitive, so ".JPG" counts as an image. Any other extension,
            // or none, falls through to empty text.
            var endung = System.IO.Path.GetExtension(dateiname).ToLowerInvariant();
            if (endung is ".png" or ".jpg" or ".jpeg")
                return await BildOcrAsync(inhalt);

            return Belegtext.Leer;
        }
        catch (Exception ex)
        {
            // Eine unleserliche Datei ergibt eine leere Vorbelegung; das Protokoll nennt die
            // Ursache und nur die Dateiendung.
            Log.Warning(ex, "Texterkennung für eine {Endung}-Datei fehlgeschlagen",
                System.IO.Path.GetExtension(dateiname).ToLowerInvariant());
            // The token is only passed to Task.Run, and a cancellation exception from it is caught
            // here too, so cancelling also yields empty text.
            return Belegtext.Leer;
        }
    }

    /// <summary>Deutsch bevorzugt; die Sprachen des Benutzerprofils sind die Rückfalllinie.</summary>
    private static OcrEngine? Engine() =>
        OcrEngine.TryCreateFromLanguage(new Language("de-DE")) ?? OcrEngine.TryCreateFromUserProfileLanguages();

    private static async Task<Belegtext> BildOcrAsync(byte[] bild)
    {
        using var stream = await StreamAsync(bild);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Only shrinks. Images already within the OCR limit keep their full resolution.
        var (b, h) = Begrenze(decoder.PixelWidth, decoder.PixelHeight);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            new BitmapTransform { ScaledWidth = b, ScaledHeight = h,
                                  InterpolationMode = BitmapInterpolationMode.Fant },
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        // A photo always gives exactly one page.
        return Belegtext.Aus([await ErkenneAsync(bitmap)]);
    }

    /// <summary>Liest die Wörter einer Seite samt ihrer Lage; ohne verfügbare OCR-Sprache bleibt die
    /// Seite leer.</summary>
    private static async Task<Seitenwoerter> ErkenneAsync(SoftwareBitmap bitmap)
    {
        // The engine is created anew for every page. It is null when neither German nor any
        // profile language has OCR installed.
        var engine = Engine();
        if (engine is null)
        {
            Log.Warning("Keine OCR-Sprache verfügbar (Windows-Einstellungen → Sprache → Deutsch → Texterkennung).");
            // An empty page still carries the real bitmap size, so the page list keeps one entry
            // per page.
            return new Seitenwoerter([], bitmap.PixelWidth, bitmap.PixelHeight, "");
        }
        var ergebnis = await engine.RecognizeAsync(bitmap);
        // Lines are flattened into words. Each box is turned from x, y, width and height into
        // left, top, right and bottom in bitmap pixels.
        var woerter = ergebnis.Lines.SelectMany(l => l.Words)
            .Select(w => new Wortlage(w.Text, w.BoundingRect.X, w.BoundingRect.Y,
                w.BoundingRect.X + w.BoundingRect.Width, w.BoundingRect.Y + w.BoundingRect.Height))
            .ToList();
        // Oben-links-Ursprung, abwärts gezählt – wie bei der Schriftlage der PDFs.
        return new Seitenwoerter(woerter, bitmap.PixelWidth, bitmap.PixelHeight,
            string.Join("\n", ergebnis.Lines.Select(l => l.Text)));
    }

    /// <summary>Der OCR-Rückfall rendert die Seiten mit <c>Windows.Data.Pdf</c> und liest sie mit OCR.</summary>
    private static async Task<Belegtext> PdfOcrAsync(byte[] pdf)
    {
        using var stream = await StreamAsync(pdf);
        var dokument = await PdfDocument.LoadFromStreamAsync(stream);
        var seiten = new List<Seitenwoerter>();
        // Höchstens die ersten drei Seiten werden gelesen.
        for (uint i = 0; i < Math.Min(dokument.PageCount, 3); i++)
        {
            using var seite = dokument.GetPage(i);
            using var raster = new InMemoryRandomAccessStream();
            // Ungültige Seitenmaße (NaN, 0, ∞) werden durch A4-Maße ersetzt.
            var breite = double.IsFinite(seite.Size.Width) && seite.Size.Width >= 1 ? seite.Size.Width : 794;
            var höhe = double.IsFinite(seite.Size.Height) && seite.Size.Height >= 1 ? seite.Size.Height : 1123;
            // Every page is scaled to 2480 pixels across. For the fallback 794 by 1123 the factor
            // is about 3.123, which gives a height of round(3507.6) = 3508.
            var skalierung = SeitenbreitePixel / breite;
            // The clamp keeps the cast to uint within range and never below 1. Begrenze may then
            // shrink both sides.
            var (b, h) = Begrenze(2480, (uint)Math.Clamp(Math.Round(höhe * skalierung), 1, uint.MaxValue));
            // Math.Max catches a side that Begrenze truncated to zero on an extremely tall page.
            // The white background gives the render an opaque ground.
            await seite.RenderToStreamAsync(raster, new PdfPageRenderOptions
            {
                DestinationWidth = Math.Max(1u, b), DestinationHeight = Math.Max(1u, h),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            });
            // Rendering leaves the position at the end, so the stream is rewound before decoding.
            raster.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(raster);
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied);
            // Pages are recognised one after another, so the list order matches the page order.
            seiten.Add(await ErkenneAsync(bitmap));
        }
        return Belegtext.Aus(seiten);
    }

    /// <summary>Verkleinert seitentreu auf höchstens <see cref="OcrEngine.MaxImageDimension"/>.</summary>
    private static (uint Breite, uint Hoehe) Begrenze(uint breite, uint hoehe)
    {
        var max = OcrEngine.MaxImageDimension;
        if (breite <= max && hoehe <= max) return (breite, hoehe);
        // The factor comes from the longer side, so the aspect ratio is kept. The casts truncate,
        // so results can be one pixel short.
        var faktor = (double)max / Math.Max(breite, hoehe);
        return ((uint)(breite * faktor), (uint)(hoehe * faktor));
    }

    /// <summary>Der WinRT-Dekoder arbeitet nur auf Datenströmen.</summary>
    private static async Task<InMemoryRandomAccessStream> StreamAsync(byte[] daten)
    {
        var stream = new InMemoryRandomAccessStream();
        // The caller owns the returned stream and disposes it through its own using.
        using var schreiber = new DataWriter(stream.GetOutputStreamAt(0));
        schreiber.WriteBytes(daten);
        await schreiber.StoreAsync();
        await schreiber.FlushAsync();
        // Detaching stops the disposal of the writer from closing the stream it wrote into.
        schreiber.DetachStream();
        // The decoder and PdfDocument read from the current position, so the stream is rewound
        // after writing.
        stream.Seek(0);
        return stream;
    }
}
