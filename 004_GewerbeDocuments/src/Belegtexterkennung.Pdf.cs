/*
 * Turns PDF bytes into a Belegtext. After a size check and an in-memory parse, each of the first
 * three pages becomes a list of horizontal words, whose boxes are measured from the top-left
 * corner of the crop box, together with the page size. A page also gets content-order text, but
 * only when none of its words has a proper box and non-blank text. LeseAsync checks the header
 * first and runs the parse on a thread-pool task.
 */
using Gewerbe.Core.Finanzen;
using PdfPig = UglyToad.PdfPig;
using PdfText = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor;

namespace Gewerbe.Documents;

/// <summary>
/// Liest den Text aus einer PDF-Datei — zwei Verfahren, die sich ergänzen.
///
/// <para>
/// <b>Mit Wortlage</b>: PdfPig liefert jedes Wort der Seite mit den Maßen, in denen es
/// erschien, bezogen auf den sichtbaren Ausschnitt der Seite. Tabellenraster, Spaltenköpfe
/// und die Zuordnung Beschriftung↔Wert lassen sich so aus der Lage ablesen.
/// </para>
/// <para>
/// <b>Ohne Wortlage</b>: Trägt eine Seite keine brauchbaren Wörter, wird ihr fortlaufender
/// Text in Inhaltsreihenfolge übernommen. Ob dabei überhaupt Text herauskommt oder die
/// Seite nur aus Bildern besteht, beantwortet <see cref="HatText"/>.
/// </para>
/// </summary>
public sealed class PdfTextleser : ITexterkennung
{
    /// <summary>
    /// Höchstens die ersten drei Seiten lesen. Eine 700-Seiten-Rechnung soll nicht
    /// 700 Seiten durchgehen, nur um einen Eintrag vorzubereiten.
    /// </summary>
    public const int MaxSeiten = 3;

    /// <summary>
    /// Upper bound in bytes: 50 × 1024 × 1024 = 52,428,800. Larger input is refused before PdfPig
    /// ever sees it.
    /// </summary>
    private const long MaxBytes = 50L * 1024 * 1024;

    /// <summary>Liest eine PDF im Hintergrund; was keine PDF ist, ergibt den leeren Belegtext.</summary>
    public Task<Belegtext> LeseAsync(byte[] inhalt, string dateiname, CancellationToken ct = default)
        => IstPdf(inhalt) ? Task.Run(() => LeseMitLage(inhalt), ct) : Task.FromResult(Belegtext.Leer);

    /// <summary>Der fortlaufende Text aller Seiten — Reihenfolge wie auf der Seite.</summary>
    public static string Lese(byte[] pdf) => LeseMitLage(pdf).Text;

    /// <summary>Text und Lage. Bei jedem Fehler
    /// — defekte PDFs sind häufig — der leere Belegtext, nicht ein Abbruch: die Auswertung
    /// geht dann zum Bildlesen über, statt an einem kranken Anhang zu scheitern.</summary>
    public static Belegtext LeseMitLage(byte[] pdf)
    {
        // Eine große PDF kann beim Auswerten ein Vielfaches ihrer Größe an Speicher binden.
        // 50 MB ist eine großzügige Obergrenze für reelle E-Mail-Anhänge.
        if (pdf.Length > MaxBytes)
            return Belegtext.Leer;
        // The bare catch covers every exception from opening and reading pages, including those
        // raised while the Select runs inside ToList.
        try
        {
            // The document is disposed when the try block ends, so every page has to be read
            // before then; ToList on the next line forces that.
            using var dokument = PdfPig.PdfDocument.Open(pdf);
            var seiten = dokument.GetPages().Take(MaxSeiten).Select(Seite).ToList();
            return Belegtext.Aus(seiten);
        }
        catch
        {
            return Belegtext.Leer;
        }
    }

    /// <summary>
    /// Coordinates count from the crop box's left edge and downward from its top edge. For example,
    /// a word with Left 100, Top 700, Bottom 690 on a crop box with Left 0, Top 792 gets Links 100,
    /// Oben 92, Unten 102.
    /// </summary>
    private static Seitenwoerter Seite(PdfPig.Content.Page seite)
    {
        var sichtbar = seite.CropBox.Bounds;   // der sichtbare Ausschnitt der Seite

        // Vertical and rotated words are dropped. A page carrying only such words therefore ends
        // up with an empty list and takes the content-order path.
        var wörter = seite.GetWords().Where(w => w.TextOrientation == PdfPig.Content.TextOrientation.Horizontal)
                     .Select(w => new Wortlage(w.Text,
                         w.BoundingBox.Left   - sichtbar.Left, sichtbar.Top  - w.BoundingBox.Top,
                         w.BoundingBox.Right  - sichtbar.Left, sichtbar.Top  - w.BoundingBox.Bottom)).ToList();

        // Nur ohne brauchbare Wortlage wird der fortlaufende Text gelesen.
        if (wörter.Any(w => w.Rechts > w.Links && w.Unten > w.Oben && !string.IsNullOrWhiteSpace(w.Text)))
            return new(wörter, sichtbar.Width, sichtbar.Height, null);

        // Also reached for pages without any words, such as pure images; the list is still passed
        // along, and the text may then be empty or close to it.
        return new(wörter, sichtbar.Width, sichtbar.Height, PdfText.GetText(seite, true));
    }

    /// <summary>"%PDF" am Anfang.</summary>
    public static bool IstPdf(byte[] b) => b.Length > 4 && b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46;

    /// <summary>Ob ein Text wirklich Text hergibt oder nur Trümmer aus Zeichenkodierung und Bildverweisen.
    /// Die Schwelle ist bewusst tief: aus einer Rechnung sind es Dutzende Buchstaben.</summary>
    public static bool HatText(string text) => text.Count(char.IsLetter) >= 40;
}
