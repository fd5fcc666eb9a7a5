/*
 * Locates the final values of a receipt in its text so they can be highlighted. For each field
 * every occurrence is collected with a rank based on its position and on the label before it,
 * which Bezeichnungskontext finds. Setze keeps one occurrence per field, and the category adds up
 * to three keyword positions. A position is the column offset in the Zerlege line plus the start
 * of that line in the original text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Finanzen;

public static partial class BelegTextAnalyse
{
    // Wo die Werte eines Belegs im Text stehen, für die Belegansicht.
    public static IReadOnlyList<Fundstelle> Fundstellen(string text, BelegWerte werte)
    {
        // Blank text has nothing to mark and yields an empty list.
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // Dieselbe Zerlegung wie die Auswertung.
        var (zeilen, zellen) = Zerlege(text);
        // Line starts are counted in the original text, so a column in a split line becomes an
        // absolute offset.
        var anfang = Zeilenanfaenge(text);
        var ergebnis = new List<Fundstelle>();

        // Von den Treffern mit dem höchsten Rang gilt der erste (oder letzte).
        void Setze(BelegFeld feld, IEnumerable<(int Zeile, int Index, int Laenge, int Rang)> treffer, bool letzter = false)
        {
            var liste = treffer.ToList();
            if (liste.Count == 0)
            {
                return;
            }
            // There is no minimum rank: if every occurrence scores negative, the least bad one is
            // still marked. Among equal ranks the earliest in reading order is taken, or the
            // latest when letzter is set.
            var punkte = liste.Max(t => t.Rang);
            var beste = liste.Where(t => t.Rang == punkte).OrderBy(t => t.Zeile).ThenBy(t => t.Index).ToList();
            var wahl = letzter ? beste[^1] : beste[0];
            ergebnis.Add(new Fundstelle(feld, anfang[wahl.Zeile] + wahl.Index, wahl.Laenge));
        }

        // The label context is lower-cased once so all rank checks can use lower-case words.
        string Kontext(int zeile, int index) =>
            Bezeichnungskontext(zeilen, zellen, zeile, index).ToLowerInvariant();

        static bool Zielwort(string k) => Regex.IsMatch(k,
            "fällig|faellig|zahlbar|zahlungsziel|bis zum|abbuchung|eingezogen|due",
            RegexOptions.None, Grenzen.Regexzeit);

        // Lieferant: weit oben und mit Rechtsform zählt mehr.
        var lieferant = werte.Lieferant?.Trim();
        if (lieferant is { Length: >= 2 })
        {
            var treffer = NamensTreffer(zeilen, lieferant).ToList();
            // When the full name has no hit, its leading run of letters, digits and "&" is tried
            // if it has at least four characters: "Muster GmbH & Co. KG" falls back to "Muster".
            if (treffer.Count == 0
                && Regex.Match(lieferant, @"^[\p{L}\d&]+", RegexOptions.None, Grenzen.Regexzeit) is { Length: >= 4 } rest
                && rest.Value != lieferant)
            {
                treffer = NamensTreffer(zeilen, rest.Value).ToList();
            }
            Setze(BelegFeld.Lieferant, treffer.Select(t =>
                (t.Zeile, t.Index, t.Laenge,
                 (t.Zeile < 3 ? 3 : t.Zeile < 15 ? 2 : 0)
                 + (zellen.FirstOrDefault(z => z.Zeile == t.Zeile
                        && z.Start <= t.Index && t.Index < z.Ende) is { } zz
                        && HatRechtsform(zz.Text) ? 1 : 0))));
        }

        // Rechnungsnummer: Leerzeichen im Text dürfen fehlen oder dazukommen,
        // eine Nummern-Bezeichnung davor entscheidet.
        if (werte.Rechnungsnummer is { } nummer
            && Regex.Replace(nummer, @"\s", "", RegexOptions.None, Grenzen.Regexzeit) is { Length: > 0 } ohneLeer)
        {
            // Digit-only numbers must not be glued to a digit by ".", ",", "/" or "-", so "4711"
            // is not found inside "01.4711" or "4711-2". Each character is escaped and may be
            // followed by one optional blank, so a stored "20255819" also finds "2025 5819".
            var nurZiffern = ohneLeer.All(char.IsDigit);
            var muster = new Regex(@"(?<![\p{L}\d])" + (nurZiffern ? @"(?<!\d[.,/\-])" : "")
                + string.Join(@"\s?", ohneLeer.Select(c => Regex.Escape(c.ToString())))
                + @"(?![\p{L}\d])" + (nurZiffern ? @"(?![.,/\-]\d)" : ""), RegexOptions.IgnoreCase, Grenzen.Regexzeit);
            Setze(BelegFeld.Rechnungsnummer, Treffer(zeilen, muster).Select(t =>
            {
                var kontext = Kontext(t.Zeile, t.Index);
                // The checks run in order: a context naming another number (customer, order,
                // account and the like) scores -3 even if it also says "rechnung". An invoice
                // label or the word "rechnung" scores 2.
                return (t.Zeile, t.Index, t.Laenge,
                    AndereNummerRegex().IsMatch(kontext) ? -3
                    : BezeichnungRegex().IsMatch(kontext) || kontext.Contains("rechnung") ? 2
                    : 0);
            }));
        }

        // Datum: eine Rechnungsdatum-Bezeichnung zählt, Fälligkeits- und
        // Leistungsdaten zählen gegen.
        if (werte.Datum is { } datum)
        {
            Setze(BelegFeld.Datum, DatumStellen(zeilen, datum).Select(t =>
            {
                var kontext = Kontext(t.Zeile, t.Index);
                // An explicit invoice-date label scores 3, due, delivery, service, order or period
                // wording -2, and a plain "datum" or "date" 2. The order matters because
                // "lieferdatum" contains both "liefer" and "datum" and must land at -2.
                var rang = Regex.IsMatch(kontext, "rechnungsdatum|belegdatum|ausstellungsdatum|datum der rechnung|invoice date", RegexOptions.None, Grenzen.Regexzeit) ? 3
                    : Regex.IsMatch(kontext, "fällig|faellig|zahlbar|bis zum|liefer|leistung|bestell|auftrag|zeitraum|abbuchung", RegexOptions.None, Grenzen.Regexzeit) ? -2
                    : Regex.IsMatch(kontext, "datum|date", RegexOptions.None, Grenzen.Regexzeit) ? 2
                    : 0;
                return (t.Zeile, t.Index, t.Laenge, rang);
            }));
        }
        if (werte.FaelligAm is { } faellig)
        {
            List<(int Zeile, int Index, int Laenge, int Rang)> stellen = DatumStellen(zeilen, faellig)
                .Select(t =>
                {
                    var kontext = Kontext(t.Zeile, t.Index);
                    // A payment-target word in the label context or anywhere in the line scores 3.
                    // A context that only says "datum" scores -1, which pushes the invoice date
                    // beside it below the due date.
                    return (t.Zeile, t.Index, t.Laenge,
                        Zielwort(kontext) || Zielwort(zeilen[t.Zeile].ToLowerInvariant()) ? 3
                        : kontext.Contains("datum") ? -1
                        : 0);
                })
                .ToList();
            // When the due date is not written out, the day difference is searched instead.
            // Invoice date 01.03. and due date 15.03. give 14, and "14 Tage" in a line with a
            // payment-target word is marked. Only a positive difference is searched.
            if (stellen.Count == 0 && werte.Datum is { } rechnung
                && faellig.DayNumber - rechnung.DayNumber is var tage and > 0)
            {
                // Ohne Datum im Text: die Zahl der Tage im Zahlungsziel.
                stellen = Treffer(zeilen, new Regex($@"(?<!\d){tage}\s*(?i:tage)", RegexOptions.None, Grenzen.Regexzeit))
                    .Where(t => Zielwort(zeilen[t.Zeile].ToLowerInvariant()))
                    .Select(t => (t.Zeile, t.Index, t.Laenge, 1)).ToList();
            }
            Setze(BelegFeld.Faelligkeit, stellen);
        }

        // Betrag: Endbetragswörter zählen, Netto-, Zwischensummen- und
        // Steuerzeilen zählen gegen; bei Gleichstand gilt der letzte.
        if (werte.Betrag is { } brutto && brutto != 0)
        {
            // Amounts are compared by absolute value, so a credit note written "-12,00" is found
            // for 12,00. Amounts inside dates are skipped, because BetragRegex also accepts
            // "12.01" in "12.01.25".
            var ziel = Math.Abs(brutto);
            var loesungen = new List<(int Zeile, int Index, int Laenge, int Rang)>();
            for (var i = 0; i < zeilen.Count; i++)
            {
                foreach (Match m in BetragRegex().Matches(zeilen[i]))
                {
                    if (LeseBetrag(m.Groups[1].Value) is not { } d || Math.Abs(d) != ziel
                        || ImDatum(zeilen[i], m.Groups[1].Index))
                    {
                        continue;
                    }
                    var wort = Kontext(i, m.Groups[1].Index);
                    // Preferred labels rank 20 minus their BruttoWoerter index, so "Zahlbetrag"
                    // scores 20 and "Summe" 7. Net, subtotal and tax contexts drop to -5.
                    var rang = Array.FindIndex(BruttoWoerter, wort.Contains) is var rg and >= 0 ? 20 - rg : 0;
                    if (wort.Contains("netto") && !wort.Contains("brutto") || wort.Contains("zwischensumme")
                        || SteuerwortRegex().IsMatch(wort))
                    {
                        rang = -5;
                    }
                    loesungen.Add((i, m.Groups[1].Index, m.Groups[1].Length, rang));
                }
            }
            // Of equally ranked amounts the last in reading order is marked.
            Setze(BelegFeld.Betrag, loesungen, letzter: true);
        }

        // Umsatzsteuersatz: der Prozentwert in einer Steuerzeile; für 0 der
        // Kleinunternehmer-Hinweis.
        if (werte.UstSatz is { } satz)
        {
            if (satz > 0)
            {
                // Only percentages equal to the rate that stand in a line with a tax word are
                // kept. One whose label context itself contains the tax word ranks 1, the others
                // 0.
                Setze(BelegFeld.Ust, Treffer(zeilen, ProzentRegex())
                    .Where(t => decimal.TryParse(
                        ProzentRegex().Match(zeilen[t.Zeile], t.Index).Groups[1].Value.Replace(',', '.'),
                        NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v == satz)
                    .Where(t => SteuerwortRegex().IsMatch(zeilen[t.Zeile].ToLowerInvariant()))
                    .Select(t => (t.Zeile, t.Index, t.Laenge,
                        SteuerwortRegex().IsMatch(Kontext(t.Zeile, t.Index)) ? 1 : 0)));
            }
            else
            {
                // For a zero rate the small-business reference is marked instead: "§ 19 UStG",
                // with an optional paragraph part, or a word starting with "Kleinunternehmer". All
                // hits score 0, so the first is taken.
                Setze(BelegFeld.Ust, Treffer(zeilen,
                        new Regex(@"§\s*19\s*(?:abs\.?\s*1\s*)?ustg|kleinunternehmer\p{L}*",
                            RegexOptions.IgnoreCase, Grenzen.Regexzeit))
                    .Select(t => (t.Zeile, t.Index, t.Laenge, 0)));
            }
        }

        // Kategorie: die stärksten Stichwörter dieser Kategorie.
        if (werte.Kategorie is { Length: > 0 } kat && kat != "sonstige")
        {
            // "sonstige" has no keywords in Kategoriewissen, so nothing is looked up for it.
            foreach (var (zeile, index, laenge) in KategorieStellen(zeilen, kat))
            {
                ergebnis.Add(new Fundstelle(BelegFeld.Kategorie, anfang[zeile] + index, laenge));
            }
        }

        return ergebnis;
    }

    // Bis zu drei Stellen mit Stichwörtern der Kategorie; Anlagegut zeigt
    // auch die Wörter der geringwertigen Wirtschaftsgüter.
    private static IEnumerable<(int Zeile, int Index, int Laenge)> KategorieStellen(
        IReadOnlyList<string> zeilen, string kategorie)
    {
        // Kategorie produces "anlagegut" only by raising a "gwg" result, so both keys are
        // searched. Votes below 0.5 are left out: keywords in footer lines and most stage-1 and
        // body-brand hits. Ties go to the earlier position, and each position is shown once.
        var passend = kategorie == "anlagegut" ? new[] { "gwg", "anlagegut" } : new[] { kategorie };
        // Stimmen runs without an own name here, so lines that mention the own company are
        // searched too.
        return Stimmen(zeilen, null)
            .Where(s => passend.Contains(s.Kategorie) && s.Gewicht >= 0.5)
            .OrderByDescending(s => s.Gewicht).ThenBy(s => s.Zeile).ThenBy(s => s.Index)
            .DistinctBy(s => (s.Zeile, s.Index))
            .Take(3)
            .Select(s => (s.Zeile, s.Index, s.Laenge));
    }
}
