/*
 * Upper limits for foreign text: the longest text that is evaluated and a timeout for every
 * regular expression, plus helpers that shorten text and turn other scripts' digits into 0-9. Text
 * analysis, imports, exports and input checks in Core, Data, Documents and App use them.
 */
using System.Globalization;

namespace Gewerbe.Core.Allgemein;

/// <summary>Obergrenzen für fremde Texte und reguläre Ausdrücke.</summary>
public static class Grenzen
{
    /// <summary>Längster Text, der ausgewertet wird (Zeichen).</summary>
    public const int MaximaleTextlaenge = 1_000_000;

    /// <summary>Zeitlimit jedes regulären Ausdrucks über fremdem Text.</summary>
    public static readonly TimeSpan Regexzeit = TimeSpan.FromSeconds(2);

    /// <summary>Kürzt auf höchstens <paramref name="laenge"/> Zeichen; null wird leer.</summary>
    public static string Kuerze(this string? text, int laenge) =>
        text is null ? "" : text.Length <= laenge ? text : text[..laenge];

    /// <summary>Begrenzt einen fremden Text auf <see cref="MaximaleTextlaenge"/>.</summary>
    public static string BegrenzeText(string? text) => Kuerze(text, MaximaleTextlaenge);

    /// <summary>Ersetzt Ziffern anderer Schriften (z. B. Vollbreite) durch 0–9.</summary>
    public static string NormalisiereZiffern(string text) =>
        string.Concat(text.Select(c => !char.IsAsciiDigit(c) && CharUnicodeInfo.GetDecimalDigitValue(c) is var z and >= 0
            ? (char)('0' + z) : c));
}
