/*
 * Turns a prepared proof-of-work record into PDF bytes with QuestPDF. Erzeuge defines a main
 * section and, only when photos exist, a second photo section. Both sections share the same page
 * layout, header and footer helpers, so company details and page numbering look the same
 * throughout. The main section stacks the title, customer and info block, the work table with
 * totals, remarks and the signature block. Page size, margins, base text style and the accent
 * colour fallback are applied by small helpers called while the layout is built.
 */
using Gewerbe.Core.Arbeit;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Gewerbe.Documents;

/// <summary>
/// Erzeugt den Tätigkeitsnachweis/Arbeitsnachweis als PDF/A-3 (QuestPDF). Arbeitszeit und
/// Fahrtkilometer stehen in eigenen Spalten; Fotos folgen auf einer klar beschrifteten
/// Fotodokumentationsseite.
/// </summary>
public sealed class LeistungsnachweisPdfErzeuger : ILeistungsnachweisPdf
{
    /// <summary>
    /// Base text colour set in Grundlayout; Grau marks labels and secondary text, and Linie draws
    /// the thin separators between table rows.
    /// </summary>
    private const string Text = "#1F2937"; // Anthrazit – ausreichend kontrastreich auf Weiß
    private const string Grau = "#6B7280";
    private const string Linie = "#E5E7EB";

    /// <summary>
    /// Runs once before the first use of the class, so the license is already set when any document
    /// is generated.
    /// </summary>
    static LeistungsnachweisPdfErzeuger()
    {
        // Community-Lizenz ist für Einzelunternehmer/kleine Firmen bis 1M US$ Jahresumsatz frei.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Each Page call is a section that QuestPDF breaks across as many physical pages as its
    /// content needs. A long work table therefore continues on further pages before the photo
    /// section starts.
    /// </summary>
    public byte[] Erzeuge(LeistungsnachweisDruck d)
    {
        var doc = Document.Create(dokumentContainer =>
        {
            dokumentContainer.Page(seite =>
            {
                Grundlayout(seite);
                // Der Kopf trägt die Firma, der Fuss die Seitennummerierung.
                seite.Header().Element(c => Kopf(c, d));
                seite.Content().Element(c => Inhalt(c, d));
                seite.Footer().Element(c => Fuss(c, d));
            });

            // With no photos the document has only the main section, and the hint line in Inhalt
            // is omitted as well.
            if (d.Fotos.Count > 0)
                dokumentContainer.Page(seite =>
                {
                    Grundlayout(seite);
                    seite.Header().Element(c => Kopf(c, d));
                    seite.Content().Element(c => Fotos(c, d));
                    seite.Footer().Element(c => Fuss(c, d));
                });
        });

        // Requests PDF/A-3b conformance. Images are rasterised at 150 dpi with high compression
        // quality, which limits file size for photo-heavy records.
        doc = doc
            .WithMetadata(new DocumentMetadata
            {
                Title = d.Titel,
                Author = d.Absender.Firmenname,
                Creator = "Obtelix",
                Producer = "Obtelix",
                Language = "de-DE",
            })
            .WithSettings(new DocumentSettings
            {
                PDFA_Conformance = PDFA_Conformance.PDFA_3B,
                ImageRasterDpi = 150,
                ImageCompressionQuality = ImageCompressionQuality.High,
            });
        return doc.GeneratePdf();
    }

    /// <summary>
    /// The order matters here: Margin sets all four sides to 18 mm, and MarginLeft then widens only
    /// the left side to 22 mm. Swapping the two calls would reset the left margin to 18 mm.
    /// </summary>
    private static void Grundlayout(PageDescriptor seite)
    {
        seite.Size(PageSizes.A4);
        seite.Margin(18, Unit.Millimetre);
        seite.MarginLeft(22, Unit.Millimetre);
        seite.DefaultTextStyle(t => t.FontSize(9.5f).FontColor(Text).LineHeight(1.25f));
    }

    /// <summary>
    /// Used as the header of both sections, so it repeats on every page.
    /// </summary>
    private static void Kopf(IContainer c, LeistungsnachweisDruck d)
    {
        c.PaddingBottom(14).Row(r =>
        {
            r.RelativeItem().Column(col =>
            {
                col.Item().Text(d.Absender.Firmenname).FontSize(13).SemiBold();
                col.Item().Text(d.Absender.Ruecksendezeile).FontSize(8.5f).FontColor(Grau);
                // Blank phone or email entries are dropped before joining. With only a phone
                // number the line shows just that number, and with neither the line is left out.
                var kontakt = string.Join(" · ", new[] { d.Absender.Telefon, d.Absender.Email }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                if (kontakt.Length > 0) col.Item().Text(kontakt).FontSize(8.5f).FontColor(Grau);
            });

            // When no logo image is available, the fixed 45 mm slot is not added and the text
            // column uses the full width.
            var logo = Bildquelle.Lade(d.Logo);
            if (logo is not null)
                r.ConstantItem(45, Unit.Millimetre).AlignRight().Height(16, Unit.Millimetre).Image(logo).FitArea();
        });
    }

    private static void Inhalt(IContainer c, LeistungsnachweisDruck d)
    {
        c.Column(col =>
        {
            // The accent colour is used for both the title and the rule under the table header.
            var akzent = Farbe(d.Akzentfarbe);
            col.Item().Text(d.Titel).FontSize(17).SemiBold().FontColor(akzent);

            // Empfänger links, Nachweisdaten rechts.
            col.Item().PaddingTop(12).Row(r =>
            {
                r.RelativeItem().Column(k =>
                {
                    k.Item().Text("Kunde").FontSize(8).FontColor(Grau);
                    foreach (var zeile in d.Kunde) k.Item().Text(zeile);
                });
                r.ConstantItem(70, Unit.Millimetre).Table(t =>
                {
                    t.ColumnsDefinition(cd => { cd.RelativeColumn(); cd.RelativeColumn(); });
                    // Each pair fills exactly two cells, so every label and its value share one
                    // row of the two-column grid.
                    foreach (var (etikett, wert) in d.Infozeilen)
                    {
                        t.Cell().Text(etikett).FontColor(Grau);
                        t.Cell().AlignRight().Text(wert);
                    }
                });
            });

            // The fixed columns take 22+22+16+16 = 76 mm. On A4 (210 mm minus 22 mm and 18 mm
            // margins = 170 mm), this leaves about 94 mm for the task column.
            col.Item().PaddingTop(16).Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    cd.ConstantColumn(22, Unit.Millimetre); // Datum
                    cd.ConstantColumn(22, Unit.Millimetre); // Zeit
                    cd.RelativeColumn();                    // Tätigkeit
                    cd.ConstantColumn(16, Unit.Millimetre); // Stunden
                    cd.ConstantColumn(16, Unit.Millimetre); // km
                });

                // QuestPDF repeats a table header on each page when the table breaks, so the
                // column labels reappear on continuation pages.
                t.Header(h =>
                {
                    foreach (var (label, rechts) in new[] { ("Datum", false), ("Zeit", false), ("Tätigkeit", false), ("Std.", true), ("km", true) })
                    {
                        var cell = h.Cell().BorderBottom(1).BorderColor(akzent).PaddingVertical(4);
                        (rechts ? cell.AlignRight() : cell).Text(label).SemiBold();
                    }
                });

                static IContainer Zelle(IContainer x) => x.BorderBottom(0.5f).BorderColor(Linie).PaddingVertical(5);

                // Cells fill the grid left to right, so the five cells per entry must stay in the
                // same order as the column definitions. Adding or removing one would shift every
                // later row.
                foreach (var z in d.Zeilen)
                {
                    t.Cell().Element(Zelle).Text(z.Datum);
                    t.Cell().Element(Zelle).Text(z.Zeit);
                    // An optional description appears as a smaller grey second line under the
                    // task; blank descriptions add nothing.
                    t.Cell().Element(Zelle).Column(cc =>
                    {
                        cc.Item().Text(z.Taetigkeit);
                        if (!string.IsNullOrWhiteSpace(z.Beschreibung))
                            cc.Item().Text(z.Beschreibung).FontSize(8.5f).FontColor(Grau);
                    });
                    t.Cell().Element(Zelle).AlignRight().Text(z.Stunden);
                    t.Cell().Element(Zelle).AlignRight().Text(z.Kilometer);
                }
            });

            // The kilometre total is appended after a separator only when it is not null, so the
            // line can show hours alone.
            col.Item().PaddingTop(6).AlignRight().Text(txt =>
            {
                txt.Span("Summe: ").FontColor(Grau);
                txt.Span(d.SummeStunden).SemiBold();
                if (d.SummeKilometer is not null) txt.Span(" · " + d.SummeKilometer).SemiBold();
            });

            // A null or empty remark drops the whole section, including its label.
            if (!string.IsNullOrEmpty(d.Bemerkung))
                col.Item().PaddingTop(14).Column(b =>
                {
                    b.Item().Text("Bemerkung").FontSize(8).FontColor(Grau);
                    b.Item().Text(d.Bemerkung);
                });

            if (d.Fotos.Count > 0)
                col.Item().PaddingTop(8).Text($"Fotodokumentation: {d.Fotos.Count} Foto(s) im Anhang.").FontColor(Grau);

            // Leistungserklärung + Unterschriftzeilen.
            col.Item().PaddingTop(28).ShowEntire().Column(u =>
            {
                u.Item().Text("Die aufgeführten Leistungen wurden wie beschrieben erbracht.");
                u.Item().PaddingTop(10).Row(r =>
                {
                    r.RelativeItem().Column(o =>
                    {
                        o.Item().Height(18, Unit.Millimetre).AlignBottom().Text(d.OrtUndDatum ?? "");
                        o.Item().BorderTop(0.75f).BorderColor(Grau).PaddingTop(2).Text("Ort, Datum").FontSize(8).FontColor(Grau);
                    });
                    // A 12 mm gap between the place/date field and the signature field.
                    r.ConstantItem(12, Unit.Millimetre);
                    r.RelativeItem().Column(o =>
                    {
                        // Without a signature image, an empty box of the same 18 mm height is
                        // used, so both baselines stay level.
                        var bild = Bildquelle.Lade(d.Unterschrift);
                        if (bild is not null) o.Item().Height(18, Unit.Millimetre).AlignBottom().AlignLeft().Image(bild).FitArea();
                        else o.Item().Height(18, Unit.Millimetre);
                        o.Item().BorderTop(0.75f).BorderColor(Grau).PaddingTop(2)
                            .Text(d.Unterzeichner is null ? "Unterschrift Kunde" : $"Unterschrift Kunde ({d.Unterzeichner})")
                            .FontSize(8).FontColor(Grau);
                    });
                });
            });
        });
    }

    /// <summary>
    /// Lays out the photos two per row, with an 8 mm gap column between them.
    /// </summary>
    private static void Fotos(IContainer c, LeistungsnachweisDruck d)
    {
        c.Column(col =>
        {
            col.Item().Text("Fotodokumentation zu " + d.Titel).FontSize(13).SemiBold();
            col.Item().PaddingTop(10).Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn();
                    cd.ConstantColumn(8, Unit.Millimetre);
                    cd.RelativeColumn();
                });

                for (var i = 0; i < d.Fotos.Count; i++)
                {
                    var f = d.Fotos[i];
                    t.Cell().PaddingBottom(10).Column(b =>
                    {
                        // Every photo gets the same 62 mm high box, and captions are numbered from
                        // 1.
                        Bildquelle.Bild(b.Item().Height(62, Unit.Millimetre), f.Bild, "Foto nicht lesbar");
                        b.Item().PaddingTop(3).Text($"{i + 1}. {f.Titel}").FontSize(8.5f).FontColor(Grau);
                    });
                    // After each even-index photo, an empty cell fills the gap column, so the next
                    // photo lands on the right. Trace: i=0 is left, a spacer follows, i=1 is
                    // right, and i=2 starts a new row. With an odd count, the last row simply ends
                    // after its spacer.
                    if (i % 2 == 0) t.Cell();
                }
            });
        });
    }

    /// <summary>
    /// Gives a line such as "Titel · Seite 2 von 3", where the count runs across both sections.
    /// </summary>
    private static void Fuss(IContainer c, LeistungsnachweisDruck d)
    {
        c.AlignCenter().Text(txt =>
        {
            txt.DefaultTextStyle(s => s.FontSize(8).FontColor(Grau));
            txt.Span(d.Titel + " · Seite ");
            txt.CurrentPageNumber();
            txt.Span(" von ");
            txt.TotalPages();
        });
    }

    /// <summary>
    /// Only '#' followed by six hex digits is accepted, and the result is uppercased: "#1a2b3c"
    /// becomes "#1A2B3C". Any other input, such as "1a2b3c" or "#abc", falls back to #2563EB.
    /// </summary>
    private static string Farbe(string hex)
        => hex.Length == 7 && hex[0] == '#' && hex[1..].All(Uri.IsHexDigit) ? hex.ToUpperInvariant() : "#2563EB";
}
