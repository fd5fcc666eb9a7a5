/*
 * Builds one year's cash-basis profit statement from invoice payments and bookings. Berechne first
 * gathers raw income rows, expense rows, asset rows and review notes, then Verdichte groups each
 * list by position and label, summing amounts and counting receipts. The year a booking counts in
 * comes from ZuflussJahr or AbflussJahr, which apply the year-end ten-day rule through
 * ZehnTageJahr for recurring items. Cancelled bookings are dropped before any step that uses
 * bookings, and EuerErgebnis recomputes its totals from the grouped rows on each access.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Finanzen;

/// <summary>Berechnung der Einnahmenüberschussrechnung aus Rechnungs-Zahlungen und Buchungen.</summary>
public static class EuerBerechnung
{
    /// <summary>
    /// The kleinunternehmer argument governs bookings only, while each invoice payment carries its
    /// own Kleinunternehmer flag, so one year can contain rows under both income positions.
    /// </summary>
    public static EuerErgebnis Berechne(
        int jahr,
        IEnumerable<RechnungsZahlung> zahlungen,
        IEnumerable<Buchung> buchungen,
        bool kleinunternehmer)
    {
        // The fourth element is always 0 for income, and Verdichte receives it as Vorsteuer, so
        // every income row ends up with VorsteuerAbzug 0; tuple names differ but positions match.
        var ein = new List<(string Position, string Bezeichnung, decimal Netto, decimal Steuer)>();
        // For non-depreciated expenses the fourth element holds the non-deductible remainder,
        // which Verdichte sums into EuerZeile.VorsteuerAbzug.
        var aus = new List<(string Position, string Bezeichnung, decimal Betrag, decimal Vorsteuer)>();
        var anlagen = new List<AnlageZeile>();
        var hinweise = new List<string>();

        // 1) Einnahmen aus Rechnungs-Zahlungen (nach Zufluss-Prinzip)
        foreach (var z in zahlungen.Where(z => z.Datum.Year == jahr))
        {
            // Payments without invoice tax are booked whole, with no tax split.
            if (z.Kleinunternehmer || z.Rechnungssteuer == 0m)
            {
                ein.Add((z.Kleinunternehmer ? EuerKategorien.PositionKleinunternehmer : EuerKategorien.PositionSteuerpflichtig,
                         "Zahlungseingänge auf Rechnungen", z.Betrag, 0m));
            }
            else
            {
                // Netto- und Steueranteil aus dem Zahlungsbetrag herausrechnen
                var steueranteil = z.Rechnungsbrutto == 0m ? 0m : Geld.Runden(z.Betrag * z.Rechnungssteuer / z.Rechnungsbrutto);
                // Partial payments are split in proportion: 595 paid on an invoice of 1,190 gross
                // with 190 tax gives a tax share of 95 and 500 net.
                ein.Add((EuerKategorien.PositionSteuerpflichtig, "Zahlungseingänge auf Rechnungen", z.Betrag - steueranteil, 0m));
                ein.Add((EuerKategorien.PositionVereinnahmteUst, "Umsatzsteuer aus Zahlungseingängen", steueranteil, 0m));
            }
        }

        // Storniert bookings are excluded here, so they affect neither the rows nor any of the
        // notes below.
        var alle = buchungen.Where(b => !b.Storniert).ToList();

        // 2) Sonstige Einnahmen
        foreach (var b in alle.Where(b => b.Art == BuchungsArt.Einnahme && ZuflussJahr(b) == jahr))
        {
            var kategorie = b.KategorieInfo;
            if (kleinunternehmer)
            {
                // Only the generic key "einnahme" is redirected to the small-business position;
                // other categories keep their own position and book the gross amount without a VAT
                // row.
                ein.Add((kategorie.Schluessel == "einnahme" ? EuerKategorien.PositionKleinunternehmer : kategorie.EuerPosition,
                         kategorie.Bezeichnung, b.Brutto, 0m));
            }
            else
            {
                // Under standard taxation, income is booked net, and a separate VAT row follows
                // only when the booking has tax.
                ein.Add((kategorie.Schluessel == "einnahme" ? EuerKategorien.PositionSteuerpflichtig : kategorie.EuerPosition,
                         kategorie.Bezeichnung, b.Netto, 0m));
                if (b.Steuer != 0m)
                    ein.Add((EuerKategorien.PositionVereinnahmteUst, "Umsatzsteuer aus sonstigen Einnahmen", b.Steuer, 0m));
            }
        }

        // 3) Ausgaben und Abschreibungen
        foreach (var b in alle.Where(b => b.Art == BuchungsArt.Ausgabe))
        {
            var kategorie = b.KategorieInfo;
            // Without input-tax deduction the VAT is a cost, so gross becomes the base for
            // deduction and depreciation.
            var betragAnsatz = kleinunternehmer ? b.Brutto : b.Netto;   // ohne Vorsteuer-Recht: Brutto
            switch (kategorie.Abschreibung)
            {
                case Abschreibungsart.Keine:
                    // Ordinary expenses count only once paid, and only in the outflow year,
                    // including the ten-day rule.
                    if (b.IstBezahlt && AbflussJahr(b) == jahr)
                    {
                        // Entertainment at 70 %: a base of 100 gives 70 deductible and 30 kept as
                        // the remainder.
                        var abziehbar = Geld.Runden(betragAnsatz * kategorie.AbziehbarProzent / 100m);
                        aus.Add((kategorie.EuerPosition, kategorie.Bezeichnung, abziehbar, betragAnsatz - abziehbar));
                    }
                    break;
                case Abschreibungsart.Sofort:
                    // Immediate write-offs follow the document date's year, whether or not the
                    // booking is paid.
                    if (b.Belegdatum.Year == jahr)
                    {
                        aus.Add((kategorie.EuerPosition, kategorie.Bezeichnung, betragAnsatz, 0m));
                        // The limit check applies only to key "gwg"; "computer" is also Sofort but
                        // is never checked. The comparison is strict, so exactly 800 net passes.
                        if (kategorie.Schluessel == "gwg" && b.Netto > EuerKategorien.GwgGrenzeNetto)
                            hinweise.Add($"{b.Nummer}: {b.Netto.Format()} netto liegt über der GWG-Grenze " +
                                         "von 800 € – bitte als Anlagegut mit Abschreibung erfassen.");
                    }
                    break;
                case Abschreibungsart.Linear:
                    // A missing useful life falls back to one year.
                    var dauer = b.Nutzungsdauer ?? 1;
                    var afa = AfaRechner.AfaImJahr(betragAnsatz, b.Belegdatum, dauer, jahr);
                    // An asset row appears only if the asset was bought by this year and
                    // RestwertEndeJahr for the previous year is still positive, so fully
                    // written-off assets drop out of the list.
                    if (b.Belegdatum.Year <= jahr && AfaRechner.RestwertEndeJahr(betragAnsatz, b.Belegdatum, dauer, jahr - 1) > 0m)
                        anlagen.Add(new AnlageZeile(b.Nummer, b.Beschreibung, b.Belegdatum, betragAnsatz, dauer,
                                                     afa, AfaRechner.RestwertEndeJahr(betragAnsatz, b.Belegdatum, dauer, jahr)));
                    // The depreciation expense is added independently of the asset-row condition
                    // above, whenever afa is non-zero.
                    if (afa != 0m)
                        aus.Add((kategorie.EuerPosition, "Abschreibung Anlagegüter", afa, 0m));
                    break;
            }
            // gezahlte Vorsteuer (nur bei Regelbesteuerung)
            if (!kleinunternehmer && b.Steuer != 0m && b.IstBezahlt && AbflussJahr(b) == jahr)
                aus.Add((EuerKategorien.PositionVorsteuer, "Vorsteuer aus Ausgaben", b.Steuer, 0m));
        }

        // Hinweise
        var offeneAusgaben = alle.Where(b => b.Art == BuchungsArt.Ausgabe && !b.IstBezahlt &&
                                              b.Belegdatum.Year == jahr && b.KategorieInfo.Abschreibung == Abschreibungsart.Keine).ToList();
        // The note covers unpaid ordinary expenses dated in this year; depreciated categories are
        // left out because they do not depend on payment.
        if (offeneAusgaben.Count > 0)
            hinweise.Add($"{offeneAusgaben.Count} Ausgabe(n) über {offeneAusgaben.Sum(b => b.Brutto).Format()} sind noch nicht bezahlt und zählen erst im Jahr der Zahlung.");
        // Matching is by position text, so every row under the home-office position is summed;
        // Finde throws if the key is missing from the catalog.
        var homeofficeSumme = aus.Where(a => a.Position == EuerKategorien.Finde("homeoffice").EuerPosition).Sum(a => a.Betrag);
        if (homeofficeSumme > EuerKategorien.HomeofficeHoechstbetrag)
            hinweise.Add($"Die Homeoffice-Pauschale ({homeofficeSumme.Format()}) übersteigt den Höchstbetrag von " +
                         $"{EuerKategorien.HomeofficeHoechstbetrag.Format()}.");
        // Checks all uncancelled bookings of any year, not just this one.
        if (alle.Any(b => b.Art == BuchungsArt.Ausgabe && b.Kategorie == "ust-zahlung") && kleinunternehmer)
            hinweise.Add("Es sind Umsatzsteuer-Zahlungen erfasst, obwohl die Kleinunternehmerregelung eingestellt ist – bitte prüfen.");

        return new EuerErgebnis(jahr, kleinunternehmer, Verdichte(ein), Verdichte(aus), anlagen, hinweise);
    }

    /// <summary>Jahr des Abflusses (Ist-Versteuerung) einer bezahlten Buchung, inkl. Zehn-Tage-Regel.</summary>
    public static int AbflussJahr(Buchung b) => ZehnTageJahr(b, b.BezahltAm!.Value);

    /// <summary>Jahr des Zuflusses einer Einnahme, inkl. Zehn-Tage-Regel für wiederkehrende
    /// Einnahmen; ohne Zahlungsdatum zählt das Belegjahr.</summary>
    public static int ZuflussJahr(Buchung b) => b.BezahltAm is { } bezahlt ? ZehnTageJahr(b, bezahlt) : b.Belegdatum.Year;

    /// <summary>
    /// Example: a recurring item due on 31 Dec 2024 and paid on 5 Jan 2025, with no stored year,
    /// gets 2024 from VermutetesZugehoerigkeitsjahr; the turn of year is 2025 and 2024 is adjacent,
    /// so it returns 2024.
    /// </summary>
    private static int ZehnTageJahr(Buchung b, DateOnly zahlung)
    {
        // Falls back to the payment year unless the booking is recurring, has a due date, and both
        // dates fall around the same turn of year.
        if (!b.Wiederkehrend || b.FaelligAm is not { } faellig || !ZehnTageRegelMoeglich(zahlung, faellig))
            return zahlung.Year;
        var gemeintes = b.Zugehoerigkeitsjahr ?? VermutetesZugehoerigkeitsjahr(b.Kategorie, faellig);
        var jahreswechsel = Jahreswechsel(zahlung);
        // A stored or assumed year is accepted only if it is one of the two years meeting at this
        // turn of year; anything else reverts to the payment year.
        return gemeintes == jahreswechsel - 1 || gemeintes == jahreswechsel ? gemeintes : zahlung.Year;
    }

    /// <summary>§ 11 Abs. 2 Satz 2 EStG: Die Zehn-Tage-Regel setzt voraus, dass sowohl
    /// Zahlung als auch Fälligkeit in Dezember/Januar des Jahreswechsels liegen.</summary>
    public static bool ZehnTageRegelMoeglich(DateOnly zahlung, DateOnly faellig) =>
        InZehnTageFenster(zahlung) && InZehnTageFenster(faellig) && Jahreswechsel(zahlung) == Jahreswechsel(faellig);

    /// <summary>USt-Zahlung mit Fälligkeit im Januar ⇒ Vorjahr, sonst Fälligkeitsjahr.</summary>
    public static int VermutetesZugehoerigkeitsjahr(string kategorie, DateOnly faellig) =>
        kategorie == "ust-zahlung" && faellig.Month == 1 ? faellig.Year - 1 : faellig.Year;

    /// <summary>
    /// Dates in December belong to the following year's turn: 28 Dec 2024 and 8 Jan 2025 both give
    /// 2025.
    /// </summary>
    public static int Jahreswechsel(DateOnly d) => d.Month == 12 ? d.Year + 1 : d.Year;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the window is 22–31 December plus 1–10 January,
    /// inclusive.
    /// </summary>
    private static bool InZehnTageFenster(DateOnly d) => d.Month == 12 && d.Day >= 22 || d.Month == 1 && d.Day <= 10;

    /// <summary>
    /// Rows with the same position but different labels stay separate lines. Belege is the raw row
    /// count, and sorting uses the default culture-sensitive string order.
    /// </summary>
    private static List<EuerZeile> Verdichte(List<(string Position, string Bezeichnung, decimal Betrag, decimal Vorsteuer)> zeilen) =>
        zeilen.GroupBy(z => (z.Position, z.Bezeichnung))
              .Select(g => new EuerZeile(g.Key.Position, g.Key.Bezeichnung, g.Sum(z => z.Betrag), g.Count(), g.Sum(z => z.Vorsteuer)))
              .OrderBy(z => z.Position).ToList();
}
