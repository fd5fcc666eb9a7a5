/*
 * Suggests which open invoices (for incoming money) or open expenses (for outgoing money) a bank
 * transaction pays, scores each candidate and returns those with at least 40 points, highest score
 * first. Vorschlaege normalises the reference, name and IBAN, asks Fundstellen which document
 * numbers occur in the raw reference, and uses NamePasst to compare partner names word by word.
 * Fundstellen builds a separator-tolerant pattern per number and drops hits lying inside a longer
 * hit of another number. Kontoauszug only bundles the result of reading a statement.
 */
using System.Text.RegularExpressions;

namespace Gewerbe.Core.Bank;

/// <summary>Das Ergebnis einer Kontoauszug-Einlesung.</summary>
public sealed record Kontoauszug(string Format, string Konto, IReadOnlyList<GelesenerUmsatz> Umsaetze, IReadOnlyList<string> Hinweise);

/// <summary>Automatischer Abgleich eingelesener Umsätze mit offenen Rechnungen und Ausgaben.</summary>
public static partial class Zahlungsabgleich
{
    /// <summary>
    /// Tags each candidate so the caller knows whether its Id refers to an invoice or an expense.
    /// </summary>
    public const string ArtRechnung = "Rechnung";
    public const string ArtAusgabe = "Ausgabe";

    /// <summary>Offene (gebuchte) Rechnung mit den Gegenkonten, unter denen das Zahlende Geld bucht.</summary>
    public sealed record OffeneRechnung(Guid Id, string Nummer, string Kunde, decimal Offen, IReadOnlyCollection<string> BekannteIbans);

    /// <summary>Offene, noch nicht vollständig bezahlte Ausgabe.</summary>
    public sealed record OffeneAusgabe(Guid Id, string Nummer, string Partner, string? Belegnummer, decimal Brutto);

    /// <summary>Sucht je Umsatz alle plausiblen offenen Posten und bewertet sie.</summary>
    public static IReadOnlyList<AbgleichKandidat> Vorschlaege(
        Bankumsatz u, IReadOnlyList<OffeneRechnung> rechnungen, IReadOnlyList<OffeneAusgabe> ausgaben)
    {
        // The normalised reference is used only for the expense partner check, while number search
        // runs on the raw reference.
        var text = Normalisiere(u.Verwendungszweck);
        var name = Normalisiere(u.Name);
        // Known IBANs are compared with this uppercase, space-free form, so only entries stored
        // the same way can match.
        var iban = Normalisiere(u.Iban ?? "");
        var k = new List<AbgleichKandidat>();

        if (u.IstEingang)
        {
            // Fundstellen gets the raw reference because its pattern depends on separators and
            // neighbouring characters.
            var nummernIm = Fundstellen(u.Verwendungszweck,
                rechnungen.Select(r => (r.Id, r.Nummer)));
            foreach (var r in rechnungen)
            {
                var punkte = 0;
                var gruende = new List<string>();

                var nummerPasst = nummernIm.Contains(r.Id);
                // Exact decimal equality; the amount must equal the open balance to the cent.
                var betragPasst = u.Betrag == r.Offen;
                if (nummerPasst) { punkte += 60; gruende.Add("Rechnungsnummer im Verwendungszweck"); }
                if (betragPasst) { punkte += 40; gruende.Add("Betrag stimmt"); }
                else if (nummerPasst && u.Betrag < r.Offen) { punkte += 10; gruende.Add("Teilzahlung"); }

                if (NamePasst(r.Kunde, name)) { punkte += 20; gruende.Add("Name passt"); }
                if (iban.Length > 0 && r.BekannteIbans.Contains(iban)) { punkte += 25; gruende.Add("bekannte IBAN"); }

                // Amount alone (40) or name plus IBAN (45) reaches the threshold, name alone (20)
                // does not; number, partial payment and name give 90.
                if (punkte >= 40)
                    k.Add(new(ArtRechnung, r.Id, r.Nummer, r.Kunde, r.Offen, punkte,
                        string.Join(", ", gruende), nummerPasst && betragPasst));
            }
        }
        else
        {
            // Outgoing amounts are negative, so they are negated to compare with the positive
            // gross amount.
            var ausgang = -u.Betrag;
            // Only expenses with a receipt number are searched; their own Nummer is not looked for
            // in the reference.
            var nummernIm = Fundstellen(u.Verwendungszweck,
                ausgaben.Where(a => a.Belegnummer is not null).Select(a => (a.Id, Beleg: a.Belegnummer!)));
            foreach (var a in ausgaben)
            {
                var punkte = 0;
                var gruende = new List<string>();

                var nummerPasst = nummernIm.Contains(a.Id);
                var betragPasst = ausgang == a.Brutto;
                if (nummerPasst) { punkte += 60; gruende.Add("Rechnungsnummer im Verwendungszweck"); }
                if (betragPasst) { punkte += 40; gruende.Add("Betrag stimmt"); }
                // The supplier may appear in the payer name or anywhere in the reference.
                if (NamePasst(a.Partner, name) || NamePasst(a.Partner, text)) { punkte += 20; gruende.Add("Lieferant passt"); }

                if (punkte >= 40)
                    k.Add(new(ArtAusgabe, a.Id, a.Nummer, a.Partner, a.Brutto, punkte,
                        string.Join(", ", gruende), nummerPasst && betragPasst));
            }
        }

        // Equal scores are ordered by document number so the order stays stable.
        return k.OrderByDescending(x => x.Punkte).ThenBy(x => x.Nummer).ToList();
    }

    /// <summary>
    /// Sucht die Belegnummern als eigenständige Nummer im Verwendungszweck. Die
    /// Trennzeichen zwischen den Teilen einer Nummer dürfen fehlen oder abweichen,
    /// angrenzende Ziffern begrenzen die Fundstelle aber. Liegt eine Fundstelle ganz
    /// in der längeren Fundstelle einer anderen Nummer, zählt nur die längere.
    /// </summary>
    public static HashSet<Guid> Fundstellen(string verwendungszweck, IEnumerable<(Guid Id, string Nummer)> nummern)
    {
        // Hits from all numbers are collected first, because the containment filter compares hits
        // of different numbers.
        var treffer = new List<(Guid Id, int Start, int Länge)>();
        foreach (var (id, roh) in nummern)
        {
            // "RE-2024-17" becomes the parts RE, 2024, 17.
            var teile = TeileMuster().Matches(roh).Select(m => Regex.Escape(m.Value)).ToList();
            if (teile.Count == 0) continue;
            // Numbers with fewer than four letters and digits, such as "RE-1", are skipped.
            if (teile.Sum(t => t.Length) < 4) continue;

            // "RE-2024-17" matches "re 2024/17" or "RE202417" but not "RE-2024-170" or
            // "RE-2024-17-3".
            var muster = @"(?<![\p{L}\p{N}])(?<!\p{N}[-/.])" + string.Join("[\\s\\-/._]*", teile)
                       + @"(?![\p{N}])(?![-/.]\p{N})";
            try
            {
                foreach (Match m in Regex.Matches(verwendungszweck, muster,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(200)))
                    treffer.Add((id, m.Index, m.Length));
            }
            catch (RegexMatchTimeoutException)
            {
                // ein einzelnes aufgeblasenes Nummernfeld darf den Gesamteinleseprozess nicht lähmen
            }
        }

        // Eine Fundstelle, die ganz in der längeren Fundstelle einer anderen Nummer liegt, entfällt.
        return treffer.Where(t => !treffer.Any(o => o.Id != t.Id
            && o.Länge > t.Länge && o.Start <= t.Start && o.Start + o.Länge >= t.Start + t.Länge))
            .Select(t => t.Id).ToHashSet();
    }

    /// <summary>
    /// Runs of letters and digits; everything else separates parts.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex TeileMuster();

    /// <summary>Nur Buchstaben und Ziffern, in Großbuchstaben; alles andere entfällt.</summary>
    public static string Normalisiere(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// Stored in normalised form, because they are compared after Normalisiere.
    /// </summary>
    private static readonly HashSet<string> Fuellwoerter =
        ["GMBH", "MBH", "UG", "HAFTUNGSBESCHRAENKT", "HAFTUNGSBESCHRÄNKT", "KG", "OHG", "GBR", "EK", "AG", "UND", "DER", "DIE", "DAS", "FRAU", "HERR"];

    private static bool NamePasst(string partner, string normalisierterText)
    {
        // An empty text would otherwise be checked against every word, so it never matches.
        if (normalisierterText.Length == 0) return false;
        // "Müller & Söhne GmbH" yields MÜLLER and SÖHNE, and either one as a substring of the text
        // is enough.
        return partner.Split([' ', ',', '.', '-', '&', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalisiere)
            .Where(w => w.Length >= 4 && !Fuellwoerter.Contains(w))
            .Any(normalisierterText.Contains);
    }
}
