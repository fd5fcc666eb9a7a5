/*
 * Turns prepared print models into PDF byte arrays with QuestPDF, one public method per document:
 * an e-invoice reading copy, a two-section EÜR report with booking list, a data-subject access
 * report, a GoBD process documentation, and a trip log or mileage self-receipt. Each method builds
 * the layout fluently inside Document.Create, runs every page section through Seite for size,
 * margins and base text style and through Fuss for the footer, then returns the bytes from
 * GeneratePdf. Private helpers supply the shared pieces such as header cells, key-figure boxes,
 * sum rows and per-table cell styles. The access report and the process documentation are
 * generated with PDF/A-3B conformance settings; the other documents get no such setting. No state
 * is kept between calls beyond the colour constants and the license set once in the static
 * constructor.
 */
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Fahrten;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Verfahrensdoku;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Gewerbe.Documents;

/// <summary>PDF-Ausgabe für Berichte, E-Rechnungs- und EÜR-Übersichten.</summary>
public sealed class BerichtPdfErzeuger : IBerichtPdfErzeuger
{
    /// <summary>
    /// Colour constants shared by all documents: Text is the default text colour set in Seite, Grau
    /// marks secondary labels and footers, Linie draws rules and cell borders, and Akzent colours
    /// titles and table header underlines.
    /// </summary>
    private const string Text = "#1F2937";
    private const string Grau = "#6B7280";
    private const string Linie = "#E5E7EB";
    private const string Akzent = "#2563EB";
    private const float Spaltenabstand = 4f;

    /// <summary>
    /// Runs once before the type is first used, so the QuestPDF license type is set before any
    /// Document.Create call here; QuestPDF refuses to generate documents without a configured
    /// license type.
    /// </summary>
    static BerichtPdfErzeuger() => Settings.License = LicenseType.Professional;

    //  ── E-Rechnung als lesbarer Ausdruck (Lesekopie, kein PDF/A-3!) ─────────

    public byte[] ERechnungLesekopie(ERechnungDaten d)
    {
        // Builds a single page section; QuestPDF flows the content onto further pages when there
        // are many positions, and the header and footer are drawn on each of those pages.
        return Document.Create(doc => doc.Page(p =>
        {
            Seite(p);
            p.Header().Column(c =>
            {
                c.Item().Text("E-Rechnung – Lesekopie")
                 .FontSize(16).SemiBold().FontColor(Akzent);
                c.Item().Text($"{d.Format} · Maßgeblich ist die elektronische Originaldatei (XML).")
                 .FontSize(8.5f).FontColor(Grau);
                c.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Linie);
            });

            p.Content().PaddingTop(12).Column(c =>
            {
                c.Spacing(10);

                // Three equal-width columns hold seller, buyer and key invoice data; optional
                // seller lines are skipped rather than printed empty, so the columns can end at
                // different heights.
                c.Item().Row(r =>
                {
                    r.RelativeItem().Column(s =>
                    {
                        s.Item().Text("Rechnungssteller").FontSize(8.5f).FontColor(Grau);
                        s.Item().Text(d.Verkaeufer).SemiBold();
                        // The address is checked by length, so it must not be null; an empty
                        // string simply drops the line.
                        if (d.VerkaeuferAnschrift.Length > 0) s.Item().Text(d.VerkaeuferAnschrift);
                        if (d.VerkaeuferUstIdNr is { } vs) s.Item().Text($"USt-IdNr. {vs}");
                        if (d.VerkaeuferSteuernummer is { } vst) s.Item().Text($"Steuernummer {vst}");
                    });
                    r.RelativeItem().Column(s =>
                    {
                        s.Item().Text("Rechnungsempfänger").FontSize(8.5f).FontColor(Grau);
                        s.Item().Text(d.Kaeufer).SemiBold();
                    });
                    r.RelativeItem().Column(s =>
                    {
                        Info(s, "Rechnungsnummer", d.Rechnungsnummer);
                        // A missing date prints an en dash instead of a formatted date, so the
                        // label/value pair is still shown.
                        Info(s, "Rechnungsdatum", d.Rechnungsdatum is { } rd ? Geld.FormatDatum(rd) : "–");
                        Info(s, "Fällig am", d.FaelligAm is { } f ? Geld.FormatDatum(f) : "–");
                    });
                });

                //  Positionen
                c.Item().Table(t =>
                {
                    // Six columns; Bezeichnung gets whatever is left after the fixed 275 points,
                    // which on A4 with 20 mm margins (about 481.9 points usable) is roughly 207
                    // points.
                    t.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn();
                        cd.ConstantColumn(55);
                        cd.ConstantColumn(45);
                        cd.ConstantColumn(65);
                        cd.ConstantColumn(40);
                        cd.ConstantColumn(70);
                    });
                    // Cells declared in t.Header are repeated on each page the table spans. The
                    // bool in each tuple right-aligns numeric columns, and the order of the tuples
                    // must match ColumnsDefinition.
                    t.Header(h =>
                    {
                        foreach (var (titel, rechts) in new[]
                        {
                            ("Bezeichnung", false), ("Menge", true), ("Einheit", false),
                            ("Einzelpreis", true), ("USt", true), ("Gesamt", true)
                        })
                        {
                            // Header style is built inline instead of through Kopf, using 2-point
                            // horizontal padding so the titles line up with the PositionsZelle
                            // cells below rather than Kopf's 4 points.
                            IContainer zelle = h.Cell().BorderBottom(1).BorderColor(Akzent)
                                .PaddingVertical(4).PaddingHorizontal(2);
                            if (rechts) zelle = zelle.AlignRight();
                            zelle.Text(titel).FontSize(8.5f).SemiBold();
                        }
                    });

                    // Cells are placed left to right and wrap to the next row after six, so each
                    // position must emit exactly six cells or every following row shifts.
                    foreach (ERechnungPosition pos in d.Positionen)
                    {
                        t.Cell().Element(PositionsZelle).Text(pos.Bezeichnung);
                        t.Cell().Element(PositionsZelle).AlignRight().Text(Geld.FormatMenge(pos.Menge));
                        t.Cell().Element(PositionsZelle).Text(pos.Einheit);
                        t.Cell().Element(PositionsZelle).AlignRight().Text(Geld.FormatOhneWaehrung(pos.Einzelpreis));
                        t.Cell().Element(PositionsZelle).AlignRight().Text(Geld.FormatProzent(pos.UstSatz));
                        t.Cell().Element(PositionsZelle).AlignRight().Text(Geld.FormatOhneWaehrung(pos.Gesamt));
                    }
                });

                //  Summen
                c.Item().AlignRight().Width(220).Column(s =>
                {
                    Summe(s, "Summe netto", d.Netto);
                    Summe(s, "Umsatzsteuer", d.Steuer);
                    Summe(s, "Gesamtbetrag", d.Brutto, fett: true);
                    // The extra payable row appears only when it differs from the gross total:
                    // Brutto 119.00 with Zahlbetrag 100.00 shows both rows, while equal values
                    // show only Gesamtbetrag.
                    if (d.Zahlbetrag != d.Brutto)
                        Summe(s, "Zu zahlen", d.Zahlbetrag, fett: true);
                });

                // The payment block is drawn only when there is something to show, a non-null IBAN
                // or non-blank terms. The BIC is appended only as part of the IBAN line, so a BIC
                // without an IBAN is not printed.
                if (d.Iban is not null || !string.IsNullOrWhiteSpace(d.Zahlungsbedingungen))
                {
                    c.Item().Column(s =>
                    {
                        s.Item().Text("Zahlung").SemiBold();
                        if (d.Iban is { } iban)
                            s.Item().Text($"IBAN {Iban.Formatiere(iban)}" +
                                          (d.Bic is { } bic ? $" · BIC {bic}" : ""));
                        if (!string.IsNullOrWhiteSpace(d.Zahlungsbedingungen))
                            s.Item().Text(d.Zahlungsbedingungen);
                    });
                }

                // Notes appear in a shaded box with one bullet line each; an empty list omits the
                // box completely.
                if (d.Pruefhinweise.Count > 0)
                {
                    c.Item().Background("#FEF3C7").Padding(8).Column(s =>
                    {
                        s.Item().Text("Prüfhinweise").SemiBold();
                        foreach (string hinweis in d.Pruefhinweise)
                            s.Item().Text("• " + hinweis);
                    });
                }
            });

            Fuss(p, "Lesekopie erzeugt mit Josta");
        }))
        .GeneratePdf();
    }

    //  ── EÜR-Übersicht ───────────────────────────────────────────────────────

    public byte[] EuerUebersicht(EuerErgebnis e, AbsenderDaten a,
        IReadOnlyList<EuerBuchungszeile> buchungen)
    {
        // Two page sections share one document: the first holds the report, the second begins on a
        // fresh page with the booking list. Both use the same Seite setup but their own footer
        // text.
        return Document.Create(doc =>
        {
            //  ── Seite 1: Bericht
            doc.Page(p =>
            {
                Seite(p);
                p.Header().Column(c =>
                {
                    c.Item().Text($"Einnahmen-Überschuss-Rechnung {e.Jahr}")
                     .FontSize(18).SemiBold().FontColor(Akzent);
                    c.Item().Text($"{a.Firmenname} · {a.Strasse}, {a.Plz} {a.Ort}")
                     .FontColor(Grau);
                    // Optional header facts; null entries are filtered out before joining. With a
                    // blank Steuernummer and Kleinunternehmer true the line reads
                    // "Kleinunternehmer gemäß § 19 UStG · Zeitraum 01.01.–31.12." followed by the
                    // year.
                    string?[] zusaetze =
                    {
                        string.IsNullOrWhiteSpace(a.Steuernummer) ? null : $"Steuernummer {a.Steuernummer}",
                        e.Kleinunternehmer ? "Kleinunternehmer gemäß § 19 UStG" : "Regelbesteuerung",
                        $"Zeitraum 01.01.–31.12.{e.Jahr}"
                    };
                    c.Item().Text(string.Join(" · ", zusaetze.Where(s => s is not null)))
                     .FontSize(8.5f).FontColor(Grau);
                    c.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Linie);
                });

                p.Content().PaddingTop(12).Column(c =>
                {
                    c.Spacing(14);

                    //  Kennzahlen
                    c.Item().Row(r =>
                    {
                        // Three equal boxes separated by 10-point fixed spacers; Kennzahl formats
                        // the decimal amount itself.
                        Kennzahl(r.RelativeItem(), "Betriebseinnahmen", e.SummeEinnahmen);
                        r.ConstantItem(10);
                        Kennzahl(r.RelativeItem(), "Betriebsausgaben", e.SummeAusgaben);
                        r.ConstantItem(10);
                        // A result of exactly zero is labelled Gewinn; a negative result switches
                        // the label to Verlust while the value is passed on unchanged.
                        Kennzahl(r.RelativeItem(),
                            e.Gewinn >= 0 ? "Gewinn" : "Verlust", e.Gewinn);
                    });

                    //  Tabelle Einnahmen
                    c.Item().Element(x => Tabelle(x, "Betriebseinnahmen", e.Einnahmen, false));

                    //  Tabelle Ausgaben
                    c.Item().Element(x => Tabelle(x, "Betriebsausgaben", e.Ausgaben, true));

                    //  Anlagen
                    if (e.Anlagen.Count > 0)
                    {
                        // The asset register is added only when there are assets, so without any
                        // no heading or empty table appears.
                        c.Item().Column(s =>
                        {
                            s.Item().Text("Anlagenverzeichnis (lineare Abschreibung)")
                             .FontSize(11).SemiBold();
                            s.Item().Table(t =>
                            {
                                // Seven columns; the fixed widths add up to 365 points, leaving
                                // about 117 points of the A4 text width for Wirtschaftsgut.
                                t.ColumnsDefinition(cd =>
                                {
                                    cd.ConstantColumn(70);
                                    cd.RelativeColumn();
                                    cd.ConstantColumn(60);
                                    cd.ConstantColumn(70);
                                    cd.ConstantColumn(35);
                                    cd.ConstantColumn(65);
                                    cd.ConstantColumn(65);
                                });
                                // These header cells are ordinary table cells, not a t.Header
                                // section, so they fill the first row and are not repeated when
                                // the table breaks across pages. The seven titles line up with the
                                // seven cells written per asset.
                                foreach ((string titel, bool rechts) in new[]
                                {
                                    ("Nr.", false), ("Wirtschaftsgut", false), ("Anschaffung", false),
                                    ("Kosten", true), ("ND", true), ($"AfA {e.Jahr}", true), ("Restwert", true)
                                })
                                    Kopf(t.Cell(), titel, rechts, 8.5f);
                                foreach (AnlageZeile az in e.Anlagen)
                                {
                                    t.Cell().Element(AnlagenZelle).Text(az.Nummer);
                                    t.Cell().Element(AnlagenZelle).Text(az.Beschreibung);
                                    t.Cell().Element(AnlagenZelle).Text(Geld.FormatDatum(az.Anschaffung));
                                    t.Cell().Element(AnlagenZelle).AlignRight()
                                     .Text(Geld.FormatOhneWaehrung(az.Anschaffungskosten));
                                    // Useful life prints as the number followed by " J.", for
                                    // example 3 becomes "3 J.".
                                    t.Cell().Element(AnlagenZelle).AlignRight().Text($"{az.Nutzungsdauer} J.");
                                    t.Cell().Element(AnlagenZelle).AlignRight().Text(Geld.FormatOhneWaehrung(az.AfaJahr));
                                    t.Cell().Element(AnlagenZelle).AlignRight().Text(Geld.FormatOhneWaehrung(az.Restwert));
                                }
                            });
                        });
                    }

                    if (e.Hinweise.Count > 0)
                    {
                        c.Item().Background("#FEF3C7").Padding(8).Column(s =>
                        {
                            s.Item().Text("Hinweise").SemiBold();
                            foreach (string h in e.Hinweise)
                                s.Item().Text("• " + h);
                        });
                    }

                    c.Item().Text("Die Bezeichnungen orientieren sich an der Anlage EÜR; die Zeilennummern " +
                                  "bitte im aktuellen Formular (ELSTER) nachsehen. Diese Übersicht ist eine " +
                                  "Arbeitshilfe und ersetzt keine Steuerberatung.")
                     .FontSize(8).FontColor(Grau);
                });

                Fuss(p, $"EÜR {e.Jahr} · {a.Firmenname}");
            });

            //  ── Seite 2: Buchungsliste (Verprobung)
            doc.Page(p =>
            {
                // A second Page call forces the booking list onto a new page no matter how much
                // room the report left.
                Seite(p);
                p.Header().Text($"Buchungsliste {e.Jahr}")
                 .FontSize(14).SemiBold().FontColor(Akzent);
                p.Content().PaddingTop(8).Table(t =>
                {
                    // The five fixed columns total 302 points, so Partner and Kategorie share the
                    // remaining roughly 180 points equally, about 90 each.
                    t.ColumnsDefinition(cd =>
                    {
                        cd.ConstantColumn(56);
                        cd.ConstantColumn(50);
                        cd.ConstantColumn(72);
                        cd.RelativeColumn();
                        cd.RelativeColumn();
                        cd.ConstantColumn(66);
                        cd.ConstantColumn(58);
                    });
                    t.Header(h =>
                    {
                        foreach (var (titel, rechts) in new[]
                        {
                            ("Datum", false), ("Art", false), ("Nr.", false), ("Partner", false),
                            ("Kategorie", false), ("Betrag", true), ("Bezahlt", false)
                        })
                            Kopf(h.Cell(), titel, rechts, 8f);
                    });
                    // One row of seven cells per booking in the order the caller supplied; nothing
                    // is sorted or filtered here.
                    foreach (EuerBuchungszeile z in buchungen)
                    {
                        t.Cell().Element(BuchungsZelle).Text(Geld.FormatDatum(z.Datum));
                        t.Cell().Element(BuchungsZelle).Text(z.Art);
                        t.Cell().Element(BuchungsZelle).Text(z.Nummer);
                        t.Cell().Element(BuchungsZelle).Text(z.Partner);
                        t.Cell().Element(BuchungsZelle).Text(z.Kategorie);
                        t.Cell().Element(BuchungsZelle).AlignRight().Text(Geld.FormatOhneWaehrung(z.Betrag));
                        // A booking without Zahlungsdatum shows "offen" instead of a date.
                        t.Cell().Element(BuchungsZelle).Text(z.Zahlungsdatum is { } zd ? Geld.FormatDatum(zd) : "offen");
                    }
                });
                Fuss(p, $"Buchungsliste {e.Jahr} · {a.Firmenname}");
            });
        })
        .GeneratePdf();
    }

    //  ── Datenauskunft (Art. 15 DSGVO) ───────────────────────────────────────

    public byte[] Datenauskunft(DatenauskunftDruck d)
    {
        // Single page section; unlike the reading copy, this document is generated with PDF/A-3B
        // conformance through WithSettings.
        return Document.Create(doc => doc.Page(p =>
        {
            Seite(p);
            p.Header().Column(c =>
            {
                c.Item().Text("Auskunft nach Art. 15 DSGVO").FontSize(16).SemiBold().FontColor(Akzent);
                c.Item().Text("Stand " + Geld.FormatDatum(d.Datum)).FontSize(8.5f).FontColor(Grau);
                c.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Linie);
            });

            p.Content().PaddingTop(12).Column(c =>
            {
                c.Spacing(12);
                c.Item().Row(r =>
                {
                    r.RelativeItem().Column(s =>
                    {
                        s.Item().Text("Verantwortlicher").FontSize(8.5f).FontColor(Grau);
                        s.Item().Text(d.Verantwortlicher.Firmenname).SemiBold();
                        s.Item().Text(d.Verantwortlicher.Ruecksendezeile);
                        // Only non-blank phone and email are joined, so a single value prints
                        // without a separator, and the line is skipped when both are blank.
                        string kontakt = string.Join(" · ",
                            new[] { d.Verantwortlicher.Telefon, d.Verantwortlicher.Email }
                                .Where(x => !string.IsNullOrWhiteSpace(x)));
                        if (kontakt.Length > 0) s.Item().Text(kontakt);
                    });
                    r.RelativeItem().Column(s =>
                    {
                        s.Item().Text("Betroffene Person / Kunde").FontSize(8.5f).FontColor(Grau);
                        // Betroffener is a prepared list of text lines, each printed as its own
                        // row.
                        foreach (string z in d.Betroffener)
                            s.Item().Text(z);
                    });
                });

                // Each section goes through the Abschnitt helper; a C# foreach variable is fresh
                // per iteration, so every lambda renders its own section.
                foreach (AuskunftAbschnitt abschnitt in d.Abschnitte)
                    c.Item().Element(x => Abschnitt(x, abschnitt));
            });

            Fuss(p, "Datenauskunft · " + d.Verantwortlicher.Firmenname);
        }))
        .WithSettings(new DocumentSettings { PDFA_Conformance = PDFA_Conformance.PDFA_3B })
        .GeneratePdf();
    }

    //  ── Verfahrensdokumentation (GoBD) ──────────────────────────────────────

    public byte[] Verfahrensdokumentation(VerfahrensdokuDruck d)
    {
        // Two page sections: a cover page with title, company lines, cover fields and table of
        // contents, then the chapters flowing over as many pages as needed and ending with the
        // approval block.
        return Document.Create(doc =>
        {
            //  ── Deckblatt
            doc.Page(p =>
            {
                Seite(p);
                p.Content().PaddingTop(60).Column(c =>
                {
                    c.Item().Text("Verfahrensdokumentation").FontSize(26).SemiBold().FontColor(Akzent);
                    c.Item().Text("nach den GoBD zur ordnungsmäßigen Führung und Aufbewahrung von " +
                                  "Büchern, Aufzeichnungen und Unterlagen in elektronischer Form")
                     .FontSize(11).FontColor(Grau);
                    c.Item().PaddingTop(30).Text(d.Unternehmen).FontSize(14).SemiBold();
                    foreach (string z in d.UnternehmenZeilen)
                        c.Item().Text(z);

                    c.Item().PaddingTop(30).Table(t =>
                    {
                        t.ColumnsDefinition(cd =>
                        {
                            // The label column is fixed at 45 mm and the value column takes the
                            // rest of the width.
                            cd.ConstantColumn(45, Unit.Millimetre);
                            cd.RelativeColumn();
                        });
                        // Deckblatt is read as name/value pairs, one two-cell row per pair, which
                        // keeps the table at exactly two columns.
                        foreach ((string name, string wert) in d.Deckblatt)
                        {
                            t.Cell().PaddingVertical(3).Text(name).FontColor(Grau);
                            t.Cell().PaddingVertical(3).Text(wert);
                        }
                    });

                    c.Item().PaddingTop(30).Text("Inhalt").SemiBold();
                    // Chapters are numbered from 1 by list position; the content pages use the
                    // same Select index, so the numbers on the cover and in the headings match.
                    foreach (var (k, i) in d.Kapitel.Select((k, i) => (k, i)))
                        c.Item().Text($"{i + 1}. {k.Titel}");
                });
                Fuss(p, $"Verfahrensdokumentation {d.Unternehmen} · Version {d.Version}");
            });

            //  ── Inhalt
            doc.Page(p =>
            {
                Seite(p);
                p.Content().Column(c =>
                {
                    c.Spacing(6);
                    foreach (var (kapitel, i) in d.Kapitel.Select((k, i) => (k, i)))
                    {
                        // Every chapter heading except the first gets 14 points of extra space
                        // above it, so the content page starts flush at the top.
                        c.Item().PaddingTop(i == 0 ? 0 : 14)
                         .Text($"{i + 1}. {kapitel.Titel}").FontSize(13).SemiBold().FontColor(Akzent);
                        foreach (DokuAbschnitt abschnitt in kapitel.Abschnitte)
                        {
                            // The section heading is optional; with a null Ueberschrift only the
                            // paragraphs are printed.
                            if (abschnitt.Ueberschrift is { } u)
                                c.Item().PaddingTop(4).Text(u).SemiBold();
                            foreach (string absatz in abschnitt.Absaetze)
                            {
                                // Paragraphs beginning with a bullet and a space, compared
                                // ordinally, are indented 10 points to read as list items; the
                                // bullet stays part of the printed text.
                                if (absatz.StartsWith("• ", StringComparison.Ordinal))
                                    c.Item().PaddingLeft(10).Text(absatz);
                                else
                                    c.Item().Text(absatz);
                            }
                        }
                    }

                    c.Item().PaddingTop(30).Text("Freigabe").FontSize(13).SemiBold().FontColor(Akzent);
                    c.Item().Text("Diese Verfahrensdokumentation beschreibt die tatsächlich gelebte Praxis. " +
                                  "Änderungen werden mit neuer Version dokumentiert; frühere Versionen werden aufbewahrt.");
                    // Signature area: two equal columns with a 12 mm gap, each using a top border
                    // as the line to sign on and a small caption below it.
                    c.Item().PaddingTop(36).Row(r =>
                    {
                        r.RelativeItem().Column(s =>
                        {
                            s.Item().BorderTop(0.75f).BorderColor(Grau).PaddingTop(2)
                             .Text("Ort, Datum").FontSize(8).FontColor(Grau);
                        });
                        r.ConstantItem(12, Unit.Millimetre);
                        r.RelativeItem().Column(s =>
                        {
                            s.Item().BorderTop(0.75f).BorderColor(Grau).PaddingTop(2)
                             .Text("Unterschrift (" + d.Verantwortlich + ")").FontSize(8).FontColor(Grau);
                        });
                    });
                });
                Fuss(p, $"Verfahrensdokumentation {d.Unternehmen} · Version {d.Version} vom {Geld.FormatDatum(d.Datum)}");
            });
        })
        .WithSettings(new DocumentSettings { PDFA_Conformance = PDFA_Conformance.PDFA_3B })
        .GeneratePdf();
    }

    /// <summary>
    /// Renders one access-report section: title, optional text, then a table only if columns are
    /// defined. With no columns it stops after the text even when rows exist; with columns but no
    /// rows it prints "– keine –" instead of an empty table.
    /// </summary>
    private static void Abschnitt(IContainer c, AuskunftAbschnitt a) => c.Column(s =>
    {
        s.Item().Text(a.Titel).SemiBold().FontColor(Akzent);
        // The property pattern needs a non-null string of at least one character, so both null and
        // empty text are skipped.
        if (a.Text is { Length: > 0 } txt)
            s.Item().Text(txt);
        if (a.Spalten.Count == 0)
            return;
        if (a.Zeilen.Count == 0)
        {
            s.Item().Text("– keine –").FontColor(Grau);
            return;
        }
        s.Item().PaddingTop(4).Table(t =>
        {
            // One equal relative column per column name.
            t.ColumnsDefinition(cd => { foreach (var _ in a.Spalten) cd.RelativeColumn(); });
            t.Header(h =>
            {
                foreach (string spalte in a.Spalten)
                    Kopf(h.Cell(), spalte);
            });
            // Cells wrap after Spalten.Count entries, so every row must hold exactly one value per
            // column; a shorter or longer row shifts all following values.
            foreach (var zeile in a.Zeilen)
                foreach (string wert in zeile)
                    t.Cell().BorderBottom(0.5f).BorderColor(Linie)
                     .PaddingVertical(3).PaddingHorizontal(4)
                     .Text(wert).FontSize(8.5f);
        });
    });

    //  ── Fahrtenbuch / Eigenbeleg (§ 6 Abs. 1 Nr. 4 EStG) ────────────────────

    public byte[] Fahrtenbuch(FahrtenbuchDruck d)
    {
        // One layout serves both documents: IstEigenbeleg switches the title, footer and closing
        // note between mileage self-receipt and trip log, while the figures and the trip table are
        // built the same way.
        return Document.Create(doc => doc.Page(p =>
        {
            Seite(p);
            var a = d.Absender;
            string titel = d.IstEigenbeleg ? "Eigenbeleg Kilometerpauschale" : "Fahrtenbuch";
            p.Header().Column(c =>
            {
                c.Item().Text(titel).FontSize(18).SemiBold().FontColor(Akzent);
                c.Item().Text($"{a.Firmenname} · {a.Strasse}, {a.Plz} {a.Ort}").FontColor(Grau);
                c.Item().Text($"{d.Fahrzeug} · {d.Fahrzeugart} · " +
                              $"Zeitraum {Geld.FormatDatum(d.Von)} – {Geld.FormatDatum(d.Bis)}")
                    .FontSize(8.5f).FontColor(Grau);
                c.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Linie);
            });

            p.Content().PaddingTop(10).Column(c =>
            {
                c.Spacing(10);

                // Four key-figure boxes with 8-point spacers; the last box shows the allowance
                // when Pauschale has a value and the private share otherwise.
                c.Item().Row(r =>
                {
                    KennzahlText(r.RelativeItem(), "Geschäftlich",
                        Geld.FormatMenge(d.Summen.Geschaeftlich) + " km");
                    r.ConstantItem(8);
                    KennzahlText(r.RelativeItem(), "Wohnung – Betrieb",
                        Geld.FormatMenge(d.Summen.WohnungBetrieb) + " km");
                    r.ConstantItem(8);
                    KennzahlText(r.RelativeItem(), "Privat", Geld.FormatMenge(d.Summen.Privat) + " km");
                    r.ConstantItem(8);
                    // A null Satz prints as 0 in the label of the allowance box.
                    if (d.Pauschale is { } pauschale)
                        KennzahlText(r.RelativeItem(), $"Pauschale ({Geld.Format(d.Satz ?? 0)}/km)",
                            Geld.Format(pauschale));
                    else
                        KennzahlText(r.RelativeItem(), "Privatanteil", $"{d.Summen.PrivatAnteil:0.0} %");
                });

                c.Item().Table(t =>
                {
                    // The fixed widths total 250 points; the remaining roughly 232 points split
                    // 1.3 to 1, about 131 for Start – Ziel and 101 for Zweck / Kunde.
                    t.ColumnsDefinition(cd =>
                    {
                        cd.ConstantColumn(52);
                        cd.ConstantColumn(62);
                        cd.RelativeColumn(1.3f);
                        cd.RelativeColumn(1);
                        cd.ConstantColumn(48);
                        cd.ConstantColumn(48);
                        cd.ConstantColumn(40);
                    });
                    t.Header(h =>
                    {
                        foreach (var (titelsp, rechts) in new[]
                        {
                            ("Datum", false), ("Art", false), ("Start – Ziel", false), ("Zweck / Kunde", false),
                            ("km Beginn", true), ("km Ende", true), ("km", true)
                        })
                            Kopf(h.Cell(), titelsp, rechts, 8f);
                    });
                    foreach (FahrtDruckZeile z in d.Fahrten)
                    {
                        t.Cell().Element(FahrtZelle).Text(Geld.FormatDatum(z.Datum));
                        t.Cell().Element(FahrtZelle).Text(z.Art);
                        t.Cell().Element(FahrtZelle).Text(z.Strecke);
                        t.Cell().Element(FahrtZelle).Text(z.Zweck);
                        // Missing odometer readings still emit an empty cell, so each trip keeps
                        // seven cells and the grid stays aligned.
                        t.Cell().Element(FahrtZelle).AlignRight().Text(z.KmStart ?? "");
                        t.Cell().Element(FahrtZelle).AlignRight().Text(z.KmEnde ?? "");
                        t.Cell().Element(FahrtZelle).AlignRight().Text(Geld.FormatMenge(z.Kilometer));
                    }
                });

                if (d.Hinweise.Count > 0)
                {
                    c.Item().Background("#FEF3C7").Padding(8).Column(s =>
                    {
                        s.Item().Text("Hinweise").SemiBold();
                        foreach (string h in d.Hinweise)
                            s.Item().Text("• " + h);
                    });
                }

                // The closing note follows the same IstEigenbeleg switch as the title.
                c.Item().Text(d.IstEigenbeleg
                        ? "Eigenbeleg über betriebliche Fahrten mit einem Fahrzeug des Privatvermögens. " +
                          "Angesetzt ist die Kilometerpauschale je gefahrenem Kilometer."
                        : "Auszug aus dem elektronischen Fahrtenbuch. Festgeschriebene Fahrten sind " +
                          "unveränderlich, Änderungen davor stehen im Änderungsprotokoll.")
                    .FontSize(8).FontColor(Grau);
            });

            Fuss(p, titel + " · " + a.Firmenname);
        }))
        .GeneratePdf();
    }

    /// <summary>
    /// Same box as Kennzahl but for already formatted strings such as kilometres or percentages,
    /// with the value at 13 instead of 14 points.
    /// </summary>
    private static void KennzahlText(IContainer c, string titel, string wert) =>
        c.Border(0.5f).BorderColor(Linie).Padding(8).Column(s =>
        {
            s.Item().Text(titel).FontSize(8.5f).FontColor(Grau);
            s.Item().Text(wert).FontSize(13).SemiBold();
        });

    //  ── Gestaltungselemente ─────────────────────────────────────────────────

    private static void Kopf(IContainer zelle, string titel, bool rechts = false, float groesse = 8.5f)
    {
        // Shared header cell: accent underline, padding, optional right alignment and a semibold
        // title; the size parameter lets the denser tables use 8 points.
        IContainer c = zelle.BorderBottom(1).BorderColor(Akzent)
            .PaddingVertical(3).PaddingHorizontal(4);
        if (rechts) c = c.AlignRight();
        c.Text(titel).FontSize(groesse).SemiBold();
    }

    private static void Seite(PageDescriptor p)
    {
        // Every page section calls this first so all documents share A4, 20 mm margins and a
        // 9.5-point base style; FontSize calls on individual texts override that base.
        p.Size(PageSizes.A4);
        p.Margin(20, Unit.Millimetre);
        p.DefaultTextStyle(t => t.FontSize(9.5f).FontColor(Text).LineHeight(1.25f));
    }

    /// <summary>
    /// Footer row with the caption on the left in the remaining width and the page counter on the
    /// right in an auto-sized cell just wide enough for "Seite n von m".
    /// </summary>
    private static void Fuss(PageDescriptor p, string text) =>
        p.Footer().Row(r =>
        {
            r.RelativeItem().Text(text).FontSize(7.5f).FontColor(Grau);
            r.AutoItem().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7.5f).FontColor(Grau));
                t.Span("Seite ");
                t.CurrentPageNumber();
                t.Span(" von ");
                t.TotalPages();
            });
        });

    /// <summary>
    /// Label above value, with 3 points below the value to separate consecutive pairs.
    /// </summary>
    private static void Info(ColumnDescriptor s, string titel, string wert)
    {
        s.Item().Text(titel).FontSize(8.5f).FontColor(Grau);
        s.Item().PaddingBottom(3).Text(wert);
    }

    /// <summary>
    /// Both text descriptors are kept so bold can be applied to label and amount together after
    /// they are created.
    /// </summary>
    private static void Summe(ColumnDescriptor s, string titel, decimal betrag, bool fett = false) =>
        s.Item().Row(r =>
        {
            TextBlockDescriptor links = r.RelativeItem().Text(titel);
            TextBlockDescriptor rechts = r.AutoItem().Text(Geld.Format(betrag));
            if (fett) { links.SemiBold(); rechts.SemiBold(); }
        });

    /// <summary>
    /// Key-figure box for money amounts, formatted here with Geld.Format.
    /// </summary>
    private static void Kennzahl(IContainer c, string titel, decimal betrag) =>
        c.Border(0.5f).BorderColor(Linie).Padding(8).Column(s =>
        {
            s.Item().Text(titel).FontSize(8.5f).FontColor(Grau);
            s.Item().Text(Geld.Format(betrag)).FontSize(14).SemiBold();
        });

    /// <summary>
    /// Renders one EÜR table, adding a column for non-deductible amounts only when
    /// mitNichtAbziehbar is set, as for the expenses. Header, data cells and the sum row must all
    /// add that optional column in step, or the cells shift.
    /// </summary>
    private static void Tabelle(IContainer c, string titel,
        IReadOnlyList<EuerZeile> zeilen, bool mitNichtAbziehbar)
    {
        c.Column(s =>
        {
            s.Item().Text(titel).FontSize(11).SemiBold();
            s.Item().Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    // Without the optional column the fixed widths total 110 points and the two
                    // relative columns share about 372 points 1.3 to 1 (about 210 and 162); with
                    // it, 180 fixed points leave about 302 (about 171 and 131).
                    cd.RelativeColumn(1.3f);
                    cd.RelativeColumn();
                    cd.ConstantColumn(35);
                    if (mitNichtAbziehbar)
                        cd.ConstantColumn(70);
                    cd.ConstantColumn(75);
                });
                t.Header(h =>
                {
                    Kopf(h.Cell(), "Bereich Anlage EÜR");
                    Kopf(h.Cell(), "Kategorie");
                    Kopf(h.Cell(), "Anz.", rechts: true);
                    if (mitNichtAbziehbar)
                        Kopf(h.Cell(), "nicht abziehbar", rechts: true);
                    Kopf(h.Cell(), "Betrag", rechts: true);
                });
                foreach (EuerZeile z in zeilen)
                {
                    t.Cell().Element(EuerZelle).Text(z.Position);
                    t.Cell().Element(EuerZelle).Text(z.Bezeichnung).FontColor(Grau);
                    t.Cell().Element(EuerZelle).AlignRight().Text(z.Anzahl.ToString());
                    // A zero non-deductible amount leaves the cell blank instead of printing 0,
                    // but the cell is still emitted so the row keeps its full width.
                    if (mitNichtAbziehbar)
                        t.Cell().Element(EuerZelle).AlignRight().Text(
                            z.NichtAbziehbar == 0 ? "" : Geld.FormatOhneWaehrung(z.NichtAbziehbar));
                    t.Cell().Element(EuerZelle).AlignRight().Text(Geld.FormatOhneWaehrung(z.Betrag));
                }
                // The label spans every column but the last, 4 of 5 with the extra column or 3 of
                // 4 without, so the total lands under Betrag.
                t.Cell().ColumnSpan(mitNichtAbziehbar ? 4u : 3u).PaddingTop(4).PaddingHorizontal(4)
                    .Text("Summe").SemiBold();
                // The total adds up only Betrag of the rows, not the non-deductible amounts; with
                // no rows it prints the formatted zero sum.
                t.Cell().Element(x => x.PaddingTop(4).PaddingHorizontal(4)).AlignRight()
                    .Text(Geld.Format(zeilen.Sum(z => z.Betrag))).SemiBold();
            });
            // The empty notice goes below the table, which is still drawn with its header and sum
            // row.
            if (zeilen.Count == 0)
                s.Item().Text("Keine Einträge.").FontColor(Grau);
        });
    }

    /// <summary>
    /// Cell style for e-invoice positions: a thin bottom rule and 2-point horizontal padding
    /// matching the header cells built inline there.
    /// </summary>
    private static IContainer PositionsZelle(IContainer x) =>
        x.BorderBottom(0.5f).BorderColor(Linie).PaddingVertical(3).PaddingHorizontal(2);

    /// <summary>
    /// Asset rows have no bottom rule, unlike the rows of the other tables.
    /// </summary>
    private static IContainer AnlagenZelle(IContainer x) => x.PaddingVertical(2).PaddingHorizontal(4);

    /// <summary>
    /// Booking and trip rows get an 8-point default text style so the dense lists fit, overriding
    /// the 9.5-point page default.
    /// </summary>
    private static IContainer BuchungsZelle(IContainer x) =>
        x.BorderBottom(0.5f).BorderColor(Linie).PaddingVertical(2).PaddingHorizontal(4)
         .DefaultTextStyle(s => s.FontSize(8));

    private static IContainer FahrtZelle(IContainer x) =>
        x.BorderBottom(0.5f).BorderColor(Linie).PaddingVertical(2).PaddingHorizontal(4)
         .DefaultTextStyle(s => s.FontSize(8));

    /// <summary>
    /// EÜR rows keep the page's base text size and use 3-point vertical padding.
    /// </summary>
    private static IContainer EuerZelle(IContainer x) =>
        x.BorderBottom(0.5f).BorderColor(Linie).PaddingVertical(3).PaddingHorizontal(4);
}
