/*
 * Builds a RechnungsVorschlag for an incoming invoice, either from receipt text that has already
 * been through OCR or from parsed e-invoice data. AusText sends the capped text through
 * BelegTextAnalyse, reads the service period from labelled lines with Leistung, and matches a
 * customer with Zuordnen. AusERechnung copies the e-invoice fields and calls Zuordnen with the
 * buyer's data and an empty text. Zuordnen scores every customer on several signals and returns
 * one only when the top score is at least 50 and no other customer has the same score. No state is
 * shared between calls.
 */
namespace Gewerbe.Core.Belege;

/// <summary>Kunden-Stammdaten für die Zuordnung (ohne Abhängigkeit zur Datenbank).</summary>
public sealed record ZuordnungsKunde(Guid Id, string Kundennummer, string BisherigeNummer, string Name, string Email, string Plz, string Ort, string UstIdNr);

/// <summary>Vorschlag einer eingehenden Rechnung: Texterkennung und/oder E-Rechnungs-Inhalt, angereichert um die Kundenzuordnung.</summary>
public sealed record RechnungsVorschlag
{
    public string? Nummer { get; init; }
    public DateOnly? Datum { get; init; }
    public DateOnly? LeistungVon { get; init; }
    public DateOnly? LeistungBis { get; init; }
    public DateOnly? FaelligAm { get; init; }
    public decimal? Brutto { get; init; }
    public decimal? Steuer { get; init; }
    /// <summary>
    /// Not nullable, so 0 stands for an unknown rate as well as for zero tax.
    /// </summary>
    public decimal UstSatz { get; init; }
    public Zahlungsart? BezahltPer { get; init; }
    public Guid? KundeId { get; init; }
    public string? KundeGrund { get; init; }
    public string? Empfaenger { get; init; }
    /// <summary>
    /// German labels of the values that were found, used as plain strings such as "Nummer" or
    /// "Kunde"; empty unless a builder fills it.
    /// </summary>
    public IReadOnlyList<string> ErkannteFelder { get; init; } = Array.Empty<string>();
}

/// <summary>Rechnungs-Vorschlag zum Übernehmen (Eingang): aus dem eingescannten Belegtext (Textanalyse, OCR bereits erledigt) oder aus einer E-Rechnung — beides mit Kundenzuordnung.</summary>
public static class RechnungsUebernahme
{
    /// <summary>Höchstens so alte Daten gelten als die der Rechnung.</summary>
    public const int MaxAlterJahre = 11;

    /// <summary>Vorschlag aus dem Belegtext (Eingang).</summary>
    public static RechnungsVorschlag AusText(string text, DateOnly heute, IReadOnlyList<ZuordnungsKunde> kunden, string eigeneIban, string eigenerName)
    {
        // The text is capped first, so the analysis, the service-period scan and every regex in
        // Zuordnen work on the bounded text.
        text = Gewerbe.Core.Allgemein.Grenzen.BegrenzeText(text);
        var e = Gewerbe.Core.Finanzen.BelegTextAnalyse.Analysiere(text, heute, eigeneIban, eigenerName, MaxAlterJahre, null);
        var (von, bis) = Leistung(text);
        // Plain text carries no separate sender fields, so the customer can only be found from the
        // text itself.
        var kunde = Zuordnen(text, kaeufer: null, kennung: null, email: null, ustId: null, kunden);
        var felder = new List<string>();
        if (e.Rechnungsnummer is not null) felder.Add("Nummer");
        if (e.Datum.HasValue) felder.Add("Datum");
        if (e.Brutto.HasValue) felder.Add("Betrag");
        if (von.HasValue) felder.Add("Leistungsdatum");
        if (e.FaelligAm.HasValue) felder.Add("Fälligkeit");
        if (kunde.HasValue) felder.Add("Kunde");
        // A due date earlier than the invoice date is dropped (due 1 March, dated 5 March gives
        // null). A small-business receipt forces tax and rate to 0, whatever the analysis read.
        return new RechnungsVorschlag
        {
            Nummer = e.Rechnungsnummer,
            Datum = e.Datum,
            LeistungVon = von,
            LeistungBis = bis,
            FaelligAm = e.FaelligAm is { } f && e.Datum is { } d && f < d ? null : e.FaelligAm,
            Brutto = e.Brutto,
            Steuer = e.Kleinunternehmer ? 0m : e.Steuer,
            UstSatz = e.Kleinunternehmer ? 0m : e.UstSatz ?? 0m,
            BezahltPer = e.BezahltPer,
            KundeId = kunde?.Id,
            KundeGrund = kunde?.Grund,
            Empfaenger = e.Lieferant,
            ErkannteFelder = felder
        };
    }

    /// <summary>Vorschlag aus einer Eingangs-E-Rechnung (CII/UBL). Die Kennung des Käufers wird mit der bisherigen Kundennummer abgeglichen.</summary>
    public static RechnungsVorschlag AusERechnung(Gewerbe.Core.Finanzen.ERechnungDaten e, IReadOnlyList<ZuordnungsKunde> kunden)
    {
        // With empty text, matching depends on the buyer's name, identifier, e-mail and VAT ID.
        var kunde = Zuordnen("", e.Kaeufer, e.KaeuferKennung, e.KaeuferEmail, e.KaeuferUstIdNr, kunden);
        // An empty number or buyer name becomes null. The rate is 0 when the tax is 0. The label
        // list always names number, date and amount, and adds "Kunde" only after a match.
        return new RechnungsVorschlag
        {
            Nummer = e.Rechnungsnummer is { Length: > 0 } ? e.Rechnungsnummer : null,
            Datum = e.Rechnungsdatum,
            LeistungVon = e.LeistungVon,
            LeistungBis = e.LeistungBis,
            FaelligAm = e.FaelligAm,
            Brutto = e.Brutto,
            Steuer = e.Steuer,
            UstSatz = e.Steuer == 0m ? 0m : e.UstSatz,
            KundeId = kunde?.Id,
            KundeGrund = kunde?.Grund,
            Empfaenger = e.Kaeufer is { Length: > 0 } ? e.Kaeufer : null,
            ErkannteFelder = kunde is null ? new[] { "Nummer", "Datum", "Betrag" } : new[] { "Nummer", "Datum", "Betrag", "Kunde" }
        };
    }

    /// <summary>Kundenzuordnung aus Text und/oder Absenderdaten: die bisherige Kundennummer (als Käufer-Kennung) zählt am meisten. USt-IdNr. und E-Mail sind eindeutig; der Name zählt weniger; PLZ/Ort allein reicht nicht, denn um dieselbe Stadt konkurrieren mehrere Kunden. Bei Gleichstand gibt es keine Zuordnung.</summary>
    public static (Guid Id, string Grund)? Zuordnen(string text, string? kaeufer, string? kennung, string? email, string? ustId, IReadOnlyList<ZuordnungsKunde> kunden)
    {
        // Lower-cased copy used for the e-mail and postcode/town searches.
        var norm = text.ToLowerInvariant();
        var textNameSchluessel = Gewerbe.Core.Kunden.KundenUebernahme.NameSchluessel(text);
        // An empty sender key makes the name check fall back to searching the text.
        var senderNameSchluessel = kaeufer is { Length: > 0 } ? Gewerbe.Core.Kunden.KundenUebernahme.NameSchluessel(kaeufer) : "";
        var treffer = new List<(ZuordnungsKunde K, int Punkte, List<string> Gruende)>();
        foreach (var k in kunden)
        {
            var punkte = 0;
            var gruende = new List<string>();
            // Captures punkte and gruende, so each hit adds points and a reason to this customer's
            // tally.
            void Treffer(int p, string grund) { punkte += p; gruende.Add(grund); }
            // An exact match of the buyer identifier scores 100. Only otherwise does a standalone
            // occurrence in the text score 50, so the two never add up.
            if (kennung is { Length: > 0 } kennGefunden && kennGefunden.Trim().Equals(k.BisherigeNummer.Trim(), StringComparison.OrdinalIgnoreCase) && k.BisherigeNummer.Trim().Length > 0)
                Treffer(100, "bisheriger Kundennummer");
            else if (EnthaeltNummer(text, k.BisherigeNummer)) Treffer(50, "bisheriger Kundennummer");
            // Whitespace is removed on both sides, so "DE 123 456" equals "DE123456". VAT IDs of
            // four characters or fewer are ignored.
            var ustIdNorm = System.Text.RegularExpressions.Regex.Replace(k.UstIdNr, @"\s", "", System.Text.RegularExpressions.RegexOptions.None, Gewerbe.Core.Allgemein.Grenzen.Regexzeit);
            if (ustIdNorm.Length > 4 && ((ustId is { Length: > 0 } ustGefunden && System.Text.RegularExpressions.Regex.Replace(ustGefunden, @"\s", "", System.Text.RegularExpressions.RegexOptions.None, Gewerbe.Core.Allgemein.Grenzen.Regexzeit).Equals(ustIdNorm, StringComparison.OrdinalIgnoreCase)) || System.Text.RegularExpressions.Regex.Replace(text, @"\s", "", System.Text.RegularExpressions.RegexOptions.None, Gewerbe.Core.Allgemein.Grenzen.Regexzeit).Contains(ustIdNorm, StringComparison.OrdinalIgnoreCase)))
                Treffer(80, "USt-IdNr.");
            // Scores 60 for an exact sender e-mail or for the address appearing anywhere in the
            // text.
            if (k.Email.Length > 3 && ((email is { Length: > 0 } emG && emG.Trim().Equals(k.Email.Trim(), StringComparison.OrdinalIgnoreCase)) || norm.Contains(k.Email.Trim().ToLowerInvariant())))
                Treffer(60, "E-Mail");
            // Scores 70 when the sender's key equals the customer's key, and 50 when there is no
            // sender name and the key occurs in the text. A sender name that differs blocks the
            // text search. Keys under four characters never count.
            var nameSchluessel = Gewerbe.Core.Kunden.KundenUebernahme.NameSchluessel(k.Name);
            if (nameSchluessel.Length >= 4 && (senderNameSchluessel == nameSchluessel
                || (senderNameSchluessel.Length == 0 && textNameSchluessel.Contains(nameSchluessel, StringComparison.Ordinal))))
                Treffer(senderNameSchluessel == nameSchluessel ? 70 : 50, "Name");
            // Worth only 20, which is below the threshold of 50, so postcode and town can only add
            // to another signal.
            if (k.Plz.Length >= 4 && k.Ort.Length > 1 && norm.Contains(k.Plz) && norm.Contains(k.Ort.Trim().ToLowerInvariant()))
                Treffer(20, "PLZ/Ort");
            if (punkte > 0) treffer.Add((k, punkte, gruende));
        }
        // Example: A with name 70 and PLZ/Ort 20 has 90 and beats B with e-mail 60. Two customers
        // at 60 each give null, and a best score of 40 gives null too.
        var sortiert = treffer.OrderByDescending(t => t.Punkte).ToList();
        if (sortiert.Count == 0 || sortiert[0].Punkte < 50) return null;
        if (sortiert.Count > 1 && sortiert[1].Punkte == sortiert[0].Punkte) return null;
        // The reason lists hits in check order, for example "erkannt an USt-IdNr., Name".
        return (sortiert[0].K.Id, "erkannt an " + string.Join(", ", sortiert[0].Gruende));
    }

    /// <summary>
    /// Numbers shorter than four characters never match. Around the number there may be no letter,
    /// digit, hyphen or slash. There may be no dot before it, and no dot or comma plus a digit
    /// after it. So "1234" fails inside "A1234", "1234-5" or "1234,50" but matches before a
    /// sentence-ending period.
    /// </summary>
    private static bool EnthaeltNummer(string text, string nummer)
    {
        var num = nummer.Trim();
        if (num.Length < 4) return false;
        return System.Text.RegularExpressions.Regex.IsMatch(text,
            @"(?<![\p{L}\p{N}\-/.])" + System.Text.RegularExpressions.Regex.Escape(num) + @"(?![\p{L}\p{N}\-/]|[.,]\d)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase, Gewerbe.Core.Allgemein.Grenzen.Regexzeit);
    }

    /// <summary>
    /// Only lines with a service or delivery label are read, and the first such line holding any
    /// date decides. Two or more dates give the earliest and the latest, so 3 March and 31 March
    /// give (3 March, 31 March). One date gives a start with a null end.
    /// </summary>
    internal static (DateOnly? Von, DateOnly? Bis) Leistung(string text)
    {
        // Removing carriage returns lets Windows line endings split on '\n' alone.
        foreach (var zeile in text.Replace("\r", "").Split('\n'))
        {
            var z = zeile.ToLowerInvariant();
            if (!z.Contains("leistungsdatum") && !z.Contains("leistungszeitraum") && !z.Contains("lieferdatum")
                && !z.Contains("leistungszeit") && !z.Contains("ausgeführt am") && !z.Contains("leistung erbracht"))
                continue;
            // Dates are read from the original line. The lower-cased copy serves only the label
            // test.
            var daten = Gewerbe.Core.Finanzen.BelegTextAnalyse.DatenIn(zeile).ToList();
            if (daten.Count >= 2) return (daten.Min(), daten.Max());
            if (daten.Count == 1) return (daten[0], null);
        }
        return (null, null);
    }
}
