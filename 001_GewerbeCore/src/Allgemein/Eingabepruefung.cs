/*
 * Plausibility checks of single master-data fields (e-mail, phone, postcode, tax numbers, IBAN,
 * BIC, colour, day ranges): each returns null for a good or empty value, else a German message for
 * the user. Firmenprofil, Kunde, KundenUebernahme and EmailPruefung call it.
 */
using System.Text.RegularExpressions;
using Gewerbe.Core.Finanzen;

namespace Gewerbe.Core.Allgemein;

/// <summary>
/// Plausibilitätsprüfung einzelner Stammdatenfelder: null heißt in Ordnung, sonst steht die
/// Meldung für den Anwender da. Ein leeres Feld ist immer in Ordnung (Pflichtfelder prüft der Aufrufer).
/// </summary>
public static class Eingabepruefung
{
    private static bool Leer(string? wert) => string.IsNullOrWhiteSpace(wert);

    private static bool Passt(string wert, string muster) =>
        Regex.IsMatch(wert.Trim(), muster, RegexOptions.CultureInvariant, Grenzen.Regexzeit);

    /// <summary>E-Mail-Adresse der Form name@domain.tld.</summary>
    public static string? Email(string? wert) =>
        Leer(wert) || Passt(wert!, @"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$") ? null
            : "Bitte eine gültige E-Mail-Adresse angeben, z. B. info@beispiel.de.";

    /// <summary>Internetadresse, mit oder ohne http(s)://.</summary>
    public static string? Website(string? wert) =>
        Leer(wert) || Passt(wert!, @"^(https?://)?[^\s/@]+\.[^\s/@]{2,}(/\S*)?$") ? null
            : "Bitte eine gültige Internetadresse angeben, z. B. www.beispiel.de.";

    /// <summary>Telefonnummer aus Ziffern, Leerzeichen und + / - ( ), mindestens fünf Ziffern.</summary>
    public static string? Telefon(string? wert) =>
        Leer(wert) || Passt(wert!, @"^\+?[\d\s/()\-]+$") && wert!.Count(char.IsAsciiDigit) >= 5 ? null
            : "Bitte eine gültige Telefonnummer angeben, z. B. 030 1234567.";

    /// <summary>Ländercode mit zwei Buchstaben nach ISO 3166 (DE, AT, CH …).</summary>
    public static string? Land(string? wert) =>
        Leer(wert) || Passt(wert!, "^[A-Za-z]{2}$") ? null
            : "Bitte den Ländercode mit zwei Buchstaben angeben, z. B. DE.";

    /// <summary>Postleitzahl passend zum Land: fünf Ziffern in Deutschland, vier in Österreich und der Schweiz.</summary>
    public static string? Plz(string? wert, string? land)
    {
        if (Leer(wert)) return null;
        return (land ?? "").Trim().ToUpperInvariant() switch
        {
            "" or "DE" => Passt(wert!, @"^\d{5}$") ? null : "Eine deutsche Postleitzahl hat fünf Ziffern.",
            "AT" or "CH" or "LI" => Passt(wert!, @"^\d{4}$") ? null : "Die Postleitzahl hat vier Ziffern.",
            _ => Passt(wert!, @"^[A-Za-z0-9][A-Za-z0-9 \-]{1,9}$") ? null : "Bitte eine gültige Postleitzahl angeben.",
        };
    }

    /// <summary>Steuernummer mit 10 bis 13 Ziffern, getrennt durch Leerzeichen oder Schrägstriche.</summary>
    public static string? Steuernummer(string? wert) =>
        Leer(wert) || Passt(wert!, @"^[\d\s/]+$") && wert!.Count(char.IsAsciiDigit) is >= 10 and <= 13 ? null
            : "Bitte eine gültige Steuernummer angeben, z. B. 12/345/67890.";

    /// <summary>USt-IdNr.: Ländercode und Kennung, in Deutschland DE und neun Ziffern.</summary>
    public static string? UstIdNr(string? wert)
    {
        if (Leer(wert)) return null;
        var u = wert!.Replace(" ", "").ToUpperInvariant();
        var ok = u.StartsWith("DE") ? Passt(u, @"^DE\d{9}$") : Passt(u, "^[A-Z]{2}[A-Z0-9+*]{2,12}$");
        return ok ? null : "Bitte eine gültige USt-IdNr. angeben, z. B. DE123456789.";
    }

    /// <summary>IBAN nach der Prüfziffernregel.</summary>
    public static string? Iban(string? wert) =>
        Leer(wert) || Gewerbe.Core.Finanzen.Iban.IstGueltig(wert) ? null
            : "Die IBAN ist ungültig (Länge oder Prüfziffer stimmt nicht).";

    /// <summary>BIC mit 8 oder 11 Zeichen.</summary>
    public static string? Bic(string? wert) =>
        Leer(wert) || Passt(wert!.Replace(" ", "").ToUpperInvariant(), "^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$") ? null
            : "Bitte eine gültige BIC mit 8 oder 11 Zeichen angeben.";

    /// <summary>Registernummer wie „HRB 12345“: Registerart und Nummer.</summary>
    public static string? Registernummer(string? wert) =>
        Leer(wert) || Passt(wert!, @"^[A-Za-z]{2,4}\.?\s*\d{1,8}(\s*[A-Za-z]{1,3})?$") ? null
            : "Bitte die Registernummer wie „HRB 12345“ angeben.";

    /// <summary>Farbe als Hexwert #RRGGBB.</summary>
    public static string? Farbe(string? wert) =>
        Leer(wert) || Passt(wert!, "^#[0-9A-Fa-f]{6}$") ? null
            : "Bitte eine Farbe als Hexwert angeben, z. B. #2563EB.";

    /// <summary>Ganzzahl zwischen <paramref name="min"/> und <paramref name="max"/> (einschließlich).</summary>
    public static string? Tage(int wert, int min, int max) =>
        wert >= min && wert <= max ? null : $"Bitte einen Wert zwischen {min} und {max} angeben.";
}
