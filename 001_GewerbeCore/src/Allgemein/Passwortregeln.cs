/*
 * Judges passwords in two steps. IstHaeufig flags input with at most two distinct characters, runs
 * of four or more consecutive characters, and listed words even when digits or symbols are
 * appended. Hinweis builds on it and returns only the first problem found, in this order: too
 * short, too common, or a single character class under 14 characters. It returns null when none
 * applies.
 */
namespace Gewerbe.Core.Allgemein;

/// <summary>
/// Was als Passwort taugt: die Mindestlänge und kein häufiges oder leicht zu
/// ratendes Passwort.
/// </summary>
public static class Passwortregeln
{
    /// <summary>
    /// Häufige Passwörter, nach dem Muster: Ziffernfolgen, Tastenreihen,
    /// Mannschaftsnamen, Vornamen. Klein geschrieben; der Vergleich beachtet die Groß-
    /// und Kleinschreibung nicht.
    /// </summary>
    private static readonly HashSet<string> Haeufig = new(StringComparer.OrdinalIgnoreCase)
    {
        "passwort", "password", "kennwort", "geheim", "geheimnis", "hallo", "hallowelt",
        "willkommen", "welcome", "qwertz", "qwertzuiop", "qwerty", "qwertyuiop", "asdfgh",
        "asdfghjkl", "yxcvbnm", "abcdef", "abcdefgh", "abcdefghij", "abc",
        "iloveyou", "ichliebedich", "schatz", "schatzi",
        "sommer", "winter", "fruehling", "herbst", "sonne", "sonnenschein",
        "fussball", "football", "dragon", "monkey", "master", "admin", "administrator",
        "letmein", "login", "test", "testtest", "user", "benutzer", "zugang", "start",
        "starten", "rechnung", "rechnungen", "buchhaltung", "firma", "gewerbe", "obtelix",
        "kunde", "kunden", "computer", "internet", "deutschland", "berlin", "hamburg",
        "muenchen", "schalke", "dortmund", "bayern", "werder", "eintracht", "borussia",
        "princess", "sunshine", "shadow", "superman", "batman", "pokemon", "starwars",
        "baseball", "trustno", "freedom", "whatever",
        "nicole", "michael", "thomas", "andreas", "stefan", "christian", "daniel",
        "alexander", "sabine", "jennifer", "lisa", "julia",
    };

    /// <summary>Ist <paramref name="passwort"/> ein häufiges, leicht zu ratendes?</summary>
    public static bool IstHaeufig(string passwort)
    {
        // Null or empty counts as common. After Trim, whitespace alone has zero distinct
        // characters and is caught by the next check.
        if (string.IsNullOrEmpty(passwort)) return true;
        string p = passwort.Trim();

        // Nur ein oder zwei verschiedene Zeichen (aaaa, 1212, ....) sind noch leichter zu raten.
        if (p.Distinct().Count() <= 2) return true;

        // Ziffern- und Buchstabenfolgen (1234, abcd, 5432): tippt der Mensch,
        // weil ihm nichts einfällt.
        if (IstFolge(p)) return true;

        // Hintenan hängen (Passwort1! usw.) darf die Liste nicht aushebeln.
        string gesamt = new(p.AsEnumerable().Reverse()
            .SkipWhile(c => char.IsDigit(c) || char.IsPunctuation(c) || char.IsSymbol(c))
            .Reverse().ToArray());
        // Trailing digits, punctuation and symbols were cut off above, but leading characters only
        // when they are among these six. For Passwort1! the result is Passwort, which the
        // case-insensitive set contains.
        gesamt = gesamt.TrimStart('!', '#', '*', '.', '-', '_');
        // Nothing left means the input consisted only of such characters, so it is not checked
        // against the list.
        if (gesamt.Length == 0) return false;
        // The second lookup drops spaces, so hallo welt matches hallowelt.
        return Haeufig.Contains(gesamt) || Haeufig.Contains(Ohne(gesamt, ' '));
    }

    /// <summary>
    /// <c>abcd</c>, <c>4321</c>, <c>7890</c> und längere: vier oder
    /// mehr Zeichen, jedes genau einen Schritt vom vorigen entfernt.
    /// </summary>
    private static bool IstFolge(string p)
    {
        // Each step compares lowercase character codes. 7890 stays ascending because the step from
        // 9 to 0 is allowed, and 0987 stays descending in the same way.
        if (p.Length < 4) return false;
        bool steigend = true;
        bool fallend = true;
        for (int i = 1; i < p.Length; i++)
        {
            int b = char.ToLowerInvariant(p[i]);
            int a = char.ToLowerInvariant(p[i - 1]);
            // A step that breaks a direction clears its flag for the rest of the loop. ABCD counts
            // as ascending because both characters are lowered first.
            if (b - a != 1) { if (!(p[i - 1] == '9' && p[i] == '0')) steigend = false; }
            if (b - a != -1) { if (!(p[i - 1] == '0' && p[i] == '9')) fallend = false; }
        }
        return steigend || fallend;
    }

    /// <summary>Entfernt ein Zeichen aus einem Text, ohne Kultur, ohne Überraschung.</summary>
    private static string Ohne(string s, char c) => s.Replace(c.ToString(), string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Der Hinweis unter dem Passwortfeld, oder <c>null</c>, wenn es genügt:
    /// so führt das Programm zu einem guten Passwort, statt es nur abzulehnen.
    /// </summary>
    public static string? Hinweis(string passwort, int mindestlaenge)
    {
        // An empty field gets no hint. The length check counts the untrimmed input, while
        // IstHaeufig trims.
        if (string.IsNullOrEmpty(passwort)) return null;
        if (passwort.Length < mindestlaenge)
            return $"Noch {mindestlaenge - passwort.Length} Zeichen bis zur Mindestlänge.";
        if (IstHaeufig(passwort))
            return "Dieses Passwort ist zu bekannt bzw. zu leicht zu erraten.";
        int klassen =
            (passwort.Any(char.IsLower) ? 1 : 0) +
            (passwort.Any(char.IsUpper) ? 1 : 0) +
            (passwort.Any(char.IsDigit) ? 1 : 0) +
            (passwort.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        // The classes are lower case, upper case, digit, and anything else including spaces. A
        // lowercase-only phrase passes once it reaches 14 characters.
        if (passwort.Length < 14 && klassen <= 1)
            return "Eher schwach: länger machen (z. B. ein Satz aus mehreren Wörtern) oder Ziffern und Zeichen mischen.";
        return null;
    }
}
