/*
 * Maps the units shown in the program (Artikel.UeblicheEinheiten) to UN/ECE Rec. 20 unit codes and
 * back. ERechnungErzeuger calls ZuCode when it writes an e-invoice, ERechnungLeser calls ZuAnzeige
 * when it reads one.
 */
namespace Gewerbe.Documents;

/// <summary>
/// Zuordnung der angezeigten Einheiten (<c>Artikel.UeblicheEinheiten</c>) zu UN/ECE-Einheitencodes (Rec. 20) und zurück.
/// </summary>
internal static class Einheiten
{
    private static readonly (string Anzeige, string Code)[] Tabelle =
    [
        ("Std.", "HUR"), ("Tag", "DAY"), ("Stk.", "H87"), ("Pauschal", "LS"), ("Monat", "MON"), ("Jahr", "ANN"),
        ("km", "KMT"), ("m", "MTR"), ("m²", "MTK"), ("kg", "KGM"), ("Woche", "WEE"), ("Min.", "MIN"), ("Stk.", "C62"),
    ];

    /// <summary>UN/ECE-Code zu einer angezeigten Einheit; unbekannte oder leere Einheiten ergeben <c>null</c>.</summary>
    public static string? ZuCode(string? anzeige)
    {
        var a = anzeige?.Trim();
        return string.IsNullOrEmpty(a) ? null
            : Tabelle.FirstOrDefault(t => string.Equals(t.Anzeige, a, StringComparison.OrdinalIgnoreCase)).Code;
    }

    /// <summary>Angezeigte Einheit zu einem UN/ECE-Code; ein unbekannter Code wird unverändert angezeigt.</summary>
    public static string ZuAnzeige(string? code)
    {
        var c = code?.Trim().TrimStart('_');
        return string.IsNullOrEmpty(c) ? ""
            : Tabelle.FirstOrDefault(t => string.Equals(t.Code, c, StringComparison.OrdinalIgnoreCase)).Anzeige ?? c;
    }
}
