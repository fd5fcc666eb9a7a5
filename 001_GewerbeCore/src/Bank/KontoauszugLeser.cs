/*
 * Turns an uploaded bank statement into unbooked transaction rows plus German review hints. Lese
 * is the entry point: it rejects oversized input, routes ZIP archives to LeseZip, decodes
 * everything else with Dekodiere and sends text starting with '<' to LeseCamt and the rest to
 * LeseCsv, rewrapping parse failures as GeschaeftsregelException. LeseZip runs LeseCamt on each
 * XML entry and concatenates the results. The XML path finds elements by local name through
 * Kinder, Pfad and Wert, so the namespace does not matter, while the CSV path splits text with
 * CsvZeilen and maps header cells through Spaltenname before converting cells with Datum and
 * TryBetrag.
 */
namespace Gewerbe.Core.Bank;

using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

/// <summary>
/// Liest Bank-Kontoauszüge – CAMT.053-XML (frei exportierbar von Volks- und Raiffeisenbank,
/// Sparkasse, N26, comdirect u. a.) sowie den deutschen CSV-Export.
/// Kontoverbindung, Zeichensatz und Trennzeichen werden automatisch erkannt.
/// Der Leser kennt keine Buchungsregeln – er liefert ungebuchte Rohzeilen.
/// </summary>
public static partial class KontoauszugLeser
{
    /// <summary>Kopfzeilen-Bestandteile der deutschen Bank-CSVs (nach Kleinschreibung, ohne Sonderzeichen).</summary>
    private static readonly string[] DatumSpalten = ["buchungstag", "buchungsdatum", "datum", "buchung"];
    /// <summary>
    /// Within each array earlier names win: Spalte returns the column of the first listed name
    /// found in the header, whatever its position.
    /// </summary>
    private static readonly string[] ValutaSpalten = ["valutadatum", "wertstellung", "valuta", "wertstellungsdatum"];
    private static readonly string[] BetragSpalten = ["betrag", "betrageur", "umsatz", "umsatzineur", "betragineur"];
    /// <summary>
    /// Both umlaut and transliterated spellings are listed because Spaltenname keeps umlauts, so
    /// 'Empfänger' normalizes to 'empfänger' and would not match 'empfaenger'.
    /// </summary>
    private static readonly string[] NameSpalten =
        ["namezahlungsbeteiligter", "begünstigterzahlungspflichtiger", "beguenstigterzahlungspflichtiger",
         "auftraggeberbegünstigter", "auftraggeberbeguenstigter", "auftraggeberempfänger", "zahlungsbeteiligter",
         "empfänger", "empfaenger", "name", "gegenseite"];
    /// <summary>
    /// Only counterparty account names belong here; the own account column ('ibanauftragskonto') is
    /// looked up separately into iKonto.
    /// </summary>
    private static readonly string[] IbanSpalten =
        ["ibanzahlungsbeteiligter", "kontonummeriban", "iban", "kontonummer", "ibangegenkonto", "gegenkonto"];
    private static readonly string[] ZweckSpalten =
        ["verwendungszweck", "verwendungszweck1", "buchungsdetails"];

    // der deutsche BankCSV-Zeichensatz (ANSI/CP1252) zusätzlich unterstützt
    static KontoauszugLeser() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Liest einen hochgeladenen Kontoauszug (CAMT-XML, ZIP-Archiv aus Mehrfachauswahl oder CSV).</summary>
    public static Kontoauszug Lese(byte[] inhalt, string dateiname)
    {
        // The size limit is checked before any decoding or unpacking, so an oversized upload never
        // reaches the parsers.
        if (inhalt.Length > Gewerbe.Core.Allgemein.SicheresEinlesen.MaximalgroesseUploadBytes)
            throw new Gewerbe.Core.Allgemein.GeschaeftsregelException(
                $"Der Kontoauszug ist zu groß (über {Gewerbe.Core.Allgemein.SicheresEinlesen.MaximalgroesseUploadBytes / 1024 / 1024} MB).");
        try
        {
            // An archive is recognized either by its extension or by the leading 'PK' bytes, so a
            // renamed archive is still unpacked.
            if (Path.GetExtension(dateiname).ToLowerInvariant() == ".zip" ||
                (inhalt.Length > 4 && inhalt[0] == (byte)'P' && inhalt[1] == (byte)'K'))
                return LeseZip(inhalt);

            var text = Dekodiere(inhalt);
            // Leading whitespace is ignored when choosing the format; text whose first visible
            // character is '<' is read as XML, everything else as CSV.
            return text.TrimStart().StartsWith('<')
                ? LeseCamt(Gewerbe.Core.Allgemein.SicheresEinlesen.XmlAusText(text))
                : LeseCsv(text);
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidDataException or FormatException
                                      or OverflowException or ArgumentException or RegexMatchTimeoutException)
        {
            // Only the exception types in the filter are rewrapped with the download advice,
            // keeping the original as InnerException; other exceptions propagate unchanged.
            throw new Gewerbe.Core.Allgemein.GeschaeftsregelException(
                $"Der Kontoauszug „{Path.GetFileName(dateiname)}“ ist beschädigt oder hat ein unbekanntes Format. " +
                "Bitte erneut im Online-Banking als CSV oder CAMT (XML/ZIP) herunterladen.", ex);
        }
    }

    /// <summary>Liest ein ZIP-Archiv (z. B. mehrere CAMT-XML-Dateien, aus der Mehrfachauswahl) und führt die erkannten Umsätze nach Datum zusammen.</summary>
    private static Kontoauszug LeseZip(byte[] inhalt)
    {
        using var archiv = Gewerbe.Core.Allgemein.SicheresEinlesen.ZipOeffnen(inhalt, "Das ZIP-Archiv");
        var umsaetze = new List<GelesenerUmsatz>();
        var hinweise = new List<string>();
        string? konto = null;
        long entpackt = 0;
        // Only entries whose name ends in .xml are read, ordered by full path, so their rows are
        // appended in that order; other files in the archive are ignored.
        foreach (var entry in archiv.Entries.Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.FullName))
        {
            var inhaltDatei = Gewerbe.Core.Allgemein.SicheresEinlesen.Entpacke(entry, Gewerbe.Core.Allgemein.SicheresEinlesen.MaximalgroesseUploadBytes,
                $"Die Datei „{entry.Name}“ im ZIP-Archiv");
            // The running total caps the whole unpacked archive at twice the upload limit, on top
            // of the per-entry limit passed to Entpacke.
            entpackt += inhaltDatei.Length;
            if (entpackt > Gewerbe.Core.Allgemein.SicheresEinlesen.MaximalgroesseUploadBytes * 2)
                throw new Gewerbe.Core.Allgemein.GeschaeftsregelException("Das ZIP-Archiv ist entpackt zu groß.");
            var teil = LeseCamt(Gewerbe.Core.Allgemein.SicheresEinlesen.XmlAusText(Dekodiere(inhaltDatei)));
            // The first account found becomes the statement's account; differing accounts of later
            // files still appear on their own rows.
            konto ??= teil.Konto;
            umsaetze.AddRange(teil.Umsaetze);
            hinweise.AddRange(teil.Hinweise);
        }
        // An archive with no .xml entry, or whose XML files yielded neither rows nor hints, is
        // rejected here.
        if (umsaetze.Count == 0 && hinweise.Count == 0)
            throw new Gewerbe.Core.Allgemein.GeschaeftsregelException("Das ZIP-Archiv enthält keine CAMT-Dateien (XML).");
        // Identical hints from several files are reported once.
        return new Kontoauszug("CAMT (ZIP)", konto, umsaetze, hinweise.Distinct().ToList());
    }

    /// <summary>Liest einen CAMT.053- bzw. CAMT.052-Kontoauszug (ISO 20022) – Standard-Export deutscher Banken.</summary>
    public static Kontoauszug LeseCamt(XDocument xml)
    {
        var wurzel = xml.Root ?? throw new Gewerbe.Core.Allgemein.GeschaeftsregelException("Die XML-Datei ist leer.");
        // Kontoauszüge (Stmt, camt.053) bzw. Umsatzberichte (Rpt, camt.052)
        var berichte = wurzel.Descendants().Where(e => e.Name.LocalName is "Stmt" or "Rpt").ToList();
        if (berichte.Count == 0)
            throw new Gewerbe.Core.Allgemein.GeschaeftsregelException("Die XML-Datei ist kein CAMT-Kontoauszug (camt.053/camt.052).");
        // The format label is the root namespace from its first 'camt.' onward; a root without a
        // namespace, or one lacking 'camt.', gives the plain label 'CAMT'.
        var format = wurzel.Name.NamespaceName is { Length: >0 } ns && ns.Contains("camt.") ? ns[ns.IndexOf("camt.", StringComparison.Ordinal)..] : "CAMT";

        var umsaetze = new List<GelesenerUmsatz>();
        var hinweise = new List<string>();
        string? konto = null;
        var vorgemerkt = 0;

        foreach (var bericht in berichte)
        {
            // Each report's own IBAN is stamped on its rows; konto keeps the first report's IBAN
            // for the whole statement.
            var account = Wert(bericht, "Acct", "Id", "IBAN");
            konto ??= account;
            foreach (var entry in Kinder(bericht, "Ntry"))
            {
            // Buchungsstatus: vorgemerkte Umsätze sind noch nicht auf dem Konto gebucht
            var sts = Wert(entry, "Sts", "Cd") ?? Wert(entry, "Sts");
            // An entry without any status is treated as booked; any other status than BOOK is only
            // counted and reported once at the end.
            if (sts is not null && !sts.Equals("BOOK", StringComparison.OrdinalIgnoreCase))
            {
                vorgemerkt++;
                continue;
            }
            var sollBuchung = Wert(entry, "CdtDbtInd") == "DBIT";
            // The booking date falls back to the value date; an entry with neither is dropped with
            // a hint.
            var datum = Datum(Wert(entry, "BookgDt", "Dt") ?? Wert(entry, "BookgDt", "DtTm"))
                        ?? Datum(Wert(entry, "ValDt", "Dt"));
            if (datum is null) { hinweise.Add("Ein Umsatz ohne Buchungsdatum wurde übersprungen."); continue; }
            var wertstellung = Datum(Wert(entry, "ValDt", "Dt") ?? Wert(entry, "ValDt", "DtTm"));
            var zusatz = Wert(entry, "AddtlNtryInf") ?? "";
            var referenz = Wert(entry, "AcctSvcrRef");
            // Sammelbuchungen enthalten mehrere Einzelumsätze (TxDtls)
            var einzeln = entry.Descendants().Where(e => e.Name.LocalName == "TxDtls").ToList();
            if (einzeln.Count == 0) einzeln = [entry]; // einfache Buchung ohne Einzelumsätze
            var sammel = einzeln.Count > 1;
            // If even one detail of a batch lacks its own amount, splitting would fall back to the
            // batch total for that detail and count it again, so the whole entry is imported once
            // with its total.
            if (sammel && einzeln.Any(tx => Wert(tx, "AmtDtls", "TxAmt", "Amt") is null &&
                                            Wert(tx, "Amt") is null))
            {
                hinweise.Add("Eine Sammelbuchung ohne Einzelbeträge wurde als ein Umsatz übernommen.");
                einzeln = [entry];
                sammel = false;
            }
            foreach (var tx in einzeln)
            {
                // Betrag: bei Sammelbuchung Einzelbetrag, sonst Gesamtbetrag
                var betragText = sammel
                    ? Wert(tx, "AmtDtls", "TxAmt", "Amt") ?? Wert(tx, "Amt") ?? Wert(entry, "Amt")
                    : Wert(entry, "Amt");
                // CAMT amounts are unsigned with a '.' decimal point, hence the invariant culture;
                // a detail whose amount does not parse is dropped without a hint.
                if (!decimal.TryParse(betragText, NumberStyles.Number, CultureInfo.InvariantCulture, out var brutto)) continue;
                // Currency comes from the Ccy attribute of the amount element that was parsed,
                // then from the entry amount, and defaults to EUR.
                var waehrung = (sammel
                    ? Pfad(tx, "AmtDtls", "TxAmt", "Amt") ?? Pfad(tx, "Amt")
                    : Pfad(entry, "Amt"))?.Attribute("Ccy")?.Value
                    ?? Pfad(entry, "Amt")?.Attribute("Ccy")?.Value ?? "EUR";
                // A detail's own credit/debit indicator overrides the entry's, e.g. a DBIT detail
                // of 12.50 is stored as -12.50 and its counterparty is read from the creditor
                // side.
                var txSoll = Wert(tx, "CdtDbtInd") is { } ind ? ind == "DBIT" : sollBuchung;
                var gegen = txSoll ? "Cdtr" : "Dbtr";
                var andereSeite = Pfad(tx, "RltdPties");
                // The name falls back from the party name to the nested Pty name and then to the
                // ultimate creditor or debtor; an empty string marks no name.
                var name = Wert(andereSeite, gegen, "Nm") ?? Wert(andereSeite, gegen, "Pty", "Nm")
                           ?? Wert(andereSeite, txSoll ? "UltmtCdtr" : "UltmtDbtr", "Nm") ?? "";
                var iban = Wert(andereSeite, gegen + "Acct", "Id", "IBAN");
                var zweckElement = Pfad(tx, "RmtInf");
                var bloecke = zweckElement?.Elements().Where(e => e.Name.LocalName == "Ustrd").Select(e => e.Value.Trim()).ToList() ?? [];
                var zweck = bloecke.Count > 0 ? string.Join(" ", bloecke) : zusatz;
                // When the purpose came from RmtInf lines, AddtlNtryInf is otherwise unused and
                // fills in a missing name instead.
                if (string.IsNullOrWhiteSpace(name) && bloecke.Count > 0 && zusatz.Length > 0) name = zusatz;
                var umsatzReferenz = Wert(tx, "Refs", "EndToEndId");
                // Dropping the NOTPROVIDED placeholder lets the bank's AcctSvcrRef serve as the
                // reference.
                if (umsatzReferenz is not null && umsatzReferenz.Equals("NOTPROVIDED", StringComparison.OrdinalIgnoreCase)) umsatzReferenz = null;
                umsaetze.Add(new GelesenerUmsatz(account, datum.Value, wertstellung, txSoll ? -brutto : brutto, waehrung, name, iban, zweck, umsatzReferenz ?? referenz));
            }
        }
        }
        if (vorgemerkt > 0) hinweise.Add($"{vorgemerkt} vorgemerkte Umsätze wurden übersprungen (noch nicht gebucht).");
        return new Kontoauszug(format, konto, umsaetze, hinweise);
    }

    /// <summary>Liest einen deutschen Bank-CSV-Export.</summary>
    public static Kontoauszug LeseCsv(string text)
    {
        // CsvZeilen returns every physical row, including any preamble lines above the column
        // header.
        var zeilen = CsvZeilen(text);
        // Kopfzeile: die Zeile, die sich wie eine Spaltenüberschrift mit „Buchung“ und „Betrag“ liest
        var kopfIndex = zeilen.FindIndex(z => z.Select(Spaltenname).Any(DatumSpalten.Contains) &&
                                              z.Select(Spaltenname).Any(s => BetragSpalten.Contains(s) || s.StartsWith("betrag")));
        // Without such a row no columns can be mapped, so the file is rejected instead of yielding
        // an empty statement.
        if (kopfIndex < 0)
            throw new Gewerbe.Core.Allgemein.GeschaeftsregelException("Die CSV-Datei wurde nicht als Kontoauszug erkannt (keine Spalten „Buchungstag“ und „Betrag“). Bitte im Online-Banking „Umsätze als CSV“ oder besser „CAMT.053“ exportieren.");
        var kopf = zeilen[kopfIndex].Select(Spaltenname).ToList();
        // Spalten robust suchen: erst genauer Name, sonst passendster Teilausdruck (nie beliebige Filialspalte)
        int Spalte(IEnumerable<string> namen, Func<string, bool>? sonst = null)
        {
            foreach (var n in namen)
            {
                // Exact names are tried first; only if none occurs does the predicate pick the
                // first matching header cell, and without a predicate -1 marks the column as
                // absent.
                var i = kopf.IndexOf(n);
                if (i >= 0) return i;
            }
            return sonst is null ? -1 : kopf.FindIndex(s => sonst(s));
        }
        // Missing columns (-1) and short rows yield an empty string, so every later lookup treats
        // absent data like an empty cell.
        static string Get(int i, List<string> zeile) => i < 0 || i >= zeile.Count ? "" : zeile[i].Trim();
        var iDatum = Spalte(DatumSpalten);
        var iValuta = Spalte(ValutaSpalten);
        // Header cells containing 'ursprung' are excluded from the fallback, so a column of an
        // original amount is not taken as the amount.
        var iBetrag = Spalte(BetragSpalten, s => s.StartsWith("betrag") && !s.Contains("ursprung"));
        var iWaehrung = Spalte(["waehrung", "währung", "wahrung"]);
        var iIndikator = Spalte(["sollhaben", "sh"]);
        // getrennte Spalten für Zahlungsempfänger und Zahlungspflichtigen (je nach Zahlungsrichtung)
        var iEmpfaenger = kopf.FindIndex(s => s.StartsWith("zahlungsempf"));
        var iZahler = kopf.FindIndex(s => s.StartsWith("zahlungspflicht"));
        // Empfänger-/Zahler-Spalte: immer die passende „Name“-Spalte (kein „Bank“, kein Auftragskonto)
        var iName = Spalte(NameSpalten, s => (s.Contains("name") || s.Contains("begünstigt") || s.Contains("auftraggeber")) &&
                                              !s.Contains("auftragskonto") && !s.Contains("bank"));
        var iIban = Spalte(IbanSpalten, s => s.Contains("iban") && !s.Contains("auftragskonto"));
        var iZweck = Spalte(ZweckSpalten, s => s.StartsWith("verwendungszweck"));
        var iArt = Spalte(["buchungstext", "umsatztyp", "vorgang", "umsatzart"]);
        // This column is only used to detect pending rows whose cell contains 'vorgemerkt'.
        var iStatus = Spalte(["status", "info"]);
        var iKonto = Spalte(["ibanauftragskonto", "auftragskonto"]);
        var iRef = Spalte(["kundenreferenz", "endtoendreferenz", "referenz"]);

        string? konto = null;
        // Kontoverbindung aus der Kopfüberschrift der Datei (z. B. „IBAN: DE12…“)
        foreach (var kopfzeile in zeilen.Take(kopfIndex))
            foreach (var zelle in kopfzeile)
            {
                // Spaces are removed first, so an IBAN printed in groups still matches; the first
                // matching cell sets the account and later matches are ignored.
                var iban = IbanMuster().Match(zelle.Replace(" ", "")).Value;
                if (iban.Length > 0) { konto ??= iban; break; }
            }

        var umsaetze = new List<GelesenerUmsatz>();
        var hinweise = new List<string>();
        var vorgemerkt = 0;
        foreach (var z in zeilen.Skip(kopfIndex + 1))
        {
            // Rows with fewer than two cells, such as blank lines, are skipped silently.
            if (z.Count < 2 || z.All(string.IsNullOrWhiteSpace)) continue;
            // vorgemerkte Umsätze sind noch nicht gebucht – sie werden erst nach der Abbuchung importiert
            if (Get(iStatus, z).Contains("vorgemerkt", StringComparison.OrdinalIgnoreCase)) { vorgemerkt++; continue; }
            var datum = Datum(Get(iDatum, z));
            // Rows whose date cell does not parse are skipped without a hint, unlike rows with an
            // unreadable amount.
            if (datum is null) continue;
            if (!TryBetrag(Get(iBetrag, z), out var betrag))
            {
                hinweise.Add($"Betrag „{Get(iBetrag, z)}“ am {Get(iDatum, z)} nicht lesbar – übersprungen.");
                continue;
            }
            // With a Soll/Haben column an 'S' marks a debit, so '12,50' with 'S' becomes -12.50;
            // an amount that is already negative stays as it is.
            if (Get(iIndikator, z).Equals("S", StringComparison.OrdinalIgnoreCase) && betrag > 0) betrag = -betrag;
            // With separate recipient and payer columns the counterparty depends on direction:
            // negative amounts take the recipient, positive and zero amounts the payer.
            var name = iEmpfaenger >= 0 && iZahler >= 0
                ? (betrag < 0 ? Get(iEmpfaenger, z) : Get(iZahler, z))
                : Get(iName, z);
            var art = Get(iZweck, z);
            if (art.Length == 0) art = Get(iArt, z);
            // A per-row account cell beats the preamble IBAN; currency is used only when exactly
            // three characters long, otherwise EUR; empty IBAN and reference cells become null.
            umsaetze.Add(new GelesenerUmsatz(
                Get(iKonto, z) is { Length: > 0 } kontoZeile ? kontoZeile : konto,
                datum.Value,
                Datum(Get(iValuta, z)),
                betrag,
                Get(iWaehrung, z) is { Length: 3 } w ? w : "EUR",
                name,
                Get(iIban, z) is { Length: > 0 } i ? i : null,
                art,
                Get(iRef, z) is { Length: > 0 } r ? r : null));
        }
        if (vorgemerkt > 0) hinweise.Add($"{vorgemerkt} vorgemerkte Umsätze wurden übersprungen (noch nicht gebucht).");
        if (umsaetze.Count == 0) hinweise.Add("In der Datei wurden keine Umsätze gefunden.");
        // Without a preamble IBAN the first row's account is used, which may still be null.
        return new Kontoauszug("CSV", konto ?? umsaetze.FirstOrDefault()?.Konto, umsaetze, hinweise);
    }

    /// <summary>Dekodiert den Inhalt: UTF-8 (ggf. mit BOM), sonst das deutsche BankCSV-Format ANSI/CP1252.</summary>
    public static string Dekodiere(byte[] inhalt)
    {
        try
        {
            // The strict decoder throws on invalid byte sequences instead of substituting
            // characters, which triggers the CP1252 fallback; a BOM survives decoding as U+FEFF
            // and is trimmed here.
            return new UTF8Encoding(false, true).GetString(inhalt).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Code page 1252 is only available because the static constructor registered the
            // code-page provider.
            return Encoding.GetEncoding(1252).GetString(inhalt);
        }
    }

    /// <summary>
    /// Normalizes a header cell for lookup, e.g. 'Betrag (EUR)' becomes 'betrageur' and 'IBAN
    /// Auftragskonto' becomes 'ibanauftragskonto'; umlauts count as letters and stay.
    /// </summary>
    private static string Spaltenname(string s)
    {
        // Kleinbuchstaben, Umlaute bleiben (Kennung), alles außer Buchstaben/Ziffern fällt weg
        var sb = new StringBuilder();
        foreach (var c in s.ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    private static DateOnly? Datum(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s.Length > 10 && s[4] == '-') s = s[..10]; // CAMT-DateTime „2022-01-31T23:59:59+01:00"
        string[] formate = ["dd.MM.yyyy", "dd.MM.yy", "yyyy-MM-dd", "d.M.yyyy", "d.M.yy"];
        // Parsing is exact and culture-independent; anything outside these five patterns yields
        // null.
        return DateOnly.TryParseExact(s, formate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>Deutsche (1.234,56) und englische (1,234.56) Beträge robust in Dezimalzahlen umwandeln.</summary>
    public static bool TryBetrag(string? s, out decimal betrag)
    {
        // Worked cases: '1.234,56' has ',' as the later separator, so it is decimal and '.' is
        // removed, giving 1234.56; '1,234.56' gives 1234.56; '1.234.567' gives 1234567; '12,50-'
        // gives -12.50.
        betrag = 0;
        // Währungszeichen und Tausendertrenner (auch mehrere) vor der Erkennung entfernen
        s = s.Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
              .Replace("\u00A0", "").Replace("\u202F", "").Replace(" ", "").Replace("'", "").Trim();
        // A trailing minus is moved to the front so the final parse accepts it.
        if (s.EndsWith('-')) s = "-" + s[..^1];
        if (s.StartsWith('+')) s = s[1..];
        if (s.Length == 0) return false;
        var lastComma = s.LastIndexOf(',');
        var lastDot = s.LastIndexOf('.');
        // The rightmost separator is taken as the decimal mark and the other one as thousands
        // separator; with no separator both stay null and the digits are parsed as they are.
        char? dezimal = lastComma >= 0 || lastDot >= 0 ? lastComma > lastDot ? ',' : '.' : null;
        char? tausend = dezimal switch { ',' => '.', '.' => ',', _ => null };
        if (dezimal is { } d)
        {
            var dezimalen = s.Count(c => c == d);
            var nachkomma = s[(s.LastIndexOf(d) + 1)..];
            // A separator occurring more than once cannot be the decimal mark, so it is removed as
            // thousands separator and the amount is whole.
            if (dezimalen > 1)
            {
                tausend = d;
                dezimal = null;
            }
            else
            {
                // Drei Stellen nach dem einzigen Trennzeichen (z. B. 1.990) sind mehrdeutig und gelten als nicht lesbar.
                if (nachkomma.Length == 3 && s.IndexOf(tausend!.Value) < 0)
                    return false;

                // More than two decimals is rejected as well, so '1.234,567' fails.
                if (nachkomma.Length > 2) return false;
            }
        }
        var s2 = tausend is { } q ? s.Replace(q.ToString(), "") : s;
        if (dezimal == ',') s2 = s2.Replace(',', '.');
        // Only a leading sign and the '.' point are allowed, so any leftover letter or symbol
        // makes the parse fail.
        return decimal.TryParse(s2, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out betrag);
    }

    /// <summary>CSV mit Anführungszeichen, Umbrüchen in Feldern und automatisch erkanntem Trennzeichen (; , Tab).</summary>
    public static List<List<string>> CsvZeilen(string text)
    {
        // Trennzeichen aus der Kopfzeile bestimmen
        var erste = text.Split('\n', 2)[0];
        // The delimiter is guessed from the first line mentioning 'Betrag', else from the first
        // line; this split ignores quotes.
        var beispiel = text.Split('\n').FirstOrDefault(z => z.Contains("Betrag", StringComparison.OrdinalIgnoreCase)) ?? erste;
        // Semicolon wins ties with comma and tab wins only when it outnumbers the chosen one, e.g.
        // 8 ';', 2 ',' and no tab give ';'.
        var trenner = beispiel.Count(c => c == ';') >= beispiel.Count(c => c == ',') ? ';' : ',';
        if (beispiel.Count(c => c == '\t') > beispiel.Count(c => c == trenner)) trenner = '\t';

        var zeilen = new List<List<string>>();
        var feld = new StringBuilder();
        var zeile = new List<string>();
        var inAnfuehrung = false;
        // One pass with a quote flag: delimiters and line breaks inside quotes stay in the field,
        // a doubled quote there becomes one literal quote, and a quote outside quotes only
        // switches quoting on without being kept.
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inAnfuehrung)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { feld.Append('"'); i++; }
                    else inAnfuehrung = false;
                }
                else feld.Append(c);
            }
            else if (c == '"') inAnfuehrung = true;
            else if (c == trenner) { zeile.Add(feld.ToString()); feld.Clear(); }
            else if (c is '\n' or '\r')
            {
                // Zeilenumbruch außerhalb von Anführungszeichen beendet die Zeile (\r\n zählt einmal)
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                // A lone '\r' also ends a row; an empty line becomes a row with one empty cell,
                // which LeseCsv skips.
                zeile.Add(feld.ToString()); feld.Clear();
                zeilen.Add(zeile);
                zeile = [];
            }
            else feld.Append(c);
        }
        // Text after the last line break is kept as a final row; after a trailing newline nothing
        // is pending, so no empty row is added.
        if (feld.Length > 0 || zeile.Count > 0) { zeile.Add(feld.ToString()); zeilen.Add(zeile); }
        return zeilen;
    }

    /// <summary>
    /// Matches two capitals, two digits and 11 to 30 capitals or digits; the one-second timeout
    /// raises RegexMatchTimeoutException, which Lese turns into the format message.
    /// </summary>
    [GeneratedRegex(@"[A-Z]{2}\d{2}[A-Z0-9]{11,30}", RegexOptions.None, 1000)]
    private static partial Regex IbanMuster();

    /// <summary>Direkte Kindelemente mit dem angegebenen lokalen Namen (namensraumunabhängig).</summary>
    internal static IEnumerable<XElement> Kinder(XElement? e, string name) =>
        e?.Elements().Where(x => x.Name.LocalName == name) ?? Array.Empty<XElement>();

    /// <summary>Folgt dem Pfad über jeweils das erste passende Kindelement.</summary>
    internal static XElement? Pfad(XElement? e, params string[] pfad)
    {
        // A null element or a missing step makes every later step yield nothing, so the result is
        // null.
        foreach (var name in pfad)
            e = Kinder(e, name).FirstOrDefault();
        return e;
    }

    /// <summary>Getrimmter Text am Ende des Pfads, null wenn nicht vorhanden oder leer.</summary>
    internal static string? Wert(XElement? e, params string[] pfad)
    {
        // Empty or whitespace-only text becomes null so callers can chain alternatives with ??;
        // Value includes all descendant text.
        var wert = Pfad(e, pfad)?.Value.Trim();
        return string.IsNullOrEmpty(wert) ? null : wert;
    }
}
