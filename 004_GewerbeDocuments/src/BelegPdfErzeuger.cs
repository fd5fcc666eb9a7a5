/*
 * Renders one business document model into a single paginated A4 PDF and joins finished PDFs into
 * one file. Erzeuge defines one page template: Seite sets margins and the fold and hole marks,
 * puts the letterhead and address block on the first page only, adds a repeating header from page
 * two on and a footer on every page. Inhalt then lays out the body: title, greeting, either the
 * full item table or the short amount table, totals, notes, an optional payment QR code and a
 * closing text. Zusammenfuegen works through a working folder on disk and calls
 * Arbeitsordner.Loeschen on it in a finally block.
 */
using Gewerbe.Core.Belege.Druck;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using IOFile = System.IO.File;
using IOPath = System.IO.Path;

namespace Gewerbe.Documents;

/// <summary>
/// Erzeugt Briefe, Formulare und Belege als DIN-5008-PDF (QuestPDF); die Umsetzung deckt sowohl
/// Langtexte als auch Mengen-/Preistabellen aus einem gemeinsamen <see cref="BelegDruckModell"/> ab und
/// fügt PDFs über <c>DocumentOperation.LoadFile/MergeFile</c> zusammen.
/// </summary>
public sealed class BelegPdfErzeuger : IBelegPdfErzeuger
{
    /// <summary>
    /// Shared colours: Text is the default body colour, Grau is for labels and secondary lines, and
    /// Linie is for row separators and the footer rule.
    /// </summary>
    private const string Text = "#1F2937";
    private const string Grau = "#6B7280";
    private const string Linie = "#E5E7EB";

    /// <summary>
    /// The static constructor sets the QuestPDF licence once, before the first document of this
    /// class is generated.
    /// </summary>
    static BelegPdfErzeuger()
        => QuestPDF.Settings.License = LicenseType.Community;

    /// <inheritdoc />
    public byte[] Erzeuge(BelegDruckModell m)
    {
        // A single page template is enough, because QuestPDF flows the content onto as many pages
        // as it needs. Subject falls back to Titel when Betreff is null, and PdfA switches the
        // output to PDF/A-3B.
        var dokument = QuestPDF.Fluent.Document.Create(doc => doc.Page(seite => Seite(seite, m)))
            .WithMetadata(new DocumentMetadata
            {
                Title = m.Titel,
                Subject = m.Betreff ?? m.Titel,
                Author = m.Absender.Firmenname,
                Creator = "Obtelix",
                Producer = "Obtelix",
                Language = "de-DE"
            })
            .WithSettings(new DocumentSettings
            {
                PDFA_Conformance = m.PdfA ? PDFA_Conformance.PDFA_3B : PDFA_Conformance.None
            });

        return dokument.GeneratePdf();
    }

    /// <inheritdoc />
    public byte[] Zusammenfuegen(IReadOnlyList<byte[]> pdfs)
    {
        // An empty list has nothing to merge and is rejected up front.
        if (pdfs.Count == 0)
        {
            throw new ArgumentException("Keine PDFs.", nameof(pdfs));
        }

        if (pdfs.Count == 1)
        {
            // A single PDF is returned as the same array, without writing anything to disk.
            return pdfs[0];
        }

        // Jedes PDF wird in einen Arbeitsordner geschrieben und von dort der Reihe nach angehängt.
        var ordner = Arbeitsordner.Neu("stapel");

        try
        {
            // The collection expression forces the lazy Select inside the try block, so every file
            // is written before merging starts. The index gives unique names such as 000.pdf and
            // 001.pdf.
            IReadOnlyList<string> quellen = [.. pdfs.Select((p, i) =>
            {
                var pfad = IOPath.Combine(ordner, $"{i:000}.pdf");
                IOFile.WriteAllBytes(pfad, p);
                return pfad;
            })];

            var ziel = IOPath.Combine(ordner, "stapel.pdf");

            // The merge order follows the order of the input list: the first file is loaded and
            // each later one is appended to it.
            DocumentOperation auftrag = DocumentOperation.LoadFile(quellen[0]);
            foreach (var quelle in quellen.Skip(1))
            {
                auftrag = auftrag.MergeFile(quelle);
            }

            // The merged result is saved to disk and read back as bytes, while the working folder
            // still exists.
            auftrag.Save(ziel);
            return IOFile.ReadAllBytes(ziel);
        }
        finally
        {
            // Cleanup runs whether the merge succeeds or throws.
            Arbeitsordner.Loeschen(ordner);
        }
    }

    // ══════════════════════════════════════════════ Seite

    private static void Seite(PageDescriptor seite, BelegDruckModell m)
    {
        // Farbe checks the accent colour, so a malformed value falls back to the default blue.
        var akzent = Farbe(m.Akzentfarbe);

        seite.Size(PageSizes.A4);
        seite.MarginLeft(25, Unit.Millimetre);   // DIN 5008: Korrekturrand links 25 mm
        seite.MarginRight(20, Unit.Millimetre);
        // The top margin is zero because the first-page letterhead and the later-page header each
        // bring their own top padding (13 mm and 12 mm).
        seite.MarginTop(0);
        seite.MarginBottom(10, Unit.Millimetre);
        // This style is inherited by every text element that does not override it.
        seite.DefaultTextStyle(s => s.FontSize(9.5f).FontColor(Text).LineHeight(1.25f));

        // Falz- und Lochmarken liegen im Hintergrund; bei Entwürfen zusätzlich ein Wasserzeichen.
        seite.Background().Layers(l =>
        {
            // Marken is drawn in the background on every page.
            l.PrimaryLayer().Element(Marken);
            if (m.IstEntwurf)
            {
                // The very light watermark colour keeps the content readable on top of it.
                l.Layer().AlignCenter().AlignMiddle().Text("ENTWURF").FontSize(110).Bold().FontColor("#F1F3F5");
            }
        });

        // SkipOnce hides this header on page one, where Briefkopf already shows the company name.
        // From page two on it shows the company name and the title.
        seite.Header().SkipOnce()
            .PaddingTop(12, Unit.Millimetre).PaddingBottom(6, Unit.Millimetre).Row(r =>
        {
            r.RelativeItem().Text(m.Absender.Firmenname).SemiBold().FontColor(akzent);
            r.RelativeItem().AlignRight().Text(m.Titel).FontColor(Grau);
        });

        seite.Content().Column(c =>
        {
            // Briefkopf und Anschriftfeld nur auf der ersten Seite.
            c.Item().ShowOnce().Element(x => Briefkopf(x, m, akzent));
            c.Item().ShowOnce().Element(x => Anschriftfeld(x, m));
            // The body starts 10 mm below the address block.
            c.Item().PaddingTop(10, Unit.Millimetre).Element(x => Inhalt(x, m, akzent));
        });

        // The footer is repeated on every page and also carries the page counter.
        seite.Footer().Element(x => Fusszeile(x, m));
    }

    // ══════════════════════════════════════════════ Marken (Hintergrund)

    private static void Marken(IContainer c)
    {
        // Falzmarken bei 105 und 210 mm, längere Lochmarke bei 148,5 mm von oben.
        c.Column(col =>
        {
            // The heights are cumulative spacers: the first mark sits at 105 mm, the second at 105
            // + 43.5 = 148.5 mm and the third at 148.5 + 61.5 = 210 mm. The hairlines themselves
            // add only 0.4 pt each.
            col.Item().Height(105, Unit.Millimetre);
            col.Item().PaddingLeft(4, Unit.Millimetre).Width(6, Unit.Millimetre)
                .LineHorizontal(0.4f, Unit.Point).LineColor("#9CA3AF");
            col.Item().Height(43.5f, Unit.Millimetre);
            col.Item().PaddingLeft(4, Unit.Millimetre).Width(9, Unit.Millimetre)
                .LineHorizontal(0.4f, Unit.Point).LineColor("#9CA3AF");
            col.Item().Height(61.5f, Unit.Millimetre);
            col.Item().PaddingLeft(4, Unit.Millimetre).Width(6, Unit.Millimetre)
                .LineHorizontal(0.4f, Unit.Point).LineColor("#9CA3AF");
        });
    }

    // ══════════════════════════════════════════════ Briefkopf

    private static void Briefkopf(IContainer c, BelegDruckModell m, string akzent)
    {
        // The letterhead block has a fixed height of 45 mm, so the address block below it always
        // starts at the same point on page one.
        c.Height(45, Unit.Millimetre).PaddingTop(13, Unit.Millimetre).Row(r =>
        {
            r.RelativeItem().Column(col =>
            {
                col.Item().Text(m.Absender.Firmenname).FontSize(17).SemiBold().FontColor(akzent);
                // The owner line is printed only when it is not blank and differs from the company
                // name, so the name does not appear twice.
                if (!string.IsNullOrWhiteSpace(m.Absender.Inhaber) && m.Absender.Inhaber != m.Absender.Firmenname)
                {
                    col.Item().PaddingTop(1).Text(m.Absender.Inhaber).FontColor(Grau);
                }
            });

            // Logo rechtsbündig in einer Box von höchstens 60 × 24 mm.
            var bild = Bildquelle.Lade(m.Logo);
            // When no logo can be loaded, the row holds only the name column, which then takes the
            // full width.
            if (bild is not null)
            {
                // FitArea scales the image to fit inside the 60 × 24 mm box.
                r.ConstantItem(60, Unit.Millimetre).AlignRight()
                    .Height(24, Unit.Millimetre)
                    .AlignRight()
                    .Image(bild).FitArea();
            }
        });
    }

    // ══════════════════════════════════════════════ Anschriftfeld (DIN 5008)

    /// <summary>
    /// DIN-5008-Anschriftfeld: links Rücksendezeile und Empfängeranschrift, rechts die Kopfdaten.
    /// </summary>
    private static void Anschriftfeld(IContainer c, BelegDruckModell m)
    {
        // The fixed 45 mm height keeps this block's position independent of how many recipient or
        // info lines there are.
        c.Height(45, Unit.Millimetre).Row(r =>
        {
            r.ConstantItem(80, Unit.Millimetre).Column(col =>
            {
                // The return line is anchored to the bottom of a 17.7 mm zone, so it sits directly
                // above the first recipient line.
                col.Item().Height(17.7f, Unit.Millimetre).AlignBottom()
                    .PaddingBottom(2)
                    .Text(m.Absender.Ruecksendezeile).FontSize(7).FontColor(Grau);
                foreach (var zeile in m.Empfaenger)
                {
                    col.Item().Text(zeile).FontSize(10);
                }
            });

            // 80 mm for the address and 20 mm for the gap leave the rest of the 165 mm content
            // width (210 − 25 − 20) for the header data, that is 65 mm.
            r.ConstantItem(20, Unit.Millimetre);   // Raum zwischen Fensteröffnung und Kopfdaten

            r.RelativeItem().PaddingTop(5, Unit.Millimetre).Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    cd.ConstantColumn(27, Unit.Millimetre);
                    cd.RelativeColumn();
                });
                // Each info line becomes a grey label in a fixed 27 mm column and a value aligned
                // to the right.
                foreach (var (label, wert) in m.Infozeilen)
                {
                    t.Cell().PaddingBottom(1.5f).Text(label).FontSize(8.5f).FontColor(Grau);
                    t.Cell().PaddingBottom(1.5f).AlignRight().Text(wert).FontSize(8.5f);
                }
            });
        });
    }

    // ══════════════════════════════════════════════ Inhalt

    private static void Inhalt(IContainer c, BelegDruckModell m, string akzent)
    {
        c.Column(col =>
        {
            col.Spacing(4);
            col.Item().Text(m.Titel).FontSize(15).SemiBold();
            if (m.Betreff is not null)
            {
                col.Item().Text(m.Betreff).FontSize(10.5f).FontColor(Grau);
            }

            col.Item().PaddingTop(8).Text(m.Anrede);
            if (!string.IsNullOrWhiteSpace(m.Einleitung))
            {
                col.Item().Text(m.Einleitung);
            }

            col.Item().PaddingTop(6).Element(x =>
            {
                // EinfacheTabelle chooses the short Pos./Bezeichnung/Betrag layout, otherwise the
                // full item table is used.
                if (m.EinfacheTabelle) EinfacheTabelle(x, m, akzent);
                else Positionstabelle(x, m, akzent);
            });

            // The totals block is 85 mm wide and aligned to the right edge, under the amount
            // columns.
            col.Item().AlignRight().Width(85, Unit.Millimetre).Element(x => Summenblock(x, m, akzent));

            if (m.Hinweise.Count > 0)
            {
                col.Item().PaddingTop(8).Column(h =>
                {
                    h.Spacing(3);
                    foreach (var hinweis in m.Hinweise)
                    {
                        h.Item().Text(hinweis);
                    }
                });
            }

            // The QR code is printed only when a GiroCode payload is present. ShowEntire keeps the
            // code and its text together on one page.
            if (m.GiroCode is { } giro)
            {
                // GiroCode (EPC-QR) zum Bezahlen per Banking-App.
                col.Item().PaddingTop(8).ShowEntire().Row(r =>
                {
                    // The payload string is encoded exactly as given; nothing here builds or
                    // checks the payment data.
                    r.ConstantItem(24, Unit.Millimetre).Image(QrPng(giro));
                    r.ConstantItem(5, Unit.Millimetre);
                    r.RelativeItem().AlignMiddle().Column(t =>
                    {
                        t.Item().Text("Bequem bezahlen per GiroCode").SemiBold();
                        t.Item().Text("QR-Code mit der Banking-App scannen – Empfänger, IBAN, Betrag und Verwendungszweck werden automatisch übernommen.")
                            .FontSize(8.5f).FontColor(Grau);
                    });
                });
            }

            // The signature line is printed only inside the closing block, so a signature without
            // a Schlusstext does not appear.
            if (!string.IsNullOrWhiteSpace(m.Schlusstext))
            {
                col.Item().PaddingTop(10).ShowEntire().Column(s =>
                {
                    s.Item().Text(m.Schlusstext);
                    if (!string.IsNullOrWhiteSpace(m.Unterschrift))
                    {
                        s.Item().PaddingTop(10).Text(m.Unterschrift);
                    }
                });
            }
        });
    }

    private static void Positionstabelle(IContainer c, BelegDruckModell m, string akzent)
    {
        // The table has a single full-width column. Each header and item cell holds a Row built by
        // Spalten, so header and rows share the same column widths.
        c.Table(t =>
        {
            t.ColumnsDefinition(cd =>
            {
                cd.RelativeColumn();
            });

            t.Header(h =>
            {
                // A QuestPDF table header is repeated at the top of each page the table continues
                // on.
                h.Cell().BorderBottom(1).BorderColor(akzent).PaddingVertical(4).PaddingHorizontal(2)
                    .DefaultTextStyle(s => s.SemiBold().FontSize(8.5f))
                    .Row(r => Spalten(r,
                        x => x.Text("Pos."),
                        x => x.Text("Bezeichnung"),
                        x => x.Text("Menge"),
                        x => x.Text("Einheit"),
                        x => x.Text("Einzelpreis €"),
                        x => x.Text("USt"),
                        x => x.Text("Gesamt €")));
            });

            foreach (var p in m.Positionen)
            {
                // ShowEntire moves an item row to the next page as a whole rather than splitting
                // it.
                t.Cell().ShowEntire()
                    .BorderBottom(0.5f).BorderColor(Linie).PaddingVertical(4).PaddingHorizontal(2)
                    .Row(r => Spalten(r,
                        x => x.Text(p.Pos).FontColor(Grau),
                        x => x.Column(z =>
                        {
                            z.Item().Text(p.Bezeichnung).SemiBold();
                            if (!string.IsNullOrWhiteSpace(p.Beschreibung))
                            {
                                z.Item().PaddingTop(1).Text(p.Beschreibung).FontSize(8.5f).FontColor(Grau);
                            }
                        }),
                        x => x.Text(p.Menge),
                        x => x.Text(p.Einheit),
                        x => x.Text(p.Einzelpreis),
                        x => x.Text(p.UstSatz ?? ""),
                        x => x.Text(p.Gesamt)));
            }
        });

        // Spalten is used for the header and for every row, so both leave out the VAT column under
        // the same condition. With VAT the fixed widths sum to 9+14+17+22+13+24 = 99 mm, leaving
        // about 66 mm of the 165 mm for Bezeichnung; without VAT they sum to 86 mm, leaving about
        // 79 mm.
        void Spalten(RowDescriptor r, Action<IContainer> pos, Action<IContainer> bezeichnung, Action<IContainer> menge,
            Action<IContainer> einheit, Action<IContainer> preis, Action<IContainer> ust, Action<IContainer> gesamt)
        {
            pos(r.ConstantItem(9, Unit.Millimetre));
            bezeichnung(r.RelativeItem().PaddingRight(4));
            menge(r.ConstantItem(14, Unit.Millimetre).AlignRight());
            einheit(r.ConstantItem(17, Unit.Millimetre).PaddingLeft(5));
            preis(r.ConstantItem(22, Unit.Millimetre).AlignRight());
            // ZeigeUst is read from the captured model, which decides the VAT column for the whole
            // table.
            if (m.ZeigeUst) ust(r.ConstantItem(13, Unit.Millimetre).AlignRight());
            gesamt(r.ConstantItem(24, Unit.Millimetre).AlignRight());
        }
    }

    // ══════════════════════════════════════════════ Einfache Tabelle (Formulare)

    /// <remarks>
    /// Einfache Tabelle für Formulare und ähnliche belegartige Dokumente: nur Position, Bezeichnung
    /// und Betrag, ohne Menge, Einheit, Einzelpreis und USt. Bewusst schlanker als
    /// <see cref="Positionstabelle"/>.
    /// </remarks>
    private static void EinfacheTabelle(IContainer c, BelegDruckModell m, string akzent)
    {
        // Only 9 mm and 30 mm are fixed here, so Bezeichnung gets the remaining width of roughly
        // 126 mm.
        c.Table(t =>
        {
            t.ColumnsDefinition(cd =>
            {
                cd.RelativeColumn();
            });

            t.Header(h =>
            {
                h.Cell().BorderBottom(1).BorderColor(akzent).PaddingVertical(4).PaddingHorizontal(2)
                    .DefaultTextStyle(s => s.SemiBold().FontSize(8.5f))
                    .Row(r =>
                    {
                        r.ConstantItem(9, Unit.Millimetre).Text("Pos.");
                        r.RelativeItem().Text("Bezeichnung");
                        r.ConstantItem(30, Unit.Millimetre).AlignRight().Text("Betrag €");
                    });
            });

            foreach (var p in m.Positionen)
            {
                t.Cell().ShowEntire()
                    .BorderBottom(0.5f).BorderColor(Linie).PaddingVertical(4).PaddingHorizontal(2)
                    .Row(r =>
                    {
                        r.ConstantItem(9, Unit.Millimetre).Text(p.Pos).FontColor(Grau);
                        r.RelativeItem().PaddingRight(4).Column(z =>
                        {
                            z.Item().Text(p.Bezeichnung).SemiBold();
                            if (!string.IsNullOrWhiteSpace(p.Beschreibung))
                            {
                                z.Item().PaddingTop(1).Text(p.Beschreibung).FontSize(8.5f).FontColor(Grau);
                            }
                        });
                        // Only the line total is shown; quantity and unit price are not printed in
                        // this layout.
                        r.ConstantItem(30, Unit.Millimetre).AlignRight().Text(p.Gesamt);
                    });
            }
        });
    }

    // ══════════════════════════════════════════════ Summen

    private static void Summenblock(IContainer c, BelegDruckModell m, string akzent)
    {
        // Summen is printed in the order given. Which line is emphasised depends only on the
        // Hervorgehoben flag of each line.
        c.PaddingTop(4).Column(col =>
        {
            foreach (var zeile in m.Summen)
            {
                if (zeile.Hervorgehoben)
                {
                    // An emphasised line, such as the total due, gets an accent rule above it and
                    // 11 pt semibold text.
                    col.Item().PaddingTop(2).BorderTop(1).BorderColor(akzent).PaddingTop(4)
                        .Row(r =>
                        {
                            r.RelativeItem().Text(zeile.Bezeichnung).SemiBold().FontSize(11);
                            // AutoItem sizes the amount to its text, so the label column takes the
                            // remaining width and amounts line up on the right edge.
                            r.AutoItem().Text(zeile.Betrag).SemiBold().FontSize(11);
                        });
                }
                else
                {
                    col.Item().PaddingVertical(1).Row(r =>
                    {
                        r.RelativeItem().Text(zeile.Bezeichnung).FontColor(Grau);
                        r.AutoItem().Text(zeile.Betrag);
                    });
                }
            }
        });
    }

    // ══════════════════════════════════════════════ Fußzeile

    private static void Fusszeile(IContainer c, BelegDruckModell m)
    {
        var absender = m.Absender;
        c.Column(col =>
        {
            col.Item().LineHorizontal(0.5f).LineColor(Linie);
            // The footer has three equal columns: address and mandatory details, contact data, and
            // bank and tax data.
            col.Item().PaddingTop(4).DefaultTextStyle(s => s.FontSize(7f).FontColor(Grau).LineHeight(1.3f)).Row(r =>
            {
                r.RelativeItem().Column(s =>
                {
                    s.Item().Text(absender.Firmenname).SemiBold();
                    s.Item().Text(absender.Strasse);
                    s.Item().Text(absender.Plz + " " + absender.Ort);
                    foreach (var z in absender.Pflichtangaben)
                    {
                        s.Item().Text(z);
                    }
                });
                r.RelativeItem().Column(s =>
                {
                    // Blank contact and bank fields are skipped, so no labels are left without a
                    // value.
                    if (!string.IsNullOrWhiteSpace(absender.Telefon)) s.Item().Text("Tel. " + absender.Telefon);
                    if (!string.IsNullOrWhiteSpace(absender.Email)) s.Item().Text(absender.Email);
                    if (!string.IsNullOrWhiteSpace(absender.Website)) s.Item().Text(absender.Website);
                });
                r.RelativeItem().Column(s =>
                {
                    if (!string.IsNullOrWhiteSpace(absender.Bankname)) s.Item().Text(absender.Bankname);
                    if (!string.IsNullOrWhiteSpace(absender.Iban)) s.Item().Text("IBAN " + absender.Iban);
                    if (!string.IsNullOrWhiteSpace(absender.Bic)) s.Item().Text("BIC " + absender.Bic);
                    if (!string.IsNullOrWhiteSpace(absender.Steuernummer)) s.Item().Text("Steuernummer " + absender.Steuernummer);
                    if (!string.IsNullOrWhiteSpace(absender.UstIdNr)) s.Item().Text("USt-IdNr. " + absender.UstIdNr);
                });
            });

            // The counter reads, for example, "Seite 2 von 3". TotalPages is resolved after the
            // whole document has been laid out.
            col.Item().PaddingTop(3).AlignRight().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7).FontColor(Grau));
                t.Span("Seite ");
                t.CurrentPageNumber();
                t.Span(" von ");
                t.TotalPages();
            });
        });
    }

    // ══════════════════════════════════════════════ Hilfen

    private static byte[] QrPng(string inhalt)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level M lets a scanner still read the code if part of it is damaged.
        using var data = generator.CreateQrCode(inhalt, QRCodeGenerator.ECCLevel.M);
        // Each QR module is drawn as 12 pixels, which gives a large source image that is then
        // scaled down into the 24 mm slot.
        return new PngByteQRCode(data).GetGraphic(12);
    }

    /// <summary>
    /// Only "#RRGGBB" is accepted, and it is upper-cased: "#1a2b3c" becomes "#1A2B3C". Inputs such
    /// as "#abc" or "1a2b3c" fall back to "#2563EB".
    /// </summary>
    private static string Farbe(string hex)
        => hex.Length == 7 && hex[0] == '#' && hex[1..].All(Uri.IsHexDigit)
            ? hex.ToUpperInvariant()
            : "#2563EB";
}
