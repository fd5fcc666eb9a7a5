/*
 * Works on numbers whose pattern is unknown by reading their runs of digits: the first plausible
 * four-digit year, and the last other run as the counter. LeiteMusterAb turns such a number back
 * into a placeholder pattern. Pruefe combines this with Nummernkreis.Zerlege to find own and
 * imported numbers that reach the range's next counter, and only returns formatted texts, leaving
 * the range as it is.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Liest Nummernformate aus bestehenden Nummern und schlägt die Fortsetzung eines
/// <see cref="Nummernkreis"/> vor. Diese Klasse rechnet nur — sie ändert weder einen
/// Kreis noch den Speicher.
/// </summary>
public static partial class Nummernfolge
{
    /// <summary>
    /// Zerlegt eine Nummer ohne bekanntes Muster in Jahr und laufende Nummer —
    /// null, wenn kein Jahr oder keine laufende Nummer erkennbar ist.
    /// </summary>
    public static (int Jahr, int Nummer)? Zerlege(string nummer)
    {
        var zahlen = Ziffern().Matches(nummer).ToList();
        // Das Jahr ist die erste 4-stellige Zahl, die selbst ein Jahr ist (1990–2099);
        // die laufende Nummer ist die letzte Zahl, die nicht das Jahr ist.
        var jahrIndex = JahrIndex(zahlen);
        if (jahrIndex < 0)
            return null;
        // Example: RE-2025-0042 gives the runs 2025 and 0042, hence (2025, 42). A number whose
        // only digits are the year, or whose counter is 0, gives null.
        var nummerIndex = NummerIndex(zahlen, jahrIndex);
        return nummerIndex >= 0 && int.TryParse(zahlen[nummerIndex].Value, out var laufend) && laufend > 0
            ? (int.Parse(zahlen[jahrIndex].Value), laufend)
            : null;
    }

    /// <summary>
    /// Leitet das Nummernmuster aus einer bestehenden Nummer mit ihrem Datum ab: das Jahr
    /// wird {JJJJ}, die laufende Nummer {N…} in ihrer Stellenzahl, eine zweistellige Zahl
    /// gleich dem Monat {MM}. Null, wenn kein Muster erkennbar oder es zu lang ist.
    /// </summary>
    public static string? LeiteMusterAb(string nummer, DateOnly datum)
    {
        var text = nummer.Trim();
        // Braces would be read as placeholders in the derived pattern.
        if (text.IndexOfAny(['{', '}']) >= 0)
            return null;
        var zahlen = Ziffern().Matches(text).ToList();
        var jahrIndex = JahrIndex(zahlen);
        if (jahrIndex < 0)
            return null;
        var nummerIndex = NummerIndex(zahlen, jahrIndex);
        if (nummerIndex < 0)
            return null;

        var muster = new StringBuilder();
        var rest = 0;
        for (var i = 0; i < zahlen.Count; i++)
        {
            var z = zahlen[i];
            muster.Append(text, rest, z.Index - rest);
            // Example: RE-2025-03-0042 dated in March becomes RE-{JJJJ}-{MM}-{NNNN}. Other digit
            // runs stay literal.
            muster.Append(i == jahrIndex ? "{JJJJ}" : i == nummerIndex ? "{" + new string('N', z.Length) + "}"
                       : z.Length == 2 && int.Parse(z.Value) == datum.Month ? "{MM}" : z.Value);
            rest = z.Index + z.Length;
        }
        muster.Append(text, rest, text.Length - rest);
        var ergebnis = muster.ToString();
        // The same limit Nummernkreis enforces for its patterns.
        return ergebnis.Length <= 40 ? ergebnis : null;
    }

    /// <summary>
    /// Prüft die vorhandenen und übernommenen Nummern gegen die nächste Vergabe des Kreises
    /// und schlägt die Fortsetzung vor — null, wenn nichts die nächste Nummer überholt.
    /// Passen übernommene Nummern in einem anderen Format zusammen, wird dieses Format
    /// samt nächster Nummer mit vorgeschlagen.
    /// </summary>
    public static NummernfolgeVorschlag? Pruefe(Nummernkreis kreis, IReadOnlyCollection<string> alle,
        IReadOnlyCollection<VorhandeneNummer> uebernommene, DateOnly datum)
    {
        var (jahr, naechste) = kreis.NaechsteStelle(datum);

        // Own numbers count only if they parse with the range's pattern, fall into the next year
        // when the pattern has one, and would collide with the next counter or a later one.
        var eigene = alle.Select(n => (Nummer: n, Teile: kreis.Zerlege(n)))
            .Where(t => t.Teile is { } z && (!kreis.HatJahr || z.Jahr == jahr) && z.Nummer >= naechste)
            .Select(t => (t.Nummer, Laufend: t.Teile!.Value.Nummer))
            .ToList();

        // The rest of the imported numbers are read without a pattern and must belong to the next
        // year.
        var fremde = uebernommene.Where(u => kreis.Zerlege(u.Nummer) is null)
            .Select(u => (Vorhanden: u, Teile: Zerlege(u.Nummer)))
            .Where(t => t.Teile is { } z && z.Jahr == jahr)
            .Select(t => (t.Vorhanden, Laufend: t.Teile!.Value.Nummer))
            .ToList();
        var fremdeReichen = fremde.Count > 0 && fremde.Max(f => f.Laufend) >= naechste;

        if (eigene.Count == 0 && !fremdeReichen)
            return null;

        var kandidaten = eigene.Concat(fremdeReichen
                ? fremde.Select(f => (f.Vorhanden.Nummer, f.Laufend))
                : Enumerable.Empty<(string Nummer, int Laufend)>())
            .ToList();
        var letzte = kandidaten.Max(k => k.Laufend);
        // First in candidate order, so an own number wins a tie with an imported one.
        var letzteNummer = kandidaten.First(k => k.Laufend == letzte).Nummer;
        var naechsteText = Nummernkreis.Formatiere(kreis.Muster, jahr, datum.Month, naechste);
        var folgeText = Nummernkreis.Formatiere(kreis.Muster, jahr, datum.Month, letzte + 1);

        string? neuesMuster = null;
        string? neueNummer = null;
        // Checks every own-format number of the year, not only those reaching the next counter;
        // any such number keeps the current format.
        var eigeneImJahr = alle.Any(n => kreis.Zerlege(n) is { } z && (!kreis.HatJahr || z.Jahr == jahr));
        if (fremdeReichen && !eigeneImJahr)
        {
            var hoechste = fremde.MaxBy(f => f.Laufend);
            var muster = LeiteMusterAb(hoechste.Vorhanden.Nummer, hoechste.Vorhanden.Datum);
            if (muster is not null)
            {
                // The probe is only used for parsing: every imported number must read back to the
                // same year and counter. Example: next (2025, 1), imported RE2025-17 and RE2025-18
                // give RE{JJJJ}-{NN} and the candidate RE2025-19, proposed only if no existing
                // number matches it case-insensitively.
                var probe = new Nummernkreis("Probe", "Probe", muster, true);
                var passt = fremde.All(f => probe.Zerlege(f.Vorhanden.Nummer) is { } z && z.Jahr == jahr && z.Nummer == f.Laufend);
                var kandidat = Nummernkreis.Formatiere(muster, jahr, datum.Month, hoechste.Laufend + 1);
                if (passt && !alle.Contains(kandidat, StringComparer.OrdinalIgnoreCase))
                {
                    neuesMuster = muster;
                    neueNummer = kandidat;
                }
            }
        }

        return new NummernfolgeVorschlag(jahr, naechsteText, letzteNummer, letzte, folgeText, neuesMuster, neueNummer);
    }

    /// <summary>
    /// Only four-digit runs count, so a two-digit year is never recognised.
    /// </summary>
    private static int JahrIndex(List<Match> zahlen)
        => zahlen.FindIndex(z => z.Length == 4
            && int.Parse(z.Value, CultureInfo.InvariantCulture) is var jahr && jahr >= 1990 && jahr <= 2099);

    /// <summary>
    /// Returns -1 only when the year is the sole digit run.
    /// </summary>
    private static int NummerIndex(List<Match> zahlen, int jahrIndex)
    {
        for (var i = zahlen.Count - 1; i >= 0; i--)
        {
            if (i != jahrIndex)
                return i;
        }
        return -1;
    }

    [GeneratedRegex("[0-9]+", RegexOptions.None, 1000)] private static partial Regex Ziffern();
}
