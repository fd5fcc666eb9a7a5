/*
 * Parses loosely typed clock times into TimeOnly and formats them back as HH:mm, throwing a
 * business-rule exception for unreadable input.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Uhrzeit aus freier Eingabe lesen und als „HH:mm“ anzeigen.
/// </summary>
public static class Zeiteingabe
{
    /// <summary>Eingabe lesen: leer ist keine Angabe, sonst „HH:mm“ (auch z. B. „9:30“, „11.45“, „1430“).</summary>
    public static TimeOnly? Lese(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Dots and commas become colons and spaces are removed, so "14 Uhr" becomes "14Uhr" before
        // the suffix is stripped.
        var roh = text.Trim().Replace('.', ':').Replace(',', ':').Replace(" ", "");
        if (roh.EndsWith("Uhr", StringComparison.OrdinalIgnoreCase))
            roh = roh[..^3];
        if (!roh.Contains(':'))
        {
            if (!int.TryParse(roh, out var zahl))
                throw Fehler(text);
            // Up to two digits are whole hours ("9" gives 9:00), while longer numbers use their
            // last two digits as minutes ("1430" gives 14:30; "2460" gives 24:60, which the range
            // check below rejects).
            roh = roh.Length <= 2 ? $"{zahl}:00" : $"{zahl / 100}:{zahl % 100:00}";
        }
        var teile = roh.Split(':');
        // Input with more than one colon, non-numeric parts or out-of-range values such as "-5" or
        // "12:75" is rejected here.
        if (teile.Length != 2
            || !int.TryParse(teile[0], out var stunde)
            || !int.TryParse(teile[1], out var minute)
            || stunde is < 0 or > 23 || minute is < 0 or > 59)
            throw Fehler(text);
        return new TimeOnly(stunde, minute);
    }

    /// <summary>Anzeige zur Zeit (leer ohne Angabe) – „HH:mm“.</summary>
    public static string Text(TimeOnly? zeit) => zeit?.ToString("HH:mm", Geld.De) ?? "";

    private static GeschaeftsregelException Fehler(string text) =>
        new($"„{text}“ ist keine gültige Uhrzeit (z. B. 9:30).");
}
