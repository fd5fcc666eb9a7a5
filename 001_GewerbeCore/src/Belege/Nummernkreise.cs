/*
 * Keeps one gap-free counter per number range and renders it through a pattern with year, month
 * and counter placeholders. Ziehe and Vorschau both get the next year and counter from Naechste,
 * but only Ziehe writes them back into Jahr and LetzteNummer. Aendere, UebernehmeFormat and
 * Einrichten replace pattern and position, and Fortsetzen replaces only the position, each with
 * its own checks against going backwards. Zerlege turns the pattern into an anchored regular
 * expression that reads year and counter back out of an existing number; Fortsetzung relies on it.
 */
using System.Text;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Nummernkreis nach GoBD: eine lückenlose, nicht veränderbare Reihenfolge je Kreis.
/// Das Muster steht an der Nummer selbst — <c>R-{JJJJ}-{NNN}</c> ergibt R-2025-001.
/// </summary>
public sealed partial class Nummernkreis : Entitaet
{
    /// <summary>Schlüssel im Code, z. B. „Rechnung”.</summary>
    public string Schluessel { get; private set; } = "";
    /// <summary>Die Bezeichnung im Anhang.</summary>
    public string Bezeichnung { get; private set; } = "";
    /// <summary>Das Muster mit den Platzhaltern {JJJJ}, {JJ}, {MM} und {N…}.</summary>
    public string Muster { get; private set; } = "";
    private Nummernkreis() { }

    /// <summary>
    /// Jahr stays 0 here, so the first Naechste call takes the year from the date. The yearly reset
    /// is kept only when the pattern contains a year placeholder.
    /// </summary>
    public Nummernkreis(string schluessel, string bezeichnung, string muster, bool jaehrlichZuruecksetzen, int letzteNummer = 0)
    {
        Schluessel = schluessel;
        Bezeichnung = bezeichnung;
        PruefeMuster(muster);
        Muster = muster;
        JaehrlichZuruecksetzen = jaehrlichZuruecksetzen && HatJahrPlatzhalter(muster);
        LetzteNummer = letzteNummer;
    }

    /// <summary>Jedes Jahr neu von vorn — nur mit dem Jahr im Muster.</summary>
    public bool JaehrlichZuruecksetzen { get; private set; }
    /// <summary>Das Jahr, für das die letzte Nummer gilt.</summary>
    public int Jahr { get; private set; }
    /// <summary>Die zuletzt vergebene Nummer.</summary>
    public int LetzteNummer { get; private set; }

    /// <summary>Zieht die nächste Nummer — und schreibt sie fest.</summary>
    public string Ziehe(DateOnly datum)
    {
        // The counter is committed before formatting, so two calls with the same date give
        // consecutive numbers, e.g. R-2025-001 then R-2025-002.
        var (jahr, naechste) = Naechste(datum);
        Jahr = jahr;
        LetzteNummer = naechste;
        return Formatiere(Muster, jahr, datum.Month, naechste);
    }

    /// <summary>Zeigt die nächste Nummer an — verbraucht sie aber nicht.</summary>
    public string Vorschau(DateOnly datum)
    {
        var (jahr, naechste) = Naechste(datum);
        return Formatiere(Muster, jahr, datum.Month, naechste);
    }

    /// <summary>
    /// Ändert das Format und den Stand. Die laufende Nummer darf nicht zurückgesetzt werden.
    /// </summary>
    public void Aendere(string muster, bool jaehrlichZuruecksetzen, int letzteNummer)
    {
        PruefeMuster(muster);
        if (letzteNummer < 0) throw new GeschaeftsregelException("Die letzte Nummer darf nicht negativ sein.");
        // Only the counter is guarded here: Jahr is left as it is, and an equal value is accepted.
        if (letzteNummer < LetzteNummer) throw new GeschaeftsregelException(
            $"Die laufende Nummer darf nicht zurückgesetzt werden (aktuell {LetzteNummer}). Sonst entstehen doppelte Nummern.");
        if (jaehrlichZuruecksetzen && !HatJahrPlatzhalter(muster)) throw new GeschaeftsregelException(
            "„Jedes Jahr neu beginnen“ geht nur mit dem Jahr im Muster ({JJJJ} oder {JJ}). Sonst gäbe es ab Januar dieselben Nummern noch einmal.");
        Muster = muster.Trim();
        JaehrlichZuruecksetzen = jaehrlichZuruecksetzen;
        LetzteNummer = letzteNummer;
    }

    /// <summary>
    /// Übernimmt ein neues Format samt Jahr und letzter Nummer, etwa aus einer Datenübernahme.
    /// </summary>
    public void UebernehmeFormat(string muster, int jahr, int letzteNummer)
    {
        PruefeMuster(muster);
        if (letzteNummer < 1) throw new GeschaeftsregelException("Die letzte übernommene Nummer fehlt.");
        Muster = muster.Trim();
        // The yearly reset is not chosen by the caller but follows from the trimmed pattern.
        // Neither year nor counter is checked against the current position.
        JaehrlichZuruecksetzen = HatJahrPlatzhalter(Muster);
        Jahr = jahr;
        LetzteNummer = letzteNummer;
    }

    /// <summary>
    /// Richtet den Kreis neu ein: Muster, Jahr und letzte Nummer werden gesetzt,
    /// ohne Schutz gegen das Zurücksetzen.
    /// </summary>
    public void Einrichten(string muster, bool jaehrlichZuruecksetzen, int jahr, int letzteNummer)
    {
        PruefeMuster(muster);
        if (letzteNummer < 0) throw new GeschaeftsregelException("Die letzte Nummer darf nicht negativ sein.");
        if (jahr < 0 || jahr > 9999) throw new GeschaeftsregelException("Das Jahr ist ungültig.");
        if (jaehrlichZuruecksetzen && !HatJahrPlatzhalter(muster)) throw new GeschaeftsregelException(
            "„Jedes Jahr neu beginnen“ geht nur mit dem Jahr im Muster ({JJJJ} oder {JJ}). Sonst gäbe es ab Januar dieselben Nummern noch einmal.");
        Muster = muster.Trim();
        JaehrlichZuruecksetzen = jaehrlichZuruecksetzen;
        Jahr = jahr;
        LetzteNummer = letzteNummer;
    }

    /// <summary>
    /// Setzt die laufende Nummer fort — nie zurück, weder im Jahr noch in der Nummer.
    /// </summary>
    public void Fortsetzen(int jahr, int letzteNummer)
    {
        // A later year may start at a lower counter, e.g. from 2024/57 to 2025/3. Within the same
        // year the counter may only stay or rise, and an earlier year is refused.
        if (jahr < Jahr || jahr == Jahr && letzteNummer < LetzteNummer)
            throw new GeschaeftsregelException($"Die laufende Nummer darf nicht zurückgesetzt werden (aktuell {LetzteNummer}). Sonst entstehen doppelte Nummern.");
        Jahr = jahr;
        LetzteNummer = letzteNummer;
    }

    /// <summary>Ob das Muster das Jahr trägt.</summary>
    public bool HatJahr => HatJahrPlatzhalter(Muster);

    private static bool HatJahrPlatzhalter(string muster)
        => muster.Contains("{JJ", StringComparison.Ordinal);

    /// <summary>
    /// Zerlegt eine vorhandene Nummer nach dem Muster in Jahr und laufende Nummer.
    /// Ohne Jahr im Muster wird das Jahr als 0 gemeldet; passt die Nummer nicht, null.
    /// </summary>
    public (int Jahr, int Nummer)? Zerlege(string nummer)
    {
        var wort = new StringBuilder("^");
        var rest = Muster;
        foreach (Match m in PlatzhalterAlle().Matches(Muster))
        {
            // rest begins Muster.Length - rest.Length characters into Muster, so this slice is the
            // literal text between the previous placeholder and this one, escaped so that
            // characters such as . or + match literally.
            wort.Append(Regex.Escape(rest[..(m.Index - (Muster.Length - rest.Length))]));
            // {N…} accepts any number of digits, so a counter that outgrew its padding, such as
            // 1000 under {NNN}, still parses; {MM} is matched but not captured, and a two-digit
            // year is later read as 2000 plus its value.
            wort.Append(m.Value switch
            {
                "{JJJJ}" => "(?<j4>[0-9]{4})",
                "{JJ}" => "(?<j2>[0-9]{2})",
                "{MM}" => "[0-9]{2}",
                _ => "(?<n>[0-9]+)"
            });
            rest = Muster[(m.Index + m.Length)..];
        }
        wort.Append(Regex.Escape(rest)).Append('$');

        // Matched case-insensitively against the trimmed input: for R-{JJJJ}-{NNN}, r-2025-042
        // gives (2025, 42), and a counter too large for int gives null.
        var treffer = Regex.Match(nummer.Trim(), wort.ToString(), RegexOptions.IgnoreCase, Grenzen.Regexzeit);
        if (!treffer.Success || !int.TryParse(treffer.Groups["n"].Value, out var laufende))
            return null;
        var jahr = treffer.Groups["j4"].Success ? int.Parse(treffer.Groups["j4"].Value)
                 : treffer.Groups["j2"].Success ? 2000 + int.Parse(treffer.Groups["j2"].Value) : 0;
        return (jahr, laufende);
    }

    /// <summary>
    /// Die höchste vorhandene laufende Nummer, die schon an oder über der nächsten
    /// Vergabe liegt — null, wenn es keine gibt. Verbraucht nichts.
    /// </summary>
    public (int Jahr, int Nummer)? Fortsetzung(IEnumerable<string> vorhandene, DateOnly heute)
    {
        var (jahr, naechste) = Naechste(heute);
        // Example: with LetzteNummer 12 in 2025 and numbers R-2025-013, R-2025-020 and R-2024-050,
        // the next counter is 13. The 2024 number drops out because the pattern carries a year, so
        // the result is (2025, 20).
        var belegte = vorhandene.Select(Zerlege)
                                .Where(z => z is not null && (!HatJahr || z.Value.Jahr == jahr) && z.Value.Nummer >= naechste)
                                .Select(z => z!.Value.Nummer).DefaultIfEmpty(0).Max();
        return belegte <= 0 ? null : (jahr, belegte);
    }

    /// <summary>Jahr und laufende Nummer der nächsten Vergabe — ohne sie zu verbrauchen.</summary>
    public (int Jahr, int Nummer) NaechsteStelle(DateOnly datum) => Naechste(datum);

    private (int Jahr, int Nummer) Naechste(DateOnly datum)
    {
        // Without a yearly reset the counter never restarts, and the year never falls below the
        // stored Jahr.
        if (!JaehrlichZuruecksetzen || !HatJahr)
        {
            var jahrLfd = Math.Max(datum.Year, Jahr);
            return (jahrLfd, LetzteNummer + 1);
        }
        var jahr = Jahr == 0 ? datum.Year : Jahr;
        var letzte = LetzteNummer;
        // Example: Jahr 2024 with LetzteNummer 57 gives (2025, 1) for a date in 2025, but (2024,
        // 58) for a date in 2023, because the result year is never earlier than Jahr.
        if (JaehrlichZuruecksetzen && datum.Year > jahr)
        {
            jahr = datum.Year;
            letzte = 0;
        }
        return (Math.Max(jahr, Jahr), letzte + 1);
    }

    /// <summary>Setzt ein Muster zusammen.</summary>
    public static string Formatiere(string muster, int jahr, int monat, int nummer)
    {
        // The year is padded to four digits and {JJ} takes its last two, so 2025 gives 25; the
        // month is always two digits.
        var text = muster
            .Replace("{JJJJ}", jahr.ToString("0000"))
            .Replace("{JJ}", (jahr % 100).ToString("00"))
            .Replace("{MM}", monat.ToString("00"));
        // Each {N…} becomes the counter zero-padded to the number of Ns, and a longer counter is
        // not cut: R-{JJJJ}-{NNN} with 2025 and 7 gives R-2025-007, with 1234 it gives
        // R-2025-1234.
        return NummernPlatzhalter().Replace(text, m => nummer.ToString(new string('0', m.Groups[1].Value.Length)));
    }

    private static void PruefeMuster(string? muster)
    {
        // A pattern without a {N…} placeholder would render every number identically; the length
        // limit is checked on the untrimmed text.
        if (string.IsNullOrWhiteSpace(muster) || !NummernPlatzhalter().IsMatch(muster))
            throw new GeschaeftsregelException("Das Muster muss einen Platzhalter für die laufende Nummer enthalten, z. B. {NNNN}.");
        if (muster.Length > 40)
            throw new GeschaeftsregelException("Das Muster ist zu lang (max. 40 Zeichen).");
    }

    /// <summary>
    /// Group 1 holds the Ns, whose count sets the padding width; other braced text such as {X}
    /// stays literal.
    /// </summary>
    [GeneratedRegex(@"\{(N+)\}", RegexOptions.None, 1000)] private static partial Regex NummernPlatzhalter();
    [GeneratedRegex(@"\{(JJJJ|JJ|MM|N+)\}", RegexOptions.None, 1000)] private static partial Regex PlatzhalterAlle();
}
