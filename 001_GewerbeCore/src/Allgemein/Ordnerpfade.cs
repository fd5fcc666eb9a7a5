/*
 * Decides whether a path lies inside a folder. Both are turned into full paths ending in a
 * separator, and the folder is then compared as a case-insensitive prefix of the path.
 */
namespace Gewerbe.Core.Allgemein;

/// <summary>
/// Vergleicht Ordnerpfade <b>mit Wortende</b>: „innerhalb“ ist als einfacher
/// Präfix-Vergleich falsch. Der Vergleich endet darum in einem Pfadtrenner:
/// <c>C:\daten2\</c> liegt NICHT in <c>C:\daten\</c>.
/// </summary>
public static class Ordnerpfade
{
    /// <summary>Hängt an den Ordner den Pfadtrenner an, sofern noch keiner dort ist.</summary>
    public static string MitTrenner(string pfad)
    {
        string voll = Path.GetFullPath(pfad);
        // LiegtIn passes both of its arguments through here, so a folder lies in itself. C:\daten2
        // becomes C:\daten2\, which does not start with C:\daten\.
        return Path.EndsInDirectorySeparator(voll) ? voll : voll + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// <c>true</c>, wenn <paramref name="pfad"/> im Ordner
    /// <paramref name="ordner"/> liegt, als Wort, nicht als Zeichenfolge.
    /// </summary>
    public static bool LiegtIn(string pfad, string ordner) =>
        MitTrenner(pfad).StartsWith(MitTrenner(ordner), StringComparison.OrdinalIgnoreCase);
}
