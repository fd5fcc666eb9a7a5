/*
 * Keeps the revocation list as salted SHA-256 marks of licence numbers, each with a revocation
 * day, and converts it to and from a newline-separated text form. Kennzeichen produces the marks,
 * and Sperrt checks a licence against parsed entries. Text and Lese serialise the list, and Lese
 * drops any line that IstKennzeichen or the date parse rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Gewerbe.Core.Lizenzierung;

/// <summary>
/// Ein Eintrag auf der Sperrliste: das Kennzeichen (SHA-256 der Lizenznummer) und der Sperr-Tag.
/// </summary>
public sealed record Lizenzsperre(string Kennzeichen, DateOnly Seit);

/// <summary>
/// Die Sperrliste: je gesperrter Lizenznummer ein SHA‑256-Kennzeichen und der Sperr-Tag –
/// eine Zeile je Eintrag im Stil „&lt;kennzeichen&gt; &lt;YYYY-MM-DD&gt;". Die Sperre gilt nur fuer
/// Lizenzen, die bis einschliesslich zum Sperr-Tag ausgestellt wurden; eine spaeter ausgestellte
/// Lizenz mit derselben Nummer sperrt sie nicht.
/// </summary>
public static class Lizenzsperren
{
    /// <summary>
    /// Zusatz fuer den Hash, damit sich die Kennzeichen nicht schlicht aus Lizenznummern nachrechnen lassen.
    /// </summary>
    private const string Zusatz = "Josta-Lizenzsperre:";

    /// <summary>Das Kennzeichen der Lizenznummer: SHA‑256 der Nummer mit Zusatz, 64 Hexzeichen.</summary>
    public static string Kennzeichen(string kennung) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Zusatz + kennung.Trim())));

    /// <summary>
    /// Only lowercase hex of length 64 passes, matching what Kennzeichen produces; uppercase text
    /// or null is rejected.
    /// </summary>
    public static bool IstKennzeichen(string? text) =>
        text is { Length: 64 } && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Ob die Lizenz auf der Liste steht und bis einschliesslich zum Sperr-Tag ausgestellt wurde.
    /// </summary>
    public static bool Sperrt(this IEnumerable<Lizenzsperre> sperren, Lizenz lizenz)
    {
        string kennzeichen = Kennzeichen(lizenz.Kennung);
        // A licence issued on the revocation day is still blocked; one with the same number issued
        // the day after is not.
        return sperren.Any(s => s.Kennzeichen == kennzeichen && lizenz.Ausgestellt <= s.Seit);
    }

    /// <summary>Die Liste als Text: je Zeile „&lt;kennzeichen&gt; &lt;Seit-Datum&gt;" (eine leere Liste: null).</summary>
    public static string? Text(IEnumerable<Lizenzsperre> sperren)
    {
        List<string> zeilen = sperren
            .Select(s => s.Kennzeichen + ' ' + s.Seit.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .ToList();
        // An empty list gives null rather than an empty string, and Lese maps null back to an
        // empty list.
        return zeilen.Count == 0 ? null : string.Join('\n', zeilen);
    }

    /// <summary>
    /// Die Liste aus ihrem Text: je Zeile „&lt;Kennzeichen&gt; &lt;Seit-Datum&gt;", durch Leerzeichen
    /// getrennt. Zeilen, die diesem Stil nicht entsprechen, werden uebergangen.
    /// </summary>
    public static List<Lizenzsperre> Lese(string? text)
    {
        var sperren = new List<Lizenzsperre>();
        // Trimming each line also removes a trailing carriage return, so text with Windows line
        // endings parses too.
        foreach (string zeile in (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] teile = zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Lines with more parts, a bad mark or an unparseable date are skipped without an
            // error.
            if (teile.Length == 2 && IstKennzeichen(teile[0])
                && DateOnly.TryParseExact(teile[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly seit))
                sperren.Add(new Lizenzsperre(teile[0], seit));
        }
        return sperren;
    }
}
