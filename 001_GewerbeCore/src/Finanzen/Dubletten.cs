using System.Globalization;
using System.Text;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Finanzen;

/// <summary>Der im Kern benötigte Ausschnitt einer Buchung für die Dublettenprüfung.</summary>
public sealed record BuchungsVergleich(
    Guid Id, string Nummer, BuchungsArt Art, DateOnly Belegdatum, string Partner, string Belegnummer, decimal Brutto);

/// <summary>Eine als Dublette eingestufte Buchung.</summary>
public sealed record Dublette(BuchungsVergleich Buchung, DublettenGrund Grund)
{
    /// <summary>Harte Treffer (gleiche Datei, gleiche Rechnungsnummer) sind eine begründete
    /// Abbruchbedingung; die übrigen Grade sind nur Hinweise auf eine mögliche Doppelerfassung.</summary>
    public bool Sicher => Grund is DublettenGrund.GleicheDatei or DublettenGrund.GleicheNummer;

    public string GrundText => Grund switch
    {
        DublettenGrund.GleicheDatei => "dieselbe Datei",
        DublettenGrund.GleicheNummer => "gleiche Rechnungsnummer",
        DublettenGrund.GleicheNummerUndBetrag => "gleiche Rechnungsnummer und gleicher Betrag",
        _ => "gleicher Lieferant, gleiches Datum und gleicher Betrag",
    };

    public string Beschreibung
        => $"{(Buchung.Art == BuchungsArt.Ausgabe ? "Ausgabe" : "Einnahme")} {Buchung.Nummer} vom {Geld.FormatDatum(Buchung.Belegdatum)} " +
           $"({Buchung.Partner.Trim()}, {Geld.Format(Buchung.Brutto).Replace(' ', '\u00A0') /* kein Zeilenumbruch im Betrag */})";
}

/// <summary>Erkennung doppelter Vorgänge vor dem Anlegen einer Eingangsrechnung.
/// Alles hier ist bewusst als Hinweis formuliert; daher wird nur gewarnt, nicht blockiert.</summary>
public static class Dubletten
{
    /// <summary>Firmenkennungen, die keine Aussage über den Lieferanten machen.</summary>
    private static readonly HashSet<string> Rechtsformen = new()
    {
        "gmbh", "mbh", "ag", "se", "kg", "kgaa", "co", "ohg", "gbr", "ug", "haftungsbeschrankt", "ek",
        "ev", "ltd", "limited", "inc", "llc", "sarl", "sa", "bv", "nv", "plc", "eu", "deutschland", "germany",
        "europe", "international", "holding",
    };

    /// <summary>Rechnungsnummer normalisiert: ohne Leerraum, in Großbuchstaben.</summary>
    public static string Nummer(string nummer)
        => new string((nummer ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>Der Lieferantenname auf seine aussagekräftigen Wörter reduziert (Umlaute gefaltet,
    /// Rechtsformen und Satzzeichen entfernt).</summary>
    private static List<string> Woerter(string name)
    {
        var roh = new StringBuilder();
        var normal = name.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < normal.Length; i++)
        {
            var c = normal[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue; // Akzent weg
            }
            roh.Append(char.IsLetterOrDigit(c) || c == '&' ? char.ToLowerInvariant(c) : ' ');
        }
        // Einzelbuchstaben aneinanderheften, damit "d.h." ddh ergibt wie "DDH".
        var teile = roh.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        var woerter = new List<string>();
        var einzel = "";
        foreach (var teil in teile)
        {
            if (teil.Length == 1)
            {
                einzel += teil;
                continue;
            }
            if (einzel.Length > 0)
            {
                woerter.Add(einzel);
                einzel = "";
            }
            woerter.Add(teil);
        }
        if (einzel.Length > 0)
        {
            woerter.Add(einzel);
        }
        return woerter.Where(w => !Rechtsformen.Contains(w)).ToList();
    }

    /// <summary>Gleicher Lieferant: der kürzere der beiden Namen ist ein Wortpräfix des längeren
    /// ("Muster" == "Muster Handel", "Beispiel Bau" == "Beispiel Bau Nord GmbH"). Gibt es nach
    /// dem Normalisieren gar keine Wörter (nur Rechtsformen), zählt die Gleichheit des ganzen Namens.</summary>
    public static bool GleicherLieferant(string a, string b)
    {
        var wa = Woerter(a);
        var wb = Woerter(b);
        if (wa.Count == 0 || wb.Count == 0)
        {
            return string.Equals(a.Trim(), b.Trim(), StringComparison.CurrentCultureIgnoreCase) && a.Trim().Length > 0;
        }
        var (kurz, lang) = wa.Count <= wb.Count ? (wa, wb) : (wb, wa);
        return lang.Take(kurz.Count).SequenceEqual(kurz);
    }

    /// <summary>Findet vorhandene Buchungen, die mit den neuen Rechnungsdaten doppelt erfasst wären.
    /// <paramref name="gleicheDatei"/> sind die Ids der Buchungen, die aus derselben Datei stammen.
    /// Treffer ohne Datei-Bezug brauchen ein identifizierendes Merkmal (Lieferant UND Belegnummer,
    /// Belegnummer UND Betrag, oder Lieferant, denselben Tag UND denselben Betrag), damit der Hinweis selten
    /// falsch ist.</summary>
    public static IReadOnlyList<Dublette> Finde(
        BuchungsArt art, string partner, string belegnummer, DateOnly belegdatum, decimal brutto,
        IEnumerable<BuchungsVergleich> vorhandene, IReadOnlySet<Guid>? gleicheDatei = null)
    {
        var nummer = Nummer(belegnummer);
        var treffer = new List<Dublette>();
        foreach (var b in vorhandene)
        {
            DublettenGrund? grund = null;
            if (gleicheDatei != null && gleicheDatei.Contains(b.Id))
            {
                grund = DublettenGrund.GleicheDatei;
            }
            else if (b.Art == art)
            {
                var gleicherLieferant = partner.Trim().Length > 0 && GleicherLieferant(partner, b.Partner);
                var gleicheNummer = nummer.Length > 0 && Nummer(b.Belegnummer) == nummer;
                if (gleicheNummer && gleicherLieferant)
                {
                    grund = DublettenGrund.GleicheNummer;
                }
                else if (gleicheNummer && brutto != 0 && b.Brutto == brutto)
                {
                    grund = DublettenGrund.GleicheNummerUndBetrag;
                }
                else if (gleicherLieferant && brutto != 0 && b.Brutto == brutto && b.Belegdatum == belegdatum)
                {
                    grund = DublettenGrund.GleicherTagUndBetrag;
                }
            }
            if (grund is { } g)
            {
                treffer.Add(new Dublette(b, g));
            }
        }
        return treffer.OrderBy(d => d.Grund).ThenByDescending(d => d.Buchung.Belegdatum).ToList();
    }
}
