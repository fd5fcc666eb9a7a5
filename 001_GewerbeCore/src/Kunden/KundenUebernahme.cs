/*
 * Turns a spreadsheet table into checked customer rows and writes the matching template workbook.
 * Analysiere first has Kopf find the header row and map headings to fields. It then cleans each
 * later row with Sauber and Bereinige, validates it with Pruefe and classes it as faulty, a
 * duplicate of an existing customer, a duplicate of an earlier row, or new. Rows are handled top
 * to bottom, so a row can only be matched against rows above it. Uebertrage and Ergaenze later
 * copy a row's KundenStammdaten into a new or an existing Kunde.
 */
using System.Text;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Kunden;

/// <summary>
/// Übernahme von Kunden aus einer Kunden-Vorlage („Kunden&quot;-Xlsx, z. B. CSV- oder Excel-Export aus
/// einem anderen Programm): Die Spalten werden anhand ihrer Überschriften erkannt – deutsche
/// Bezeichnungen ebenso wie Programm-Exporte (Firmenname, Postleitzahl, Mobile …). Je Zeile wird der
/// Kunde normalisiert und gegen bereits vorhandene Kunden verglichen (E-Mail, USt-IdNr.,
/// Kundennummer, Name + Ort), damit beim Übernehmen keine Dubletten entstehen.
/// </summary>
public static partial class KundenUebernahme
{
    /// <summary>
    /// Name of the data sheet that Vorlage writes as the first sheet of the workbook.
    /// </summary>
    public const string Blattname = "Kunden";
    public const string Dateiname = "Kunden-Vorlage.xlsx";

    /// <summary>Spalten der Vorlage: erkannte Überschriften → Feld.</summary>
    private enum Feld
    {
        /// <summary>
        /// Name, Hausnummer and Mobil have no template column. Kopf moves a Name column onto Firma
        /// or Nachname, Bereinige appends Hausnummer to the street, and Mobil only stands in for a
        /// missing Telefon.
        /// </summary>
        Typ, Firma, Anrede, Vorname, Nachname, Name, Zusatz, Strasse, Hausnummer, Plz, Ort, Land,
        Email, Telefon, Mobil, Website, UstId, Leitweg, Zahlungsziel, Nummer, Notiz
    }

    /// <summary>
    /// The order of this array sets both the column order of the data sheet and the order of the
    /// rows on the hints sheet. The Pflicht text only appears as hint text and is not checked here.
    /// The options array is passed to XlsxSpalte together with the heading and width.
    /// </summary>
    private static readonly (Feld, string Spalte, double Breite, string Pflicht, string Erklaerung, string Beispiel, string[] Optionen)[] Vorlagenspalten =
    [
        (Feld.Typ,         "Kundentyp",        14, "",                      "Gewerblich, Privat oder Öffentlich (Behörde – dann mit Leitweg-ID). Leer: Firma → gewerblich, sonst privat.", "Gewerblich", ["Gewerblich", "Privat", "Öffentlich"]),
        (Feld.Firma,       "Firma",             30, "Firma oder Nachname", "Name des Unternehmens mit Rechtsform.", "Muster Bau GmbH", null),
        (Feld.Anrede,      "Anrede",            10, "",                      "Herr, Frau oder leer – für die Briefanrede.", "Frau", ["Herr", "Frau"]),
        (Feld.Vorname,     "Vorname",           16, "",                      "Vorname der Kontaktperson bzw. des Privatkunden.", "Anna", null),
        (Feld.Nachname,    "Nachname",          18, "Firma oder Nachname", "Nachname der Kontaktperson bzw. des Privatkunden.", "Beispiel", null),
        (Feld.Zusatz,      "Zusatz (z. Hd., Abteilung)", 24, "",                      "Zusatzzeile der Anschrift.", "Abteilung Einkauf", null),
        (Feld.Strasse,     "Straße und Hausnummer", 28, "",                  "Straße mit Hausnummer.", "Hauptstraße 12", null),
        (Feld.Plz,         "PLZ",               8,  "",                      "Postleitzahl (Deutschland: 5 Ziffern).", "12345", null),
        (Feld.Ort,         "Ort",               18, "",                      "Ort.", "Musterstadt", null),
        (Feld.Land,        "Land",              8,  "",                      "Ländercode (DE, AT, CH …) oder Name des Landes. Leer: DE.", "DE", null),
        (Feld.Email,       "E-Mail",            28, "",                      "E-Mail-Adresse für Rechnungen.", "rechnung@muster-bau.de", null),
        (Feld.Telefon,     "Telefon",           18, "",                      "Telefonnummer.", "0123 456789", null),
        (Feld.Website,     "Website",           22, "",                      "Webadresse.", "www.muster-bau.de", null),
        (Feld.UstId,       "USt-IdNr.",         16, "",                      "Umsatzsteuer-Identifikationsnummer des Kunden (falls vorhanden).", "DE123456789", null),
        (Feld.Leitweg,     "Leitweg-ID",        18, "",                      "Nur bei öffentlichen Auftraggebern (XRechnung).", "", null),
        (Feld.Zahlungsziel,"Zahlungsziel (Tage)",12, "",                     "Abweichendes Zahlungsziel in Tagen. Leer: Standard aus „Mein Gewerbe“.", "14", null),
        (Feld.Nummer,      "Bisherige Kundennummer", 16, "",                 "Kundennummer aus dem bisherigen Programm – bleibt suchbar und hilft beim Zuordnen alter Rechnungen. Die neue Kundennummer vergibt das Programm.", "10023", null),
        (Feld.Notiz,       "Notiz",             32, "",                      "Freier Text, erscheint beim Kunden unter „Notiz“.", "", null)
    ];

    /// <summary>Vorlage als Excel-Datei mit Hinweisblatt (So geht's + Hinweise je Spalte).</summary>
    public static byte[] Vorlage()
    {
        // The data sheet gets only the column headings from Vorlagenspalten and no data rows.
        var daten = new XlsxBlatt(Blattname,
            Vorlagenspalten.Select(s => new XlsxSpalte(s.Spalte, s.Breite, s.Optionen)).ToList(), []);
        // Every hint row has four cells, one for each column of the hints sheet. The all-empty
        // third row separates the general notes from the rows for each column.
        List<IReadOnlyList<string>> so =
        [
            ["So geht's", "", "Je Zeile ein Kunde im Blatt „Kunden“. Die Überschriften in Zeile 1 bitte nicht ändern; nicht benötigte Spalten dürfen leer bleiben. Beim Einlesen prüft das Programm jede Zeile und erkennt Kunden, die es schon gibt (gleiche E-Mail, USt-IdNr., bisherige Kundennummer oder gleicher Name und Ort). Vor der Übernahme sehen Sie alles in einer Vorschau.", ""],
            ["Andere Programme", "", "Ein CSV- oder Excel-Export aus einem anderen Programm funktioniert meist auch direkt – gängige Spaltennamen (z. B. „Firmenname“, „Postleitzahl“, „Mail“) werden erkannt.", ""],
            ["", "", "", ""],
        ];
        // Each template column becomes one hint row: heading, Pflicht text, explanation, example.
        so.AddRange(Vorlagenspalten.Select(IReadOnlyList<string> (s) => [s.Spalte, s.Pflicht, s.Erklaerung, s.Beispiel]));
        var hinweise = new XlsxBlatt("Hinweise",
        [
            new XlsxSpalte("Spalte", 26),
            new XlsxSpalte("Pflicht", 20),
            new XlsxSpalte("Erklärung", 80),
            new XlsxSpalte("Beispiel", 26),
        ], so, Umbrechen: true);
        // The data sheet comes first and the hints sheet second.
        return Xlsx.Schreibe([daten, hinweise]);
    }

    /// <summary>
    /// Liest die Datei, erkennt die Spalten, bereinigt die Werte und vergleicht mit den
    /// vorhandenen Kunden.
    /// </summary>
    public static KundenUebernahmeAnalyse Analysiere(IReadOnlyList<IReadOnlyList<string>> tabelle,
        IReadOnlyList<VorhandenerKunde> vorhandene)
    {
        // Kopf throws GeschaeftsregelException when no usable header is found, so nothing below
        // runs for such a table. kopf is the zero-based index of the header row.
        var (kopf, spalten, erkannt, ignoriert) = Kopf(tabelle);
        // The name key of each existing customer is computed once here, not again for every
        // imported row.
        var vorhandeneMitName = vorhandene.Select(v => (Kunde: v, Name: NameSchluessel(v.Name))).ToList();
        var zeilen = new List<KundenUebernahmeZeile>();

        // Rows above the header, such as titles or export notes, are skipped.
        for (int i = kopf + 1; i < tabelle.Count; i++)
        {
            var werte = tabelle[i];
            // A field without a recognised column, or a row shorter than its header, yields ""
            // instead of an index error.
            string Wert(Feld f) => spalten.TryGetValue(f, out int s) && s < werte.Count ? Sauber(werte[s]) : "";
            // Blank rows are dropped without shifting the numbering, because nr is taken from i
            // and not from a counter.
            if (werte.All(string.IsNullOrWhiteSpace)) continue;     // Leerzeile – keine Zählung
            var hinweise = new List<string>();
            var daten = Bereinige(Wert, hinweise);
            // One-based spreadsheet row number. With the header at index 0, the first data row has
            // index 1 and gets nr 2.
            int nr = i + 1;
            // Rows that fail validation are never checked for duplicates. Because of the status
            // filter below, they are also never offered as the earlier row of an in-file
            // duplicate.
            var fehler = Pruefe(daten);
            if (fehler.Count > 0)
            {
                zeilen.Add(new KundenUebernahmeZeile(nr, daten, UebernahmeStatus.Fehlerhaft, fehler, hinweise, null, null, null));
                continue;
            }
            string? name = NameSchluessel(daten.Anzeigename);
            // Every existing customer is compared and the match with the lowest key wins. If one
            // customer matches by e-mail (key 2) and another by former number (key 0), the number
            // match is reported. OrderBy is stable, so equal keys keep list order. Even key 4,
            // same name in another place, counts as a duplicate.
            var dublette = vorhandeneMitName
                .Select(v => (v.Kunde, Grund: Vergleiche(daten, name, v.Kunde.BisherigeNummer, v.Kunde.UstIdNr, v.Kunde.Email, v.Name, v.Kunde.Plz, v.Kunde.Ort)))
                .Where(x => x.Grund != null)
                .OrderBy(x => x.Grund!.Value.Key)
                .FirstOrDefault();
            // FirstOrDefault on an empty sequence returns the default tuple with a null Kunde,
            // which means no existing match. A row that matches an existing customer is not
            // compared with earlier rows.
            if (dublette.Kunde != null)
            {
                zeilen.Add(new KundenUebernahmeZeile(nr, daten, UebernahmeStatus.Dublette, [], hinweise,
                    dublette.Kunde, dublette.Grund!.Value.Text, null));
                continue;
            }
            // Only rows marked Neu or DoppeltInDatei are candidates. Earlier rows that duplicate
            // an existing customer, or that are faulty, never make a later row DoppeltInDatei. The
            // earlier row's values are compared without a second trim, because Bereinige has
            // already cleaned them.
            var frueher = zeilen
                .Where(z => z.Status is UebernahmeStatus.Neu or UebernahmeStatus.DoppeltInDatei)
                .Select(z => (z.Zeile, Grund: Vergleiche(daten, name, z.Daten.BisherigeNummer, z.Daten.UstIdNr, z.Daten.Email,
                     NameSchluessel(z.Daten.Anzeigename), z.Daten.Plz, z.Daten.Ort)))
                .Where(x => x.Grund != null)
                .OrderBy(x => x.Grund!.Value.Key)
                .FirstOrDefault();
            // Any non-null reason, including key 4, marks the row DoppeltInDatei and records the
            // number of the earlier row.
            zeilen.Add(frueher.Grund is { } g
                ? new KundenUebernahmeZeile(nr, daten, UebernahmeStatus.DoppeltInDatei, [], hinweise, null, g.Text, frueher.Zeile)
                : new KundenUebernahmeZeile(nr, daten, UebernahmeStatus.Neu, [], hinweise, null, null, null));
        }
        // kopf + 1 is the one-based row number of the header, counted like the rows' own numbers.
        // With the header at index 0 it is 1.
        return new KundenUebernahmeAnalyse(zeilen, erkannt, ignoriert, kopf + 1);
    }

    /// <summary>
    /// Erste Kopfzeile mit mindestens zwei erkannten Spaltennamen; erkannte/ignorierte Spaltenüberschriften.
    /// </summary>
    private static (int Zeile, Dictionary<Feld, int> Spalten, List<string> Erkannt, List<string> Ignoriert) Kopf(
        IReadOnlyList<IReadOnlyList<string>> tabelle)
    {
        // Only the first ten rows are searched for a header.
        for (int i = 0; i < Math.Min(10, tabelle.Count); i++)
        {
            // The maps are rebuilt for each candidate row, so headings from rejected rows do not
            // carry over.
            var spalten = new Dictionary<Feld, int>();
            var erkannt = new List<string>();
            var ignoriert = new List<string>();
            for (int p = 0; p < tabelle[i].Count; p++)
            {
                string ueberschrift = tabelle[i][p].Trim();
                if (ueberschrift.Length == 0) continue;
                // TryAdd keeps the first column of a field. A second heading for the same field,
                // such as "Firma" followed by "Firmenname", ends up in the ignored list.
                if (Synonyme.TryGetValue(Spaltenschluessel(ueberschrift), out var feld) && spalten.TryAdd(feld, p))
                    erkannt.Add(ueberschrift);
                else
                    ignoriert.Add(ueberschrift);
            }
            // At least two recognised headings are needed. A title row that happens to contain one
            // known word, such as "Name", is passed over.
            if (spalten.Count >= 2)
            {
                // Reiner „Name"-Spalte: einzige Kunden-Kennung → als „Firma" behandeln, sonst als Nachnamen.
                if (spalten.Remove(Feld.Name, out int nameSpalte))
                    if (!spalten.ContainsKey(Feld.Firma)) spalten[Feld.Firma] = nameSpalte;
                    else if (!spalten.ContainsKey(Feld.Nachname)) spalten[Feld.Nachname] = nameSpalte;
                // After the Name column has been remapped, a header with recognised columns but
                // without Firma or Nachname fails at once. Later rows are not tried.
                if (!spalten.ContainsKey(Feld.Firma) && !spalten.ContainsKey(Feld.Nachname))
                    throw new GeschaeftsregelException("Die Tabelle hat keine Spalte für den Namen. Erwartet wird „Firma“ und/oder „Nachname“ (siehe Vorlage).");
                return (i, spalten, erkannt, ignoriert);
            }
        }
        // Reached when none of the first ten rows qualifies, including an empty table.
        throw new GeschaeftsregelException("In den ersten Zeilen wurden keine Spaltenüberschriften erkannt (z. B. „Firma“, „Nachname“, „PLZ“, „Ort“). Bitte die Vorlage verwenden oder die Überschriften anpassen.");
    }

    /// <summary>Klammerinhalte, Sternchen, kleingeschrieben, ohne Sonderzeichen (Exporte wie „ARB-Datum (MM-JJ)*"); Umlaute ausgeschrieben.</summary>
    internal static string Spaltenschluessel(string titel)
    {
        // "ARB-Datum (MM-JJ)*" loses "(MM-JJ)" and "*" and becomes "arbdatum". "Straße und
        // Hausnummer" becomes "strasseundhausnummer", and "USt-IdNr." becomes "ustidnr".
        // Lower-casing comes before the umlaut replacement, so "Ä" is also covered. Other
        // non-ASCII letters are dropped. Typ and Land use the same key.
        string s = MitKlammerungRegex().Replace(titel, "").ToLowerInvariant();
        return new string(s.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
            .Where(char.IsAsciiLetterOrDigit).ToArray());
    }

    /// <summary>Zellwert mit geschützten Leerzeichen und mehrfachen Leerzeichen/Tabulatoren vereinheitlicht, getrimmt.</summary>
    private static string Sauber(string s) => Regex.Replace(s.Replace('\u00A0', ' '), "[ \\t]+", " ", RegexOptions.None, Grenzen.Regexzeit).Trim();

    /// <summary>
    /// Bereinigt die Rohwerte einer Zeile: PLZ ergänzen/bereinigen (führende Null-Verluste aus Excel,
    /// .0-Endungen), Hausnummer anhängen, Anrede normalisieren, Land in Ländercode auflösen, Zahlungsziel
    /// in Tage – Problematisches wird als Hinweis vermerkt.
    /// </summary>
    private static KundenStammdaten Bereinige(Func<Feld, string> w, List<string> hinweise)
    {
        // The country is resolved first because the postcode repair below applies only to DE, and
        // an empty country already counts as DE.
        string land = Land(w(Feld.Land));
        // "1234.0" loses ".0" and becomes "1234". With country DE it then becomes "01234".
        string plz = w(Feld.Plz);
        if (plz.EndsWith(".0", StringComparison.Ordinal))                              // aus Zahlen übernommen
            plz = plz[..^2];
        if (land == "DE" && plz.Length == 4 && plz.All(char.IsAsciiDigit))             // führende Null verloren (Excel)
            plz = "0" + plz;
        string strasse = w(Feld.Strasse);
        string haus = w(Feld.Hausnummer);
        // "Hauptstraße" with house number "12" gives "Hauptstraße 12". If the street already ends
        // with the number, nothing is added. The test is a plain suffix check, so street "Weg 112"
        // with number "12" also stays unchanged.
        if (haus.Length > 0 && !strasse.EndsWith(haus, StringComparison.OrdinalIgnoreCase))
            strasse = (strasse + " " + haus).Trim();
        string anrede = w(Feld.Anrede);
        // A trailing dot is removed before matching, so "Hr." gives Herr and "Mrs." gives Frau.
        // Anything else, such as "Dr.", gives an empty salutation.
        string anredeErgebnis = anrede.ToLowerInvariant().TrimEnd('.') switch
        {
            "herr" or "herrn" or "hr" or "mr" => "Herr",
            "frau" or "ms" or "fr" or "mrs" => "Frau",
            _ => "",
        };
        // A salutation starting with "Firma" is dropped without a hint. Every other unmatched
        // non-empty salutation adds a hint, but the row stays valid.
        if (anredeErgebnis.Length == 0 && anrede.Length > 0
            && !anrede.StartsWith("firma", StringComparison.OrdinalIgnoreCase))
            hinweise.Add($"Anrede „{anrede}“ nicht übernommen (nur Herr/Frau).");
        string ziel = w(Feld.Zahlungsziel);
        int? zahlungsziel = null;
        if (ziel.Length > 0)
        {
            // Only the leading digits are read: "30 Tage" gives 30. "netto 14" has no leading
            // digit, so the parse fails and a hint is added. A digit string beyond int range also
            // fails. No value here can be negative, so the 0–365 check in Pruefe can only catch
            // values above 365.
            if (int.TryParse(new string(ziel.TakeWhile(char.IsAsciiDigit).ToArray()), out int tage))
                zahlungsziel = tage;
            else
                hinweise.Add($"Zahlungsziel „{ziel}“ nicht erkannt.");
        }
        string firma = w(Feld.Firma);
        string nachname = w(Feld.Nachname);
        string leitweg = w(Feld.Leitweg);
        string email = w(Feld.Email);
        // Removes the seven-character "mailto:" prefix that link cells can carry.
        if (email.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) email = email[7..];
        // The USt-IdNr. loses all whitespace and is upper-cased, so "de 123 456 789" becomes
        // "DE123456789". Telefon falls back to the Mobil column only when Telefon is empty.
        return new KundenStammdaten
        {
            Typ = Typ(w(Feld.Typ), firma, leitweg),
            Firmenname = firma, Anrede = anredeErgebnis,
            Vorname = w(Feld.Vorname), Nachname = nachname, Zusatz = w(Feld.Zusatz),
            Strasse = strasse, Plz = plz, Ort = w(Feld.Ort), Land = land,
            Email = email.Trim(),
            Telefon = w(Feld.Telefon).Length > 0 ? w(Feld.Telefon) : w(Feld.Mobil),   // ohne Telefonnummer ersatzweise die Mobilnummer
            Website = w(Feld.Website),
            UstIdNr = Regex.Replace(w(Feld.UstId), @"\s", "", RegexOptions.None, Grenzen.Regexzeit).ToUpperInvariant(),
            LeitwegId = leitweg, ZahlungszielTage = zahlungsziel,
            BisherigeNummer = w(Feld.Nummer), Notiz = w(Feld.Notiz),
        };
    }

    /// <summary>
    /// Kundentyp aus der Angabe, auch aus Synonymen wie „Firma“ oder „B2B“; mit Leitweg-ID öffentlich,
    /// ohne Angabe: Firma → gewerblich, sonst privat.
    /// </summary>
    private static Kundentyp Typ(string text, string firma, string leitweg)
    {
        // The text is normalised like a heading, so "Öffentlich" becomes "oeffentlich" and "B2B"
        // becomes "b2b". An explicit Privat is checked first and wins even when a Leitweg-ID is
        // present. Any Leitweg-ID otherwise makes the customer public, even if "Gewerblich" was
        // given.
        string s = Spaltenschluessel(text);
        if (s.StartsWith("privat", StringComparison.Ordinal)) return Kundentyp.Privat;
        if (s.StartsWith("oeffentlich", StringComparison.Ordinal) || s.StartsWith("behoerde", StringComparison.Ordinal)
            || s is "verwaltung" or "kommune" or "b2g" || leitweg.Length > 0) return Kundentyp.Oeffentlich;
        if (s.StartsWith("gewerb", StringComparison.Ordinal)
            || s is "firma" or "geschaeftlich" or "b2b" or "unternehmen") return Kundentyp.Gewerblich;
        // With no recognised type, a company name decides: present means gewerblich, absent means
        // privat.
        return firma.Length > 0 ? Kundentyp.Gewerblich : Kundentyp.Privat;
    }

    /// <summary>
    /// Land als Ländercode: bereits zweibuchstabig → groß; Namen (auch „Deutschland") zuordnen.
    /// Leer → DE; Unbekanntes bleibt wie es ist (Prüfung meldet es ggf.).
    /// </summary>
    private static string Land(string text)
    {
        // "de" gives "DE" and "Deutschland" gives "DE". "D" is one letter long, goes through the
        // table and also gives "DE". Any two ASCII letters pass as a code without a lookup, so
        // "XX" becomes "XX". An unknown name such as "Atlantis" is returned as typed for Pruefe to
        // judge.
        if (text.Length == 0) return "DE";
        if (text.Length == 2 && text.All(char.IsAsciiLetter)) return text.ToUpperInvariant();
        return Laender.TryGetValue(Spaltenschluessel(text), out string? code) ? code : text;
    }

    /// <summary>Synonyme für die Spaltenüberschriften der Kunden-Vorlage.</summary>
    private static readonly Dictionary<string, Feld> Synonyme = new()
    {
        ["kundentyp"] = Feld.Typ, ["typ"] = Feld.Typ, ["kundenart"] = Feld.Typ,
        ["firma"] = Feld.Firma, ["firmenname"] = Feld.Firma, ["unternehmen"] = Feld.Firma,
        ["unternehmensname"] = Feld.Firma, ["firmierung"] = Feld.Firma, ["organisation"] = Feld.Firma,
        ["name1"] = Feld.Firma, ["company"] = Feld.Firma,
        ["anrede"] = Feld.Anrede, ["salutation"] = Feld.Anrede,
        ["vorname"] = Feld.Vorname, ["firstname"] = Feld.Vorname,
        ["nachname"] = Feld.Nachname, ["familienname"] = Feld.Nachname, ["zuname"] = Feld.Nachname, ["lastname"] = Feld.Nachname,
        ["name"] = Feld.Name, ["kunde"] = Feld.Name, ["kundenname"] = Feld.Name, ["vollername"] = Feld.Name,
        ["zusatz"] = Feld.Zusatz, ["adresszusatz"] = Feld.Zusatz, ["namenszusatz"] = Feld.Zusatz,
        ["ansprechpartner"] = Feld.Zusatz, ["zhd"] = Feld.Zusatz, ["abteilung"] = Feld.Zusatz, ["name2"] = Feld.Zusatz,
        ["strasse"] = Feld.Strasse, ["str"] = Feld.Strasse, ["strasseundhausnummer"] = Feld.Strasse,
        ["strassehausnummer"] = Feld.Strasse, ["strassenr"] = Feld.Strasse, ["strassehausnr"] = Feld.Strasse,
        ["adresse"] = Feld.Strasse, ["anschrift"] = Feld.Strasse, ["street"] = Feld.Strasse,
        ["hausnummer"] = Feld.Hausnummer, ["hausnr"] = Feld.Hausnummer, ["hnr"] = Feld.Hausnummer,
        ["plz"] = Feld.Plz, ["postleitzahl"] = Feld.Plz, ["zip"] = Feld.Plz, ["postcode"] = Feld.Plz,
        ["ort"] = Feld.Ort, ["stadt"] = Feld.Ort, ["wohnort"] = Feld.Ort, ["city"] = Feld.Ort, ["gemeinde"] = Feld.Ort,
        ["land"] = Feld.Land, ["laendercode"] = Feld.Land, ["country"] = Feld.Land, ["staat"] = Feld.Land,
        ["email"] = Feld.Email, ["emailadresse"] = Feld.Email, ["mail"] = Feld.Email, ["mailadresse"] = Feld.Email,
        ["telefon"] = Feld.Telefon, ["tel"] = Feld.Telefon, ["telefonnummer"] = Feld.Telefon, ["telefonnr"] = Feld.Telefon,
        ["phone"] = Feld.Telefon, ["festnetz"] = Feld.Telefon,
        ["mobil"] = Feld.Mobil, ["handy"] = Feld.Mobil, ["mobilnummer"] = Feld.Mobil, ["mobiltelefon"] = Feld.Mobil,
        ["website"] = Feld.Website, ["webseite"] = Feld.Website, ["internet"] = Feld.Website,
        ["homepage"] = Feld.Website, ["url"] = Feld.Website, ["web"] = Feld.Website, ["internetseite"] = Feld.Website,
        ["ustidnr"] = Feld.UstId, ["ustid"] = Feld.UstId, ["ustidnummer"] = Feld.UstId,
        ["umsatzsteuerid"] = Feld.UstId, ["umsatzsteueridnr"] = Feld.UstId,
        ["umsatzsteueridentifikationsnummer"] = Feld.UstId, ["vatid"] = Feld.UstId,
        ["leitwegid"] = Feld.Leitweg, ["leitweg"] = Feld.Leitweg,
        ["zahlungsziel"] = Feld.Zahlungsziel, ["zahlungszieltage"] = Feld.Zahlungsziel, ["zahlungsfrist"] = Feld.Zahlungsziel,
        ["bisherigekundennummer"] = Feld.Nummer, ["kundennummer"] = Feld.Nummer, ["kundennr"] = Feld.Nummer,
        ["kdnr"] = Feld.Nummer, ["kundenid"] = Feld.Nummer, ["nr"] = Feld.Nummer, ["nummer"] = Feld.Nummer,
        ["debitor"] = Feld.Nummer, ["debitorennummer"] = Feld.Nummer, ["debitornr"] = Feld.Nummer,
        ["altekundennummer"] = Feld.Nummer,
        ["notiz"] = Feld.Notiz, ["notizen"] = Feld.Notiz, ["bemerkung"] = Feld.Notiz, ["bemerkungen"] = Feld.Notiz,
        ["anmerkung"] = Feld.Notiz, ["anmerkungen"] = Feld.Notiz, ["kommentar"] = Feld.Notiz, ["info"] = Feld.Notiz,
        ["hinweis"] = Feld.Notiz,
    };

    /// <summary>Ländernamen → Ländercode (kleingeschrieben, ohne Sonderzeichen); lose, bekannte Schreibweisen.</summary>
    private static readonly Dictionary<string, string> Laender = new()
    {
        ["deutschland"] = "DE", ["germany"] = "DE", ["d"] = "DE", ["brd"] = "DE",
        ["oesterreich"] = "AT", ["austria"] = "AT", ["a"] = "AT",
        ["schweiz"] = "CH", ["switzerland"] = "CH",
        ["liechtenstein"] = "LI", ["luxemburg"] = "LU", ["niederlande"] = "NL", ["holland"] = "NL",
        ["belgien"] = "BE", ["frankreich"] = "FR", ["italien"] = "IT", ["spanien"] = "ES",
        ["polen"] = "PL", ["tschechien"] = "CZ", ["daenemark"] = "DK", ["schweden"] = "SE",
        ["norwegen"] = "NO", ["finnland"] = "FI", ["portugal"] = "PT", ["ungarn"] = "HU", ["irland"] = "IE",
        ["grossbritannien"] = "GB", ["vereinigteskoenigreich"] = "GB", ["england"] = "GB",
        ["usa"] = "US", ["vereinigtestaaten"] = "US",
    };

    /// <summary>Prüfungen wie im Formular: Pflichtnamen, Format von E-Mail/Website/USt-IdNr./Land/PLZ/Telefon und Zahlungsziel im Bereich 0–365.</summary>
    private static List<string> Pruefe(KundenStammdaten d)
    {
        // All problems are collected, not just the first, so the preview can list every message
        // for a row.
        var fehler = new List<string>();
        // The name check is done here on the row itself and is not handed to Eingabepruefung.
        if (d.Firmenname.Length == 0 && d.Nachname.Length == 0) fehler.Add("Firma oder Nachname fehlt.");
        // A null message means the field passed. Any other message is added with the field label
        // in front.
        void pruefe(string feld, string? meldung) { if (meldung != null) fehler.Add($"{feld}: {meldung}"); }
        pruefe("E-Mail", Eingabepruefung.Email(d.Email));
        pruefe("Website", Eingabepruefung.Website(d.Website));
        pruefe("Telefon", Eingabepruefung.Telefon(d.Telefon));
        pruefe("Land", Eingabepruefung.Land(d.Land));
        // The postcode is only checked when the country passed, so an unknown country produces one
        // error and not a second one for the postcode.
        if (Eingabepruefung.Land(d.Land) == null) pruefe("PLZ", Eingabepruefung.Plz(d.Plz, d.Land));
        pruefe("USt-IdNr.", Eingabepruefung.UstIdNr(d.UstIdNr));
        // A null target, for an empty or unreadable cell, matches neither bound and passes.
        if (d.ZahlungszielTage is < 0 or > 365) fehler.Add("Zahlungsziel: Bitte einen Wert zwischen 0 und 365 Tagen angeben.");
        return fehler;
    }
    /// <summary>
    /// Erster Treffer beim Vergleich mit einem Kunden (Reihenfolge: Kundennummer, USt-IdNr., E-Mail,
    /// Name + PLZ/Ort).
    /// </summary>
    private static (int Key, string Text)? Vergleiche(KundenStammdaten d, string name, string nummer,
        string ustId, string email, string anderName, string plz, string ort)
    {
        // Keys 0 to 4 rank the matches, and the lowest is the strongest; Analysiere keeps the
        // lowest. The values of the other side are trimmed, or stripped of whitespace for the
        // USt-IdNr., because they may come from stored customers that Bereinige never cleaned.
        if (d.BisherigeNummer.Length > 0 && d.BisherigeNummer.Equals(nummer.Trim(), StringComparison.OrdinalIgnoreCase))
            return (0, "gleiche bisherige Kundennummer");
        if (d.UstIdNr.Length > 0 && d.UstIdNr.Equals(Regex.Replace(ustId, @"\s", "", RegexOptions.None, Grenzen.Regexzeit), StringComparison.OrdinalIgnoreCase))
            return (1, "gleiche USt-IdNr.");
        if (d.Email.Length > 0 && d.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase))
            return (2, "gleiche E-Mail-Adresse");
        // Same name key plus same place. That means the same PLZ, or the same Ort ignoring case
        // under the current culture, or one side having neither PLZ nor Ort. "Muster Bau GmbH",
        // 12345 and "Muster-Bau", 12345 both give the key "musterbau" and match with key 3. An
        // empty name key, for example from a name that is only "GmbH", never matches.
        if (name.Length > 0 && name == anderName
            && ((d.Plz.Length > 0 && d.Plz == plz.Trim()) || (d.Ort.Length > 0 && d.Ort.Equals(ort.Trim(), StringComparison.CurrentCultureIgnoreCase))
                || (d.Plz.Length == 0 && d.Ort.Length == 0) || (plz.Trim().Length == 0 && ort.Trim().Length == 0)))
            return (3, "gleicher Name und Ort");
        // The same name key in a different place is still reported, only with the weakest rank.
        if (name.Length > 0 && name == anderName) return (4, "gleicher Name, anderer Ort");
        return null;
    }

    /// <summary>Name ohne Rechtsform, Groß-/Kleinschreibung und Sonderzeichen für den Dublettenvergleich.</summary>
    public static string NameSchluessel(string name)
    {
        // Umlauts are replaced before the legal-form pattern runs, because the pattern expects
        // "haftungsbeschraenkt". "Müller Bau GmbH & Co. KG" becomes "mueller bau gmbh & co. kg",
        // loses "gmbh & co. kg" and ends as "muellerbau".
        string s = name.ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
        s = RechtsformRegex().Replace(s, " ");
        var schluessel = new StringBuilder();
        // char.IsLetterOrDigit accepts all Unicode letters, unlike the ASCII filter in
        // Spaltenschluessel, so "é" stays in the key.
        foreach (char c in s)
            if (char.IsLetterOrDigit(c)) schluessel.Append(c);
        return schluessel.ToString();
    }

    /// <summary>Kopiert die geprüften Stammdaten in einen gerade frisch angelegten Kunden.</summary>
    public static void Uebertrage(KundenStammdaten d, Kunde k)
    {
        // Every field is overwritten, Typ included. An empty country becomes DE and any other
        // value is upper-cased, so a country name that Land left as typed is stored in capitals.
        k.Typ = d.Typ;
        k.Firmenname = d.Firmenname; k.Anrede = d.Anrede;
        k.Vorname = d.Vorname; k.Nachname = d.Nachname; k.Zusatz = d.Zusatz;
        k.Strasse = d.Strasse; k.Plz = d.Plz; k.Ort = d.Ort; k.Land = d.Land.Length == 0 ? "DE" : d.Land.ToUpperInvariant();
        k.Email = d.Email; k.Telefon = d.Telefon; k.Website = d.Website;
        k.UstIdNr = d.UstIdNr; k.LeitwegId = d.LeitwegId; k.ZahlungszielTage = d.ZahlungszielTage;
        k.BisherigeKundennummer = d.BisherigeNummer; k.Notiz = d.Notiz;
    }

    /// <summary>
    /// Füllt nur leere Felder des vorhandenen Kunden mit den Werten aus der Datei (kein Überschreiben,
    /// Zahlungsziel ebenfalls nur, wenn im Kunden keines hinterlegt ist). Liefert die
    /// Bezeichnungen der ergänzten Felder.
    /// </summary>
    public static IReadOnlyList<string> Ergaenze(KundenStammdaten d, Kunde k)
    {
        // The labels are collected in the order of the checks below.
        var felder = new List<string>();
        void nimm(string bezeichnung, string neu, Func<string> alt, Action<string> setzen)
        {
            // A file value is used only when it is non-empty and the customer's value is blank
            // after trimming. A customer value of only spaces is therefore replaced.
            if (neu.Length == 0 || alt().Trim().Length > 0) return;
            setzen(neu);
            felder.Add(bezeichnung);
        }
        nimm("Firma", d.Firmenname, () => k.Firmenname, v => k.Firmenname = v);
        nimm("Anrede", d.Anrede, () => k.Anrede, v => k.Anrede = v);
        nimm("Vorname", d.Vorname, () => k.Vorname, v => k.Vorname = v);
        nimm("Nachname", d.Nachname, () => k.Nachname, v => k.Nachname = v);
        nimm("Zusatz", d.Zusatz, () => k.Zusatz, v => k.Zusatz = v);
        // The address is filled as one block, and only when the customer has no street, PLZ and
        // Ort at all and the file has a street or a place. Strasse, Plz, Ort and Land are then set
        // together. A file row that carries only a PLZ fills nothing.
        if (k.Strasse.Trim().Length == 0 && k.Plz.Trim().Length == 0 && k.Ort.Trim().Length == 0 && (d.Strasse.Length > 0 || d.Ort.Length > 0))
        {
            k.Strasse = d.Strasse; k.Plz = d.Plz; k.Ort = d.Ort;
            k.Land = d.Land.Length == 0 ? "DE" : d.Land.ToUpperInvariant();
            felder.Add("Anschrift");
        }
        nimm("E-Mail", d.Email, () => k.Email, v => k.Email = v);
        nimm("Telefon", d.Telefon, () => k.Telefon, v => k.Telefon = v);
        nimm("Website", d.Website, () => k.Website, v => k.Website = v);
        nimm("USt-IdNr.", d.UstIdNr, () => k.UstIdNr, v => k.UstIdNr = v);
        nimm("Leitweg-ID", d.LeitwegId, () => k.LeitwegId, v => k.LeitwegId = v);
        nimm("bisherige Kundennummer", d.BisherigeNummer, () => k.BisherigeKundennummer, v => k.BisherigeKundennummer = v);
        nimm("Notiz", d.Notiz, () => k.Notiz, v => k.Notiz = v);
        // The payment target is set only when the customer has none. Typ is never touched by this
        // method.
        if (k.ZahlungszielTage == null && d.ZahlungszielTage != null) { k.ZahlungszielTage = d.ZahlungszielTage; felder.Add("Zahlungsziel"); }
        return felder;
    }

    /// <summary>
    /// Removes parenthesised parts and asterisks from headings, with a 1000 ms match timeout.
    /// </summary>
    [GeneratedRegex(@"\([^)]*\)|\*", RegexOptions.None, 1000)]
    private static partial Regex MitKlammerungRegex();

    /// <summary>
    /// Runs on lower-cased text. The lookarounds allow only whole tokens, so "ag" in "tagwerk"
    /// stays but "bau ag" loses "ag". "gmbh &amp; co kg" comes before "gmbh" so the long form is
    /// removed in one piece. A lone "co", as in "meier &amp; co", is removed as well.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(gmbh\s*&\s*co\.?\s*kg|gmbh|mbh|ug(\s*\(haftungsbeschraenkt\))?|ag|kg|ohg|gbr|e\.\s?k\.?|e\.\s?kfm\.?|e\.\s?kfr\.?|e\.\s?v\.?|se|ltd\.?|inc\.?|partg(mbb)?|co\.?)(?![\p{L}\p{N}])", RegexOptions.None, 1000)]
    private static partial Regex RechtsformRegex();
}

