/*
 * Turns the text of one receipt into a BelegErkennung. Analysiere first caps the text, then splits
 * it once with Zerlege into trimmed lines and into cells, which are runs of words separated by
 * single spaces, each with its line and columns. Those lists go to the extractors for date,
 * amounts, IBAN, sender, known supplier, category, invoice number and due date. A known supplier
 * found in the text replaces the sender guessed from the header and can contribute a learned
 * category and number patterns. The category is a vote: each keyword hit adds a weight to its
 * category, and the highest total of at least 1 wins. The keyword lists at the bottom are derived
 * from one another in static initializers, which run in declaration order, so a derived list must
 * stay below the lists it reads.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Finanzen;

// Liest einen Beleg (Kassenbon, Rechnung, Banking-Beleg) aus seinem
// erkannten Text. Reine Logik: kein Datei- und kein Betriebssystemzugriff.
// OCR liefert nur flachen Text ohne Koordinaten, Bezeichnung und Wert werden
// deshalb in derselben Zelle, in der rechten Nachbarzelle oder darunter
// gesucht.
public static partial class BelegTextAnalyse
{
    // Bezeichnungen, hinter denen eine Rechnungs- oder Belegnummer steht.
    private const string Bezeichnung =
        @"(?<![\p{L}\d])(?i:" +
        @"rechnungs?\s*[-.]?\s*(?:nummer|nr|no)\b\.?" +
        @"|rechnung\s*#" +
        @"|rechn\.?\s*-?\s*nr\b\.?" +
        @"|r[eg]\.?\s*-?\s*nr\b\.?" +
        @"|beleg\s*-?\s*(?:nummer|nr\b\.?)" +
        @"|belegnr\b\.?" +
        @"|bon\s*-?\s*(?:nummer|nr\b\.?)" +
        @"|quittungs?\s*-?\s*(?:nummer|nr\b\.?)" +
        @"|gutschrifts?\s*-?\s*(?:nummer|nr\b\.?)" +
        @"|dokument(?:en)?\s*-?\s*(?:nummer|nr\b\.?)" +
        @"|invoice\s*(?:no\b\.?|number|nr\b\.?|#|id\b))";

    // Der Wert einer Nummer: Ziffernblöcke mit Leerzeichen ("2025 5819")
    // oder ein Wort aus Buchstaben, Ziffern und Trennzeichen, dem ein kurzes
    // Buchstabenpräfix vor Ziffern vorangehen darf.
    private const string Wert =
        @"(?<wert>\d{1,6}(?: \d{3,6}(?![\d.,/\-]))+(?![\p{L}\d])" +
        @"|(?:[A-Z]{1,4} (?=\d))?" +
        @"[\p{L}\d][\p{L}\d\-/._]*)";

    /// <summary>
    /// The result is built in a fixed order: date and amounts first, then the small-business
    /// override of rate and tax, then the sender from the header, then the known supplier. The
    /// known supplier's name replaces the sender only after the text category has been computed
    /// from the header guess. heute and maxAlterJahre only bound which dates count as the invoice
    /// date. eigeneIban and eigenerName keep the own company out of the IBAN, sender,
    /// known-supplier and category results.
    /// </summary>
    public static BelegErkennung Analysiere(string text, DateOnly heute,
        string? eigeneIban = null, string? eigenerName = null,
        int maxAlterJahre = 3,
        IReadOnlyList<BekannterLieferant>? bekannte = null)
    {
        // Every later step, including the lower-case copy used for phrase checks and the IBAN
        // search, reads the text returned by Grenzen.BegrenzeText rather than the caller's string.
        text = Grenzen.BegrenzeText(text);
        var (zeilen, zellen) = Zerlege(text);
        // oben is the flat list of cell texts in reading order. Rechnungsdatum receives cells, not
        // lines, so when it looks at the "next line" it really inspects the next cell, which is
        // either the right neighbour or the first cell of a later line.
        var oben = zellen.Select(z => z.Text).ToList();
        // klein is the whole capped text in lower case and does not pass through Zerlege. It feeds
        // the small-business check and Bezahlt, whose patterns are all lower case and
        // case-sensitive.
        var klein = text.ToLowerInvariant();

        var datum = Rechnungsdatum(oben, heute, maxAlterJahre);
        var (brutto, netto, steuer, satz) = Betraege(zellen);
        // IbanFinden searches the capped text directly instead of the cells; its pattern allows
        // single spaces between the four-character groups.
        var iban = IbanFinden(text, eigeneIban);

        // Kleinunternehmer nach § 19 UStG: kein Steuerausweis.
        var kleinunternehmer = klein.Contains("§ 19 ustg")
            || klein.Contains("§19 ustg")
            || klein.Contains("kleinunternehmer");
        // Any of the three phrases marks the receipt as small-business. The rate is then forced to
        // 0 even if a percentage was read. A tax amount already set by Betraege is kept, and only
        // a missing one becomes 0; brutto and netto stay as Betraege left them.
        if (kleinunternehmer)
        {
            satz = 0;
            steuer ??= 0;
        }

        // The sender is guessed only from the cells of the first fifteen lines that have content,
        // so names further down, such as in a footer, are never taken as the sender.
        var lieferant = Lieferant(Kopf(zellen), eigenerName);

        // Ein bekannter Lieferant, den der Beleg nennt, geht vor dem aus dem
        // Kopf geratenen Absender.
        var bekannt = bekannte is { Count: > 0 }
            ? BekannterIn(zellen, bekannte, eigenerName, lieferant)
            : null;

        // The text category is computed with the header guess as sender. WaehleKategorie then
        // decides between that result and the category stored for the known supplier, so the known
        // supplier's stored name is never passed in as sender for the vote.
        var (kategorie, anhand, gelernt) = WaehleKategorie(bekannt,
            Kategorie(zeilen, lieferant, eigenerName, brutto, netto, satz));

        if (bekannt is not null)
        {
            // From here on the known supplier's stored name is reported, even when the header
            // guess was spelled differently or was null.
            lieferant = bekannt.Name;
        }

        // Rechnungsnummer and Faelligkeit run inside the initializer. Faelligkeit needs the
        // invoice date chosen above, because a term such as "14 Tage" is counted from it.
        return new BelegErkennung
        {
            Lieferant = lieferant,
            Rechnungsnummer = Rechnungsnummer(zeilen, zellen, bekannt),
            Datum = datum,
            Brutto = brutto,
            Netto = netto,
            Steuer = steuer,
            UstSatz = satz,
            FaelligAm = Faelligkeit(zellen, datum),
            Iban = iban,
            Kategorie = kategorie,
            KategorieAnhand = anhand,
            KategorieGelernt = gelernt,
            Kleinunternehmer = kleinunternehmer,
            BezahltPer = Bezahlt(klein),
            LieferantBekannt = bekannt is not null,
        };
    }

    /// <summary>
    /// A cell is a maximal run of non-blank characters joined by single spaces; two or more spaces
    /// end it. Example: "Summe 12,00" is one cell, while "Summe   12,00" gives the two cells
    /// "Summe" and "12,00".
    /// </summary>
    [GeneratedRegex(@"\S+(?: \S+)*", RegexOptions.None, 1000)]
    private static partial Regex ZellenRegex();

    // Jeder Belegtext wird einmal in Zeilen und Zellen zerlegt, alle
    // Auswertungen arbeiten mit dieser Zerlegung. Eine Zelle ist ein Lauf
    // von Wörtern, die nur durch einzelne Leerzeichen getrennt sind.
    internal static (IReadOnlyList<string> Zeilen, IReadOnlyList<Zelle> Zellen) Zerlege(
        string text)
    {
        // Carriage returns are dropped and each tab becomes two spaces, so a tab always separates
        // cells. At most 10000 lines are kept. Each line goes through Grenzen.Kuerze with 1000 and
        // then has its trailing whitespace stripped.
        var zeilen = Grenzen
            .NormalisiereZiffern(text)
            .Replace("\r", "")
            .Replace("\t", "  ")
            .Split('\n')
            .Take(10000)
            .Select(z => Grenzen.Kuerze(z, 1000).TrimEnd())
            .ToList();

        // Cells are collected line by line, left to right, so list order is reading order; Rechts
        // and Naechste depend on that order.
        var zellen = new List<Zelle>();
        for (var i = 0; i < zeilen.Count; i++)
        {
            foreach (Match t in ZellenRegex().Matches(zeilen[i]))
            {
                // Start and Ende are column offsets in the trimmed line, and Ende is exclusive:
                // "Summe" at column 0 gives Start 0 and Ende 5.
                zellen.Add(new Zelle(t.Value, i, t.Index, t.Index + t.Length));
            }
        }

        return (zeilen, zellen);
    }

    // Die Zellen der ersten fünfzehn Zeilen mit Inhalt.
    private static List<string> Kopf(IReadOnlyList<Zelle> zellen)
    {
        // Distinct over the line numbers, taken in cell order, yields only lines that contain a
        // cell, so blank lines at the top do not use up the fifteen.
        var zeilen = zellen.Select(z => z.Zeile).Distinct().Take(15).ToHashSet();
        return zellen.Where(z => zeilen.Contains(z.Zeile)).Select(z => z.Text).ToList();
    }

    // Die Zelle rechts daneben in derselben Zeile.
    private static Zelle? Rechts(IReadOnlyList<Zelle> zellen, int i)
    {
        // Because cells are in reading order, i + 1 is either the right neighbour or the first
        // cell of a later line. That is why every candidate is checked against the line of cell i.
        var j = i + 1;
        // Steht zwischen Wort und Wert nur ein Währungszeichen
        // ("Betrag € 339,64"), gilt die Zelle dahinter.
        if (j + 1 < zellen.Count && NurWaehrung(zellen[j].Text)
            && zellen[j + 1].Zeile == zellen[i].Zeile)
        {
            // The skip only happens when the cell after the currency is on the same line. For
            // "Betrag", "€", "339,64" on one line the result is "339,64"; a trailing "€" with
            // nothing after it on that line is itself returned.
            j++;
        }
        // null when cell i is the last cell on its line.
        return j < zellen.Count && zellen[j].Zeile == zellen[i].Zeile
            ? zellen[j]
            : null;
    }

    // Zahlungsart aus festen Wendungen des Belegs.
    [GeneratedRegex(@"(?<!\p{L})(girocard|kartenzahlung|ec-karte|ec karte|kreditkarte|visa|mastercard|maestro|kontaktlos)(?!\p{L})", RegexOptions.None, 1000)]
    private static partial Regex KarteRegex();

    /// <summary>
    /// The letter lookarounds make each phrase count only as a whole word, so "gegeben" does not
    /// fire inside "angegeben".
    /// </summary>
    [GeneratedRegex(@"(?<!\p{L})(bar bezahlt|barzahlung|bar erhalten|gegeben|rückgeld|rueckgeld|betrag dankend erhalten)(?!\p{L})", RegexOptions.None, 1000)]
    private static partial Regex BarRegex();

    /// <summary>
    /// These direct-debit phrases are only consulted after the card and cash patterns have found
    /// nothing.
    /// </summary>
    [GeneratedRegex(@"(?<!\p{L})(abgebucht|eingezogen|sepa-lastschrift|lastschriftverfahren|per lastschrift|mandatsreferenz)(?!\p{L})", RegexOptions.None, 1000)]
    private static partial Regex LastschriftRegex();

    /// <summary>
    /// The checks run in a fixed order and the first hit wins: card wording, then cash wording,
    /// then an online payment service named together with "bezahlt", then "bereits bezahlt" or
    /// direct-debit wording. A receipt that names both a card and "Rückgeld" is therefore reported
    /// as card payment. klein must already be lower case, because the patterns are lower case and
    /// case-sensitive.
    /// </summary>
    private static Zahlungsart? Bezahlt(string klein)
    {
        if (KarteRegex().IsMatch(klein))
        {
            return Zahlungsart.Karte;
        }
        if (BarRegex().IsMatch(klein))
        {
            return Zahlungsart.Bar;
        }
        if (klein.Contains("paypal") && klein.Contains("bezahlt"))
        {
            return Zahlungsart.PayPal;
        }
        return klein.Contains("bereits bezahlt") || LastschriftRegex().IsMatch(klein)
            ? Zahlungsart.Lastschrift
            : null;
    }

    // Ein Betrag in deutscher oder amerikanischer Schreibung, optional mit
    // Währung. Prozentzahlen ("-1,00%", "2.25 %") zählen nicht.
    [GeneratedRegex(@"(?<![\d,.])(-?\d{1,3}(?:[.\s]\d{3})*,\d{2}|-?\d+,\d{2}|-?\d{1,3}(?:,\d{3})*\.\d{2})(?![\d]|\.\d)(?!\s*%)\s*(?:€|EUR)?", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex BetragRegex();

    // Eine Zelle, die nur die Währung nennt.
    private static bool NurWaehrung(string zelle)
    {
        // Only the bare sign or one of the three spellings of EUR counts. "Euro" or "EUR." do not,
        // so Rechts and Naechste do not skip such a cell.
        var z = zelle.Trim();
        return z is "€" or "EUR" or "Eur" or "eur";
    }

    /// <summary>
    /// Unlike Rechts there is no line check here: the following cell may start a new line, so a
    /// label ending one line can take its amount from the first cell of the next. One currency-only
    /// cell in between is skipped.
    /// </summary>
    private static string? Naechste(IReadOnlyList<string> zellen, int i)
    {
        var j = i + 1;
        if (j < zellen.Count && NurWaehrung(zellen[j]))
        {
            j++;
        }
        return j < zellen.Count ? zellen[j] : null;
    }

    /// <summary>
    /// Matches up to two digits with up to two decimals, directly before or some blanks before a
    /// percent sign: "19 %" captures "19" and "7,00%" captures "7,00".
    /// </summary>
    [GeneratedRegex(@"(\d{1,2}(?:[,.]\d{1,2})?)\s*%", RegexOptions.None, 1000)]
    private static partial Regex ProzentRegex();

    // Beträge ab einer Milliarde gelten nicht als Geldbetrag.
    internal static decimal? LeseBetrag(string s)
    {
        // Spaces, euro signs and "EUR" are removed first. If the rest has the American shape
        // (comma groups, then a dot and two decimals), commas are dropped: "1,234.00" becomes
        // 1234.00 and "12.50" stays 12.50. Otherwise dots are read as thousands separators and the
        // comma as decimal point, so "1.234,56" and "1 234,56" both become 1234.56. Text that does
        // not parse, or a value of one billion or more, gives null.
        s = s.Replace(" ", "").Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase);
        s = Regex.IsMatch(s, @"^-?\d{1,3}(,\d{3})*\.\d{2}$", RegexOptions.None, Grenzen.Regexzeit)
            ? s.Replace(",", "") // amerikanisch 1,234.00
            : s.Replace(".", "").Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            && Math.Abs(d) < 1_000_000_000m
            ? d
            : null;
    }

    private static IEnumerable<decimal> BetraegeIn(string zeile) =>
        from Match m in BetragRegex().Matches(zeile)
        let d = LeseBetrag(m.Groups[1].Value)
        where d is not null
        select d.Value;

    /// <summary>
    /// Applied to lower-cased text, so the lower-case words match any casing of the original. The
    /// letter lookarounds keep "ust" from matching inside "august".
    /// </summary>
    [GeneratedRegex(@"(?<!\p{L})(mwst|ust|umsatzsteuer|mehrwertsteuer|vat)(?!\p{L})", RegexOptions.None, 1000)]
    private static partial Regex SteuerwortRegex();

    /// <summary>
    /// Three passes over the cells. The first picks the gross amount by label preference. The
    /// second reads net, tax amount and rate from their labels. The third makes them consistent: a
    /// known rate recomputes the tax from the gross, or gross and net together imply 7 or 19
    /// percent. Amounts are taken only when positive.
    /// </summary>
    private static (decimal? Brutto, decimal? Netto, decimal? Steuer, decimal? Satz) Betraege(
        IReadOnlyList<Zelle> zellen)
    {
        var oben = zellen.Select(z => z.Text).ToList();
        decimal? brutto = null;

        // Brutto: bevorzugtes Wort zuerst (Zahlbetrag vor Summe), bei
        // gleichem Wort der größere Betrag.
        var bester = int.MaxValue;
        for (var i = 0; i < oben.Count; i++)
        {
            var z = oben[i].ToLowerInvariant();
            // rang is the index of the first BruttoWoerter entry contained in the lower-cased
            // cell. So "Zahlbetrag" (0) beats "Summe" (13) whatever the amounts, and "Gesamtsumme"
            // ranks 6 because that entry comes before "gesamt" and "summe".
            var rang = Array.FindIndex(BruttoWoerter, w => z.Contains(w));
            // Net lines (containing "netto" but not "brutto") and subtotals are skipped even
            // though they contain gross words, so "Zwischensumme 10,00" never becomes the gross.
            if (rang < 0 || z.Contains("netto") && !z.Contains("brutto")
                || z.Contains("zwischensumme"))
            {
                continue;
            }
            // The last amount in the cell counts. With none, LastOrDefault gives 0 and the first
            // amount of the following cell is used, skipping one currency-only cell: "Gesamt" then
            // "€" then "15,00" gives 15.00.
            var wert = BetraegeIn(oben[i]).LastOrDefault();
            if (wert == 0 && Naechste(oben, i) is { } n)
            {
                wert = BetraegeIn(n).FirstOrDefault();
            }
            // bester starts at int.MaxValue, so the first labelled positive amount is always
            // accepted. A later one replaces it only with a better rank or, at equal rank, a
            // larger value.
            if (wert > 0 && (rang < bester || (rang == bester && wert > brutto)))
            {
                brutto = wert;
                bester = rang;
            }
        }

        decimal? netto = null, steuer = null, satz = null;
        for (var i = 0; i < zellen.Count; i++)
        {
            var text = zellen[i].Text;
            // Ohne Betrag in der Zelle gehört die rechte Nachbarzelle dazu.
            var gesamt = !BetraegeIn(text).Any() && Rechts(zellen, i) is { } rechts
                ? text + " " + rechts.Text
                : text;
            var klein = text.ToLowerInvariant();
            // Only the first net or subtotal cell with a positive amount sets netto. The value
            // comes from the cell itself or, when that cell has no amount, from its right
            // neighbour.
            if (netto is null
                && (klein.Contains("netto") || klein.Contains("zwischensumme"))
                && BetraegeIn(gesamt).LastOrDefault() is var nz && nz > 0)
            {
                netto = nz;
            }
            // Cells without a tax word, and cells naming a VAT ID or tax number, are skipped for
            // both rate and tax amount, so an identification line contributes nothing.
            if (!SteuerwortRegex().IsMatch(klein)
                || klein.Contains("ust-id") || klein.Contains("ustid")
                || klein.Contains("steuernummer"))
            {
                continue;
            }
            // Als Steuersatz zählen nur 0, 7 und 19 Prozent.
            if (satz is null && ProzentRegex().Match(text) is { Success: true } pm
                && decimal.TryParse(pm.Groups[1].Value.Replace(',', '.'),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
                && v is 0m or 7m or 19m)
            {
                // The rate is read from the cell itself, never from the neighbour, and only the
                // first accepted one counts. "19,00 %" parses to 19.00, which equals 19 and is
                // accepted.
                satz = v;
            }
            // BetragRegex excludes percentages, so in "MwSt 19,00% 2,85" only 2,85 is an amount.
            // The last positive amount of the first tax cell that has one becomes steuer.
            var betraege = BetragRegex().Matches(gesamt)
                .Select(m => LeseBetrag(m.Groups[1].Value))
                .Where(b => b > 0)
                .ToList();
            if (steuer is null && betraege.Count > 0)
            {
                steuer = betraege[^1];
            }
        }

        // With no labelled gross, the largest positive amount anywhere on the receipt is used.
        // DefaultIfEmpty turns "no amounts" into 0, which leaves brutto null.
        if (brutto is null)
        {
            var max = oben.SelectMany(BetraegeIn).Where(b => b > 0).DefaultIfEmpty().Max();
            brutto = max > 0 ? max : null;
        }

        // Mit bekanntem Satz folgt die Steuer aus dem Brutto; eine gelesene
        // Steuer bleibt, wenn sie auf 5 Cent dazu passt.
        if (brutto is { } b && satz is { } s && s > 0)
        {
            // The tax contained in a gross amount at rate s is b - b / (1 + s/100), rounded by
            // Geld.Runden: 119,00 at 19 gives 119 - 100 = 19,00. A read tax that differs by more
            // than 5 cent is replaced. netto is filled from gross minus tax only when it was not
            // read.
            var erwartet = Geld.Runden(b - b / (1 + s / 100));
            if (steuer is null || Math.Abs(steuer.Value - erwartet) > 0.05m)
            {
                steuer = erwartet;
            }
            netto ??= b - steuer;
        }

        // Ohne Satz: passen Brutto und Netto zu 7 oder 19 Prozent, gilt
        // dieser Satz.
        if (brutto is { } br && satz is null && netto is { } ne
            && ne > 0 && ne < br)
        {
            // The implied rate is rounded to a whole percent: gross 11,90 and net 10,00 give (1,19
            // - 1) × 100 = 19, so the rate becomes 19 and the tax 1,90. A ratio that rounds to any
            // other value leaves rate and tax as they were.
            var rate = Math.Round((br / ne - 1) * 100);
            if (rate is 7m or 19m)
            {
                satz = rate;
                steuer = br - ne;
            }
        }

        return (brutto, netto, steuer, satz);
    }

    /// <summary>
    /// A space is put in front of the lower-cased cell so that entries with a leading space, such
    /// as " ag", also match a legal form at the very start of the cell.
    /// </summary>
    internal static bool HatRechtsform(string z) =>
        Rechtsformen.Any(r => Regex.IsMatch(" " + z.ToLowerInvariant(),
            Regex.Escape(r) + @"(?!\p{L})", RegexOptions.None, Grenzen.Regexzeit));

    // Absender: die erste Kopfzeile mit Rechtsform, sonst die erste, die
    // überhaupt als Name taugt. Die eigene Firma bleibt außen vor.
    private static string? Lieferant(IReadOnlyList<string> oben, string? eigenerName)
    {
        // The own name only counts when it is longer than two characters; it is matched as a
        // case-insensitive substring.
        bool EigenerName(string z) => eigenerName is { Length: > 2 }
            && z.Contains(eigenerName, StringComparison.OrdinalIgnoreCase);

        // A candidate needs at least three letters. It must not contain the own name, an "@", or a
        // date, and must not start with "www" or with a heading such as invoice, page, date,
        // customer, phone or fax.
        bool Kandidat(string z) =>
            z.Count(char.IsLetter) >= 3
            && !EigenerName(z)
            && !z.Contains('@')
            && !z.StartsWith("www", StringComparison.OrdinalIgnoreCase)
            && !Regex.IsMatch(z, @"^(rechnung|invoice|seite|page|datum|kunden|telefon|tel\.?(?!\p{L})|fax(?!\p{L}))", RegexOptions.IgnoreCase, Grenzen.Regexzeit)
            && !DatenIn(z).Any();

        // A candidate with a legal form anywhere in the header beats an earlier one without, so
        // "Muster GmbH" on the third line wins over a slogan on the first.
        var zeile = oben.FirstOrDefault(z => Kandidat(z) && HatRechtsform(z))
            ?? oben.FirstOrDefault(Kandidat);
        if (zeile is null)
        {
            return null;
        }
        // Only the part before the first middle dot, bar or bullet, and before the first " - ", is
        // kept; then a trailing comma is cut. "Muster GmbH · Hauptstr. 1" yields "Muster GmbH".
        zeile = zeile.Split(new[] { '·', '|', '•' }, 2)[0]
            .Split(" - ", 2, StringSplitOptions.None)[0]
            .Trim().TrimEnd(',');
        return Grenzen.Kuerze(zeile, 80);
    }

    // Ein bekannter Lieferant, dessen Namen der Beleg nennt. Der längste
    // Name gewinnt, die eigene Firma bleibt außen vor.
    private static BekannterLieferant? BekannterIn(IReadOnlyList<Zelle> zellen,
        IReadOnlyList<BekannterLieferant> bekannte, string? eigenerName, string? absender)
    {
        // Names need at least three letters or digits and must not contain the own name. Sorting
        // by length puts the longest names first, so within each stage below "Muster Druck GmbH"
        // is preferred to "Muster" when both occur. Each name becomes a case-insensitive
        // whole-word pattern, built anew on every call.
        var alle = bekannte
            .Where(b => b.Name.Trim().Count(char.IsLetterOrDigit) >= 3
                && (eigenerName is not { Length: > 2 }
                    || !b.Name.Contains(eigenerName, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(b => b.Name.Length)
            .Select(b => (Lieferant: b, Wort: new Regex("(?<![\\p{L}\\d])"
                + Regex.Escape(b.Name.Trim()) + "(?![\\p{L}\\d])", RegexOptions.IgnoreCase,
                Grenzen.Regexzeit)))
            .ToList();

        // Der Absender aus dem Kopf geht vor.
        if (absender is not null)
        {
            foreach (var (b, wort) in alle)
            {
                // The sender matches when a known name occurs in it as a whole word, or when the
                // sender (at least three characters long) is part of a known name: sender "Muster"
                // matches the known "Muster Druck GmbH".
                if (wort.IsMatch(absender)
                    || absender.Length >= 3
                    && b.Name.Contains(absender, StringComparison.OrdinalIgnoreCase))
                {
                    return b;
                }
            }
        }

        // Dann ein Name in den ersten drei Zeilen, zuletzt ein Name in einer
        // Zeile mit Rechtsform.
        var oben = zellen.Select(z => z.Zeile).Distinct().Take(3)
            .ToHashSet();
        // The first three lines that contain cells are searched, longest name first, in any of
        // their cells.
        foreach (var (b, wort) in alle)
        {
            if (zellen.Any(z => oben.Contains(z.Zeile) && wort.IsMatch(z.Text)))
            {
                return b;
            }
        }
        // Last resort: a name anywhere in the text, but only in a cell that also shows a legal
        // form.
        foreach (var (b, wort) in alle)
        {
            if (zellen.Any(z => wort.IsMatch(z.Text) && HatRechtsform(z.Text)))
            {
                return b;
            }
        }
        return null;
    }

    /// <summary>
    /// Applied to upper-cased text. It matches two letters and two digits, then three to seven
    /// blocks of four letters or digits with optional single spaces, then an optional short tail.
    /// Validity is decided by Iban.IstGueltig, not by this pattern.
    /// </summary>
    [GeneratedRegex(@"\b([A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){3,7}(?:\s?[A-Z0-9]{1,4})?)\b", RegexOptions.None, 1000)]
    private static partial Regex IbanRegex();

    // Die erste gültige IBAN, die nicht die eigene ist.
    private static string? IbanFinden(string text, string? eigeneIban)
    {
        // The own IBAN goes through the same Iban.Normalisiere as each candidate, so both sides
        // are compared in one form.
        var eigene = Iban.Normalisiere(eigeneIban);
        foreach (Match m in IbanRegex().Matches(text.ToUpperInvariant()))
        {
            var kandidat = Iban.Normalisiere(m.Groups[1].Value);
            // The first valid IBAN in text order that differs from the own one wins; a receipt
            // showing only the own IBAN gives null.
            if (Iban.IstGueltig(kandidat) && kandidat != eigene)
            {
                return kandidat;
            }
        }
        return null;
    }

    // --- Kategorie ------------------------------------------------------

    [GeneratedRegex(@"[\p{L}\d][\p{L}\d&.+\-]*", RegexOptions.None, 1000)]
    private static partial Regex WortRegex();

    // Fußzeilen (Bank, Register, Kontakt) nennen selten, was gekauft wurde.
    private const string Fussterm =
        "iban|bic\\b|swift|amtsgericht|registergericht|handelsregister|\\bhr[ab]\\b"
        + "|geschäftsführ|geschaftsfuhr|vorstand|aufsichtsrat|ust-?id|steuer-?nr"
        + "|steuernummer|sitz der|sitz:|bankverbindung|www\\.|@|telefon|\\btel\\b"
        + "|\\bfax\\b|e-mail|kontakt";

    [GeneratedRegex(Fussterm, RegexOptions.None, 1000)]
    private static partial Regex FusszeileRegex();

    // Positionszeilen mit Betrag zählen mehr, Fußzeilen weniger.
    private static double Zeilengewicht(string zeile)
    {
        // A line gets 1.5 when it holds an amount that is not part of a date and no total word,
        // 0.25 when it looks like a footer, and 1.0 otherwise. The date check keeps an amount
        // that is part of a date from giving the position weight.
        var klein = zeile.ToLowerInvariant();
        if (BetragRegex().Matches(zeile).Any(m => !ImDatum(zeile, m.Groups[1].Index))
            && !SummenWoerter.Any(klein.Contains))
        {
            return 1.5;
        }
        return FusszeileRegex().IsMatch(klein) ? 0.25 : 1.0;
    }

    // Das Stichwort, das in einem Wort steckt: am Wortanfang mit Endung am
    // stärksten, als Wortende eines Kompositums schwächer.
    private static (Stichwort Stichwort, double Gewicht)? Begriff(string wort)
    {
        (Stichwort Stichwort, double Gewicht, int Stufe)? bester = null;
        // Each single-word keyword is looked up at its last occurrence in the word and graded.
        // Stage 3: the word starts with it and only an inflection ending, or none, follows. Stage
        // 2: an inflection ending follows and the keyword has four or more letters or follows a
        // hyphen. Stage 1: a keyword of four or more letters with any other ending. Short keywords
        // buried in a word get stage 0 and are ignored, so "abo" inside "labor" does not count.
        foreach (var s in Einzelwoerter)
        {
            var pos = wort.LastIndexOf(s.Wort, StringComparison.Ordinal);
            if (pos < 0)
            {
                continue;
            }
            var endung = wort[(pos + s.Wort.Length)..];
            var flektiert = Flexionen.Contains(endung);
            // wort[pos - 1] is only read when pos > 0: at pos 0 an inflected ending has already
            // taken stage 3, and without one the && stops before the index.
            var stufe = pos == 0 && flektiert ? 3
                : flektiert && (s.Wort.Length >= 4 || wort[pos - 1] == '-') ? 2
                : s.Wort.Length >= 4 ? 1
                : 0;
            if (stufe == 0)
            {
                continue;
            }
            // Stage 1 always weighs 0.35, whatever the keyword's own weight; stages 2 and 3 keep
            // the keyword's weight (1.0, or 0.5 for weak terms).
            var gewicht = stufe == 1 ? 0.35 : s.Gewicht;
            // A higher stage wins. At equal stage the longer keyword wins, and an equally long
            // later one does not replace the earlier. Example "burostuhls": "burostuhl" at 0 with
            // ending "s" is stage 3 and beats "stuhl" at stage 2.
            if (bester is { } b && (stufe < b.Stufe
                || stufe == b.Stufe && s.Wort.Length <= b.Stichwort.Wort.Length))
            {
                continue;
            }
            bester = (s, gewicht, stufe);
        }
        return bester is { } x ? (x.Stichwort, x.Gewicht) : null;
    }

    // Wie Begriff, aber ein angehängtes Allerweltswort ("…vertrag",
    // "…gebühr") wird abgetrennt, wenn der Rest stärker trifft.
    private static (Stichwort Stichwort, double Gewicht)? BegriffOhneAllerweltswort(string wort)
    {
        // Listed exceptions such as "wechselkurs" give no keyword at all, so "kurs" cannot vote
        // for training there.
        if (AusnahmenNorm.Contains(wort))
        {
            return null;
        }
        var begriff = Begriff(wort);
        // Fillers are tried longest first, and only the first one that ends the word with at least
        // three characters before it is used. The remaining stem, with any trailing hyphen
        // removed, replaces the whole-word result when it weighs more. Example "hostingvertrag":
        // the whole word only reaches stage 1 (0.35) through "hosting", while the stem "hosting"
        // reaches stage 3 with 1.0.
        foreach (var w in AllerweltswoerterNorm)
        {
            if (!wort.EndsWith(w, StringComparison.Ordinal) || wort.Length - w.Length < 3)
            {
                continue;
            }
            if (Begriff(wort[..^w.Length].TrimEnd('-')) is { } vorne
                && (begriff is not { } ganz || vorne.Gewicht > ganz.Gewicht))
            {
                begriff = vorne;
            }
            break;
        }
        return begriff;
    }

    // Fundstellen eines Worts als ganzes Wort.
    private static IEnumerable<int> Vorkommen(string zeile, string wort)
    {
        // Searches ordinally from every position and accepts a hit only when neither neighbour is
        // a letter or digit; line and word are expected to be normalised already.
        for (var i = zeile.IndexOf(wort, StringComparison.Ordinal); i >= 0;
            i = zeile.IndexOf(wort, i + 1, StringComparison.Ordinal))
        {
            var ende = i + wort.Length;
            if ((i == 0 || !char.IsLetterOrDigit(zeile[i - 1]))
                && (ende == zeile.Length || !char.IsLetterOrDigit(zeile[ende])))
            {
                yield return i;
            }
        }
    }

    // Jedes erkannte Stichwort ist eine Stimme für seine Kategorie.
    private static IEnumerable<Stimme> Stimmen(IReadOnlyList<string> zeilen, string? eigenerName)
    {
        // Lines are normalised with Norm, which keeps the length, so each vote's Index and Laenge
        // point at the same characters in the raw line. Kategorie relies on that when it cuts the
        // evidence words out of the raw lines.
        for (var z = 0; z < zeilen.Count; z++)
        {
            var roh = zeilen[z];
            // Empty lines and lines that contain the own company name cast no votes.
            if (roh.Length == 0
                || eigenerName is { Length: > 2 }
                && roh.Contains(eigenerName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var zeile = Norm(roh);
            var gewicht = Zeilengewicht(roh);
            // Single words vote with their graded weight times the line weight. A full keyword in
            // a position line gives 1.0 × 1.5 = 1.5, enough alone to reach the threshold of 1; a
            // weak term in a plain line gives only 0.5.
            foreach (Match m in WortRegex().Matches(zeile))
            {
                // Trailing dots, hyphens and plus signs are cut, and the vote uses the trimmed
                // length, so the highlight ends on the last letter.
                var wort = m.Value.TrimEnd('.', '-', '+');
                if (BegriffOhneAllerweltswort(wort) is { } b)
                {
                    yield return new Stimme(b.Stichwort.Kategorie, b.Gewicht * gewicht, z,
                        m.Index, wort.Length, b.Stichwort.Reihenfolge);
                }
            }
            // Keywords containing a space are found as whole phrases instead, at their full weight
            // times the line weight.
            foreach (var gruppe in Wortgruppen)
            {
                foreach (var i in Vorkommen(zeile, gruppe.Wort))
                {
                    yield return new Stimme(gruppe.Kategorie, gruppe.Gewicht * gewicht, z, i,
                        gruppe.Wort.Length, gruppe.Reihenfolge);
                }
            }
            // Brand names in the body count only 0.35 times the line weight, and those in
            // NurAlsAbsender not at all.
            foreach (var marke in Marken.Where(s => !NurAlsAbsenderNorm.Contains(s.Wort)))
            {
                foreach (var i in Vorkommen(zeile, marke.Wort))
                {
                    yield return new Stimme(marke.Kategorie, 0.35 * gewicht, z, i,
                        marke.Wort.Length, marke.Reihenfolge);
                }
            }
        }
    }

    private static Kategoriefund? Kategorie(IReadOnlyList<string> zeilen, string? absender,
        string? eigenerName, decimal? brutto, decimal? netto, decimal? satz)
    {
        // The votes are materialised once, because they are summed here and filtered again below
        // for the evidence words.
        var stimmen = Stimmen(zeilen, eigenerName).ToList();
        var punkte = new Dictionary<string, double>();
        var reihenfolge = new Dictionary<string, int>();

        // Points add up per category. The order value is overwritten each time, but all keywords
        // of one category share the same Reihenfolge, so it is simply the category's position in
        // Kategoriewissen.
        void Zaehle(string kategorie, double p, int rang)
        {
            punkte[kategorie] = punkte.GetValueOrDefault(kategorie) + p;
            reihenfolge[kategorie] = rang;
        }

        foreach (var s in stimmen)
        {
            Zaehle(s.Kategorie, s.Gewicht, s.Reihenfolge);
        }

        // Absender und die ersten Zeilen: ein Markenname zählt hier voll.
        var kopf = zeilen.Where(z => z.Trim().Length > 0).Take(3).Select(Norm).ToList();
        // The sender's words vote at their keyword weight without a line factor. They are not
        // added to stimmen, so they never appear among the evidence words.
        if (absender is not null)
        {
            var name = Norm(absender);
            kopf.Add(name);
            foreach (Match m in WortRegex().Matches(name))
            {
                if (BegriffOhneAllerweltswort(m.Value.TrimEnd('.', '-', '+')) is { } b)
                {
                    Zaehle(b.Stichwort.Kategorie, b.Gewicht, b.Stichwort.Reihenfolge);
                }
            }
        }
        // Each brand found in the first three non-blank lines or in the sender adds 3 once,
        // however often it occurs; payment and shipping services count here too.
        foreach (var marke in Marken)
        {
            if (kopf.Any(k => Vorkommen(k, marke.Wort).Any()))
            {
                Zaehle(marke.Kategorie, 3, marke.Reihenfolge);
            }
        }

        // Categories below 1 point are dropped. The highest total wins, and equal totals go to the
        // category listed earlier in Kategoriewissen.
        var beste = punkte
            .Where(p => p.Value >= 1)
            .OrderByDescending(p => p.Value)
            .ThenBy(p => reihenfolge[p.Key])
            .Select(p => p.Key)
            .FirstOrDefault();
        // When no category reaches 1 point the result is null, which WaehleKategorie reads as "the
        // text found nothing".
        if (beste is null)
        {
            return null;
        }

        // The evidence is up to three distinct words of the winning category, strongest first, cut
        // from the raw lines at the vote positions.
        var woerter = stimmen
            .Where(s => s.Kategorie == beste)
            .OrderByDescending(s => s.Gewicht)
            .Select(s => zeilen[s.Zeile].Substring(s.Index, s.Laenge))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();

        // Geringwertige Wirtschaftsgüter über 800 € netto sind Anlagegut.
        if (beste == "gwg")
        {
            // The net value comes from the read net, else from the gross at the read rate, else at
            // 19 percent. Gross 1190 with no net and no rate gives 1000, which is above 800, so
            // the result becomes "anlagegut". With no gross either, the value is null, the
            // comparison is false and "gwg" stays.
            var nettoWert = netto ?? brutto / (1 + (satz ?? 19) / 100);
            if (nettoWert > 800)
            {
                beste = "anlagegut";
            }
        }

        return new Kategoriefund(beste, woerter);
    }

    // Die gemerkte Kategorie des Lieferanten gilt, wenn sie verlässlich ist,
    // der Text nichts findet oder dasselbe findet.
    private static (string? Kategorie, IReadOnlyList<string> Woerter, bool Gelernt) WaehleKategorie(
        BekannterLieferant? bekannt, Kategoriefund? ausText)
    {
        // A stored category wins when it is marked reliable, when the text found nothing, or when
        // the text agreed with it; then no evidence words are returned and Gelernt is true. A
        // known supplier without a stored category always leaves the text result.
        var gemerkt = bekannt?.Kategorie;
        return gemerkt is not null && (bekannt!.KategorieVerlaesslich || ausText is null
            || ausText.Schluessel == gemerkt)
            ? (gemerkt, Array.Empty<string>(), true)
            : (ausText?.Schluessel, ausText?.Woerter ?? Array.Empty<string>(), false);
    }

    // Kategorie für einen Beleg, dessen Positionen schon strukturiert
    // vorliegen.
    public static BelegErkennung KategorieFuer(string verkaeufer,
        IEnumerable<(string Bezeichnung, decimal Betrag)> positionen, decimal brutto,
        decimal netto, decimal? ustSatz, IReadOnlyList<BekannterLieferant>? bekannte = null)
    {
        // The seller becomes the first line, and each item becomes a line made of its description,
        // three spaces and the amount in German format, e.g. "Toner   1.234,50 €". The three
        // spaces keep the amount in its own cell, and the amount gives the line the position
        // weight 1.5 unless the description contains a total word.
        var zeilen = new List<string> { verkaeufer };
        zeilen.AddRange(positionen.Select(p =>
            p.Bezeichnung + "   " + p.Betrag.ToString("N2", De) + " €"));

        // Unlike BekannterIn, this takes the first known supplier in list order whose trimmed name
        // occurs in the seller as a whole word, with no length sorting and no own-name filter.
        var bekannt = bekannte?.FirstOrDefault(b => b.Name.Trim().Length >= 3
            && Regex.IsMatch(verkaeufer, "(?<![\\p{L}\\d])" + Regex.Escape(b.Name.Trim())
                + "(?![\\p{L}\\d])", RegexOptions.IgnoreCase));

        // The seller is passed both as first line and as sender, so its keywords vote twice. No
        // own name is given, so no line is skipped.
        var (kategorie, anhand, gelernt) = WaehleKategorie(bekannt,
            Kategorie(zeilen, verkaeufer, null, brutto, netto, ustSatz));

        return new BelegErkennung
        {
            Lieferant = verkaeufer,
            Kategorie = kategorie,
            KategorieAnhand = anhand,
            KategorieGelernt = gelernt,
            LieferantBekannt = bekannt is not null,
        };
    }

    // --- Wortschatz -------------------------------------------------------

    private static readonly CultureInfo De = Geld.De;

    // Betragsbezeichnungen zum Endbetrag, das bevorzugte zuerst.
    private static readonly string[] BruttoWoerter =
    [
        "zahlbetrag", "zu zahlender betrag", "zu zahlen", "rechnungsbetrag",
        "gesamtbetrag", "endbetrag", "gesamtsumme", "summe brutto",
        "bruttobetrag", "betrag brutto", "brutto", "gesamt", "total", "summe",
    ];

    /// <summary>
    /// Matched in a space plus the lower-cased cell, with no letter right after. The leading space on short forms
    /// such as " ag" or " kg" demands a blank before them, while forms like "e.k." or "gmbh" need
    /// none.
    /// </summary>
    private static readonly string[] Rechtsformen =
    [
        "gmbh", " ag", " ug", "e.k.", " ek", " kg", " kgaa", " ohg", "gbr", " se", "e.v.", "ltd", "inc",
    ];

    // Kategorie, ihre Begriffe und die Anbieter, die für sie stehen.
    private static readonly (string Schluessel, string[] Begriffe, string[] Anbieter)[] Kategoriewissen =
    {
        ("telekom",
            new[]
            {
                "mobilfunk", "festnetz", "dsl", "glasfaser", "internetanschluss",
                "telefonanschluss", "festnetzanschluss", "kabelanschluss", "datenvolumen",
                "sim-karte", "simkarte", "flatrate", "roaming", "telefonie", "voip", "allnet",
                "mobilfunkvertrag",
            },
            new[]
            {
                "telekom", "vodafone", "telefónica", "telefonica", "o2", "1&1", "congstar",
                "freenet", "mobilcom", "klarmobil", "otelo", "aldi talk", "fraenk", "pyur",
                "netcologne", "m-net", "ewe tel", "deutsche glasfaser", "sipgate", "easybell",
                "placetel",
            }),
        ("edv",
            new[]
            {
                "hosting", "webhosting", "domain", "server", "servermiete", "webspace", "cloud",
                "software", "lizenz", "abonnement", "abo", "subscription", "saas",
                "speicherplatz", "ssl-zertifikat", "e-mail-postfach", "mailbox", "fernwartung",
                "it-wartung", "videokonferenz", "microsoft 365", "office 365",
                "google workspace", "creative cloud",
            },
            new[]
            {
                "microsoft", "adobe", "strato", "ionos", "hetzner", "all-inkl", "github",
                "jetbrains", "netcup", "dropbox", "atlassian", "openai", "anthropic", "zoom",
                "1password", "digitalocean", "host europe", "hosteurope", "mittwald",
                "domainfactory", "united domains", "inwx", "wix", "jimdo", "squarespace",
                "canva", "notion", "slack", "lexware", "sevdesk", "lexoffice",
            }),
        ("computer",
            new[]
            {
                "notebook", "laptop", "monitor", "bildschirm", "festplatte", "ssd", "drucker",
                "router", "tastatur", "maus", "computer", "pc", "tablet", "dockingstation",
                "docking-station", "grafikkarte", "arbeitsspeicher", "prozessor", "mainboard",
                "netzteil", "webcam", "headset", "nas", "scanner", "beamer", "usb-stick",
                "speicherkarte", "kabel", "adapter", "ladegerät", "hub", "hdmi", "macbook",
                "ipad", "thinkpad", "powerbank",
            },
            new[] { "cyberport", "alternate", "mindfactory", "notebooksbilliger" }),
        ("arbeitsmittel",
            new[]
            {
                "büromaterial", "bürobedarf", "schreibwaren", "papier", "toner",
                "druckerpatrone", "patrone", "tinte", "porto", "briefmarke", "fachbuch", "buch",
                "fachliteratur", "zeitschrift", "fachzeitschrift", "zeitung", "ordner",
                "aktenordner", "kugelschreiber", "stift", "briefumschlag", "umschlag", "kuvert",
                "etikett", "heftklammer", "locher", "tacker", "notizblock", "kalender",
                "klebeband", "textmarker", "hängeregister", "versandtasche",
            },
            new[]
            {
                "deutsche post", "dhl", "hermes", "dpd", "gls", "ups", "fedex", "staples",
                "viking", "otto office", "printus",
            }),
        ("werbung",
            new[]
            {
                "werbung", "anzeige", "inserat", "flyer", "visitenkarte", "plakat", "banner",
                "werbemittel", "marketing", "broschüre", "prospekt", "aufkleber", "roll-up",
                "rollup", "messestand", "sponsoring", "branchenbuch", "branchenverzeichnis",
                "google ads", "suchmaschinenwerbung", "streuartikel",
            },
            new[]
            {
                "vistaprint", "flyeralarm", "wir-machen-druck", "saxoprint", "onlineprinters",
                "helloprint",
            }),
        ("fortbildung",
            new[]
            {
                "seminar", "schulung", "fortbildung", "weiterbildung", "kurs", "lehrgang",
                "workshop", "webinar", "kongress", "konferenz", "tagung", "fachtagung",
                "teilnahmegebühr", "teilnehmergebühr", "zertifizierung", "prüfungsgebühr",
                "training", "coaching", "onlinekurs", "e-learning", "akademie",
            },
            new[] { "udemy", "coursera", "linkedin learning", "haufe akademie", "volkshochschule" }),
        ("beratung",
            new[]
            {
                "steuerberatung", "steuerberater", "steuerberaterin", "steuerkanzlei",
                "steuerberatungsgesellschaft", "rechtsanwalt", "rechtsanwältin", "rechtsanwälte",
                "rechtsberatung", "anwaltskanzlei", "kanzlei", "anwalt", "buchhaltung",
                "buchführung", "finanzbuchhaltung", "lohnabrechnung", "jahresabschluss",
                "steuererklärung", "notar", "notariat",
            },
            Array.Empty<string>()),
        ("versicherung",
            new[]
            {
                "versicherung", "haftpflicht", "berufshaftpflicht", "betriebshaftpflicht",
                "vermögensschadenhaftpflicht", "rechtsschutz", "cyberversicherung", "beitrag",
                "mitgliedsbeitrag", "kammerbeitrag", "ihk", "handwerkskammer",
                "berufsgenossenschaft", "rundfunkbeitrag", "berufsverband", "verbandsbeitrag",
                "gewerbeanmeldung",
            },
            new[]
            {
                "allianz", "hdi", "hiscox", "axa", "ergo", "huk-coburg", "signal iduna", "r+v",
                "gothaer", "zurich", "provinzial", "barmenia", "vhv",
            }),
        ("reise",
            new[]
            {
                "hotel", "übernachtung", "fahrkarte", "fahrschein", "bahncard", "flugticket",
                "zugticket", "bahnticket", "busticket", "deutschlandticket", "flug", "reise",
                "taxi", "taxifahrt", "mietwagen", "sitzplatzreservierung", "parkhaus",
                "parkgebühr", "parkschein", "parkticket", "bordkarte", "boardingpass",
            },
            new[]
            {
                "deutsche bahn", "db fernverkehr", "db vertrieb", "lufthansa", "eurowings",
                "ryanair", "easyjet", "condor", "flixbus", "flixtrain", "booking.com", "hrs",
                "airbnb", "motel one", "b&b hotels", "ibis", "premier inn", "uber", "free now",
                "sixt", "europcar", "avis", "hertz",
            }),
        ("kfz",
            new[]
            {
                "tankstelle", "kraftstoff", "diesel", "benzin", "super e10", "super e5",
                "super plus", "superbenzin", "adblue", "werkstatt", "kfz", "inspektion",
                "reifen", "ölwechsel", "motoröl", "hauptuntersuchung", "abgasuntersuchung",
                "waschanlage", "autowäsche", "fahrzeugwäsche", "kfz-versicherung",
                "autoversicherung", "kfz-haftpflicht", "kfz-steuer", "kraftfahrzeugsteuer",
                "maut", "vignette", "ladestrom", "ladesäule",
            },
            new[]
            {
                "aral", "shell", "esso", "totalenergies", "avia", "agip", "orlen", "a.t.u",
                "pitstop", "vergölst", "euromaster", "dekra", "adac",
            }),
        ("bewirtung",
            new[]
            {
                "restaurant", "gaststätte", "gasthaus", "gasthof", "wirtshaus", "brauhaus",
                "bewirtung", "bewirtungsbeleg", "speisen", "getränke", "café", "cafe", "bistro",
                "pizzeria", "trattoria", "ristorante", "osteria", "steakhouse", "trinkgeld",
                "geschäftsessen", "mittagessen", "abendessen", "hauptgericht", "vorspeise",
            },
            Array.Empty<string>()),
        ("geschenke",
            new[]
            {
                "geschenk", "präsent", "präsentkorb", "geschenkkorb", "werbegeschenk",
                "blumenstrauß",
            },
            Array.Empty<string>()),
        ("kontofuehrung",
            new[]
            {
                "kontoführung", "kontoführungsgebühr", "kontoführungsentgelt", "kontoentgelt",
                "kartengebühr", "kreditkartengebühr", "transaktionsgebühr", "zahlungsgebühr",
                "bankgebühr", "disagio", "kontoabschluss", "entgeltaufstellung",
            },
            new[] { "paypal", "sumup", "stripe", "zettle", "mollie", "adyen" }),
        ("miete",
            new[]
            {
                "miete", "büromiete", "kaltmiete", "warmmiete", "mietvertrag", "coworking",
                "co-working", "pacht", "raummiete", "lagermiete", "stellplatzmiete",
                "garagenmiete", "nebenkostenabrechnung",
            },
            new[] { "regus", "design offices", "wework" }),
        ("gwg",
            new[]
            {
                "schreibtisch", "bürostuhl", "drehstuhl", "stuhl", "regal", "schrank",
                "aktenschrank", "rollcontainer", "büromöbel", "möbel", "lampe", "leuchte",
                "whiteboard", "pinnwand", "kaffeemaschine", "wasserkocher", "ventilator",
                "heizlüfter", "werkzeug", "akkuschrauber", "bohrmaschine", "staubsauger",
                "konferenztisch", "besprechungstisch", "stehtisch", "beistelltisch",
            },
            Array.Empty<string>()),
        ("waren",
            new[] { "wareneinkauf", "handelsware", "material", "rohstoff" },
            Array.Empty<string>()),
        ("fremdleistung",
            new[] { "subunternehmer", "fremdleistung", "freelancer" },
            new[] { "upwork", "fiverr", "malt" }),
    };

    // Begriffe, die nur halb zählen.
    private static readonly HashSet<string> SchwacheBegriffe = new()
    {
        "abo", "abonnement", "subscription", "material", "reise",
    };

    // Zahlungs- und Versanddienste stehen auf fremden Belegen und zählen im
    // Text nicht als Marke.
    private static readonly HashSet<string> NurAlsAbsender = new()
    {
        "paypal", "sumup", "stripe", "zettle", "mollie", "adyen", "deutsche post", "dhl",
        "hermes", "dpd", "gls", "ups", "fedex",
    };

    /// <summary>
    /// Filler endings that BegriffOhneAllerweltswort cuts off a compound when the stem is a
    /// stronger keyword.
    /// </summary>
    private static readonly string[] Allerweltswoerter =
    [
        "abonnement", "abo", "vertrag", "anschluss", "tarif", "kosten", "gebühren", "gebühr",
        "paket", "set", "service", "leistungen", "leistung", "pauschale", "betrag", "nummer",
        "zubehör", "bestellung", "lieferung", "artikel",
    ];

    // Wörter, die ein Stichwort enthalten, aber nichts damit zu tun haben.
    private static readonly HashSet<string> Ausnahmen = new()
    {
        "wechselkurs", "umrechnungskurs", "devisenkurs", "tageskurs", "konkurs",
        "krankenversicherung", "pflegeversicherung", "rentenversicherung",
        "lebensversicherung", "arbeitslosenversicherung", "sozialversicherung", "tabletten",
        "kontaktlos",
    };

    /// <summary>
    /// The empty ending makes an exact keyword count as inflected, so a word equal to a keyword
    /// reaches stage 3.
    /// </summary>
    private static readonly string[] Flexionen = ["", "s", "e", "n", "en", "es", "er", "ern", "nen", "ns"];

    /// <summary>
    /// Flattens Kategoriewissen into normalised keywords. Terms weigh 1.0, or 0.5 when listed in
    /// SchwacheBegriffe; provider names are flagged as brands. Reihenfolge is the category's index,
    /// which later decides ties. SchwacheBegriffe is checked against the term before normalisation,
    /// so its entries must be spelled as in Kategoriewissen.
    /// </summary>
    private static readonly IReadOnlyList<Stichwort> Stichwoerter = Kategoriewissen
        .SelectMany((k, i) => k.Begriffe
            .Select(b => new Stichwort(Norm(b), k.Schluessel,
                SchwacheBegriffe.Contains(b) ? 0.5 : 1.0, false, i))
            .Concat(k.Anbieter
                .Select(m => new Stichwort(Norm(m), k.Schluessel, 1.0, true, i))))
        .ToList();

    /// <summary>
    /// Single words go through the graded match of Begriff, phrases with a space through
    /// whole-phrase search, and brands through their own fixed weights; each keyword lands in
    /// exactly one of the three lists.
    /// </summary>
    private static readonly IReadOnlyList<Stichwort> Einzelwoerter =
        Stichwoerter.Where(s => !s.Marke && !s.Wort.Contains(' ')).ToList();

    private static readonly IReadOnlyList<Stichwort> Wortgruppen =
        Stichwoerter.Where(s => !s.Marke && s.Wort.Contains(' ')).ToList();

    private static readonly IReadOnlyList<Stichwort> Marken =
        Stichwoerter.Where(s => s.Marke).ToList();

    /// <summary>
    /// Normalised like the words they are compared with, and ordered longest first, so "gebuhren"
    /// is tried before "gebuhr" and "abonnement" before "abo".
    /// </summary>
    private static readonly string[] AllerweltswoerterNorm =
        Allerweltswoerter.Select(Norm).OrderByDescending(w => w.Length).ToArray();

    /// <summary>
    /// Normalised because BegriffOhneAllerweltswort compares them with normalised words.
    /// </summary>
    private static readonly HashSet<string> AusnahmenNorm = Ausnahmen.Select(Norm).ToHashSet();

    /// <summary>
    /// Normalised because Stimmen compares them with the normalised brand keywords.
    /// </summary>
    private static readonly HashSet<string> NurAlsAbsenderNorm =
        NurAlsAbsender.Select(Norm).ToHashSet();

    /// <summary>
    /// Lower-case substrings that mark a total or tax line; such a line does not get the position
    /// weight even when it shows an amount.
    /// </summary>
    private static readonly string[] SummenWoerter =
    [
        "summe", "gesamt", "netto", "brutto", "mwst", "ust", "steuer", "zu zahlen",
        "zahlbetrag", "total",
    ];

    // --- Datentypen -------------------------------------------------------

    internal sealed record Zelle(string Text, int Zeile, int Start, int Ende)
    {
        /// <summary>
        /// Length of the shared column range, with Ende exclusive: [0,5) and [3,10) share 2.
        /// Touching cells give 0 and separate ones a negative value, so callers test for &gt; 0.
        /// </summary>
        public int Ueberlappung(Zelle andere) =>
            Math.Min(Ende, andere.Ende) - Math.Max(Start, andere.Start);
    }

    /// <summary>
    /// Wort is normalised; Gewicht is the keyword's base weight before grading and line weighting.
    /// </summary>
    private sealed record Stichwort(string Wort, string Kategorie, double Gewicht, bool Marke,
        int Reihenfolge);

    /// <summary>
    /// One keyword hit. Zeile, Index and Laenge are valid for the raw line as well as the
    /// normalised one, because Norm keeps lengths.
    /// </summary>
    private readonly record struct Stimme(string Kategorie, double Gewicht, int Zeile, int Index,
        int Laenge, int Reihenfolge);

    /// <summary>
    /// The winning category key and up to three evidence words.
    /// </summary>
    internal sealed record Kategoriefund(string Schluessel, IReadOnlyList<string> Woerter);

    /// <summary>
    /// NurZiffern marks patterns built only from digits and spaces; Rechnungsnummer accepts hits of
    /// such patterns only with an invoice label before them.
    /// </summary>
    internal sealed record Nummernformat(Regex Regex, bool NurZiffern)
    {
        public Match Match(string s) => Regex.Match(s);
    }
}
