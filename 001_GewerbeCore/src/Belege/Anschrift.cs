/*
 * Holds a postal address as an immutable record and turns it into print lines. Zeilen drops blank
 * parts, trims the rest, and appends a country name only for non-German addresses. Laender
 * supplies that name, looking codes up case-insensitively and passing unknown codes through
 * unchanged.
 */
namespace Gewerbe.Core.Belege;

/// <summary>
/// Anschrift als Wertobjekt, z. B. für den Rechnungsempfänger.
/// </summary>
public sealed record Anschrift
{
    public string Zeile1 { get; init; } = "";   // bei Geschäftskunden der Firmenname
    public string Zeile2 { get; init; } = "";   // Ansprechpartner
    public string Strasse { get; init; } = "";
    public string Plz { get; init; } = "";
    public string Ort { get; init; } = "";
    public string Land { get; init; } = "DE";

    /// <summary>Nichtleere Anschriftszeilen für das Ausdrucken.</summary>
    public IReadOnlyList<string> Zeilen()
    {
        var zeilen = new List<string>();
        Zeile(Zeile1, ref zeilen);
        Zeile(Zeile2, ref zeilen);
        Zeile(Strasse, ref zeilen);
        // If both postal code and town are empty, the single space counts as blank and the line is
        // dropped. If only one is present, trimming removes the stray space.
        Zeile(Plz + " " + Ort, ref zeilen);
        // The country line is skipped when Land is blank or DE in any letter case. An unknown code
        // is printed upper-cased as it stands, while "at" becomes "ÖSTERREICH".
        if (!string.IsNullOrWhiteSpace(Land) && !Land.Equals("DE", StringComparison.OrdinalIgnoreCase))
            Zeile(Laender.Name(Land).ToUpperInvariant(), ref zeilen);   // DIN 5008: Empfängerland in Großbuchstaben
        return zeilen;
    }

    static void Zeile(string? s, ref List<string> zeilen)
    {
        if (!string.IsNullOrWhiteSpace(s)) zeilen.Add(s.Trim());
    }

    public static Anschrift Leer { get; } = new();
}

/// <summary>
/// Ländercodes → Name, grob nach EU-Blöcken angeordnet. Ein unbekannter Code bleibt unverändert.
/// </summary>
public static class Laender
{
    /// <summary>
    /// For example, "ch" finds "Schweiz", while "SE" comes back as "SE".
    /// </summary>
    public static string Name(string code) => Namen.TryGetValue(code, out var name) ? name : code;

    /// <summary>Ländercode → Name, grob nach EU-Blöcken angeordnet.</summary>
    static readonly Dictionary<string, string> Namen =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["DE"] = "Deutschland",
            ["AT"] = "Österreich",
            ["CH"] = "Schweiz",
            ["NL"] = "Niederlande",
            ["BE"] = "Belgien",
            ["LU"] = "Luxemburg",
            ["FR"] = "Frankreich",
            ["DK"] = "Dänemark",
            ["PL"] = "Polen",
            ["CZ"] = "Tschechien",
            ["IT"] = "Italien",
            ["ES"] = "Spanien",
            ["GB"] = "Vereinigtes Königreich",
            ["US"] = "USA",
        };
}
