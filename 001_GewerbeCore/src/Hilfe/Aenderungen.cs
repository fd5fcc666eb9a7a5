/*
 * Pulls release notes out of readme text: each line that starts with "Neu in Version" opens a
 * block, and the non-blank lines after it become the points of one Versionshinweis, kept in readme
 * order.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Gewerbe.Core.Hilfe;

/// <summary>
/// Was sich in einer Version geändert hat, wie es im Quelltext eingetragen ist
/// </summary>
public sealed record Versionshinweis( string Version, string? Titel, IReadOnlyList<string> Punkte )
{
    /// <summary>Die Überschrift, wie sie angezeigt wird</summary>
    [JsonIgnore]
    public string Ueberschrift => Titel is null ? $"Version {Version}" : $"Version {Version} – {Titel}";
}

/// <summary>Die Versionshinweise, die im Programm stehen</summary>
public static partial class Aenderungen
{
    // "Neu in Version 0.5.0 – Dokumente"
    // "Neu in Version 2.1 - simpler Strich"
    [GeneratedRegex(@"^Neu in Version (?<version>\d+\.\d+(?:\.\d+)?)(?:\s+[–-]\s+(?<titel>.+?))?\s*$", RegexOptions.None, 1000)]
    private static partial Regex KopfRegex();

    /// <summary>Liest die Änderungen aus der LIESMICH.md </summary>
    public static IReadOnlyList<Versionshinweis> Lese(string liesmich)
    {
        var zeilen = liesmich.Replace("\r", "").Split('\n');
        var hinweise = new List<Versionshinweis>();
        for (int i = 0; i < zeilen.Length; i++)
        {
            // The line must begin with the phrase itself, so "## Neu in Version 1.0" does not
            // match; "Neu in Version 2.1 - Fix" gives version 2.1 and title Fix. A match that runs
            // past 1000 ms throws.
            var kopf = KopfRegex().Match(zeilen[i]);
            if (kopf is null || !kopf.Success)
                continue;

            // Auf den Kopf folgen Absätze, Unter-Überschriften und Aufzählungen.
            var punkte = new List<string>();
            int j = i + 1;
            if (j < zeilen.Length && zeilen[j].TrimStart().StartsWith("---", StringComparison.Ordinal))
                j++; // Trennlinie zwischen den Versionen

            // A blank line ends the block. A "- " line starts a point, an indented line joins the
            // last point, and any other line starts a point that takes in the unindented lines
            // after it: "- A", "B", "C" give "A" and "B C".
            bool fortsetzung = false;
            while (j < zeilen.Length && zeilen[j].Trim().Length > 0)
            {
                var z = zeilen[j];
                if (z.StartsWith("- ", StringComparison.Ordinal))
                {
                    punkte.Add(z[2..].Trim());
                    fortsetzung = false;
                }
                else if (punkte.Count > 0 && (char.IsWhiteSpace(z[0]) || fortsetzung))
                {
                    punkte[^1] += " " + z.Trim();
                }
                else
                {
                    punkte.Add(z.Trim());
                    fortsetzung = true;
                }
                j++;
            }
            hinweise.Add(new Versionshinweis(
                kopf.Groups["version"].Value, kopf.Groups["titel"].Success ? kopf.Groups["titel"].Value.Trim() : null, punkte));
            // Skips the consumed block; the loop's i++ then resumes at the blank line that ended
            // it.
            i = j - 1;
        }
        return hinweise;
    }
}
