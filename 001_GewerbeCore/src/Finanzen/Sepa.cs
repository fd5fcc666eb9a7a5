/*
 * Handles IBAN normalisation, Mod-97 validation and display in four-character groups. GiroCode
 * builds the EPC QR text for a transfer and relies on Iban for both normalisation and validation.
 * It returns null whenever an input check or the size limit fails.
 */
namespace Gewerbe.Core.Finanzen;

/// <summary>Prüfung und Darstellung von IBANs.</summary>
public static class Iban
{
    /// <summary>Entfernt Leerzeichen und setzt Großbuchstaben – so wie sich eine IBAN speichern lässt.</summary>
    public static string Normalisiere(string? iban) =>
        new string(Grenzen.NormalisiereZiffern(iban ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Prüft eine IBAN nach der Mod-97-Regel (ISO 13616): Die umgestellte Zahl muss
    /// modulo 97 den Rest 1 ergeben.
    /// </summary>
    public static bool IstGueltig(string? iban)
    {
        // After normalisation only letters and digits remain, but they may be non-ASCII, which the
        // next check rejects.
        var iban4 = Normalisiere(iban);
        if (iban4.Length < 15 || iban4.Length > 34 || !iban4.All(char.IsAsciiLetterOrDigit))
            return false;
        // The first two characters must be letters (country code), the next two digits (check
        // digits).
        if (!char.IsAsciiLetter(iban4[0]) || !char.IsAsciiLetter(iban4[1])
                                          || !char.IsAsciiDigit(iban4[2]) || !char.IsAsciiDigit(iban4[3]))
            return false;
        // Die Länge steht fest: Deutsche IBANs haben 22 Stellen.
        if (iban4.StartsWith("DE") && iban4.Length != 22)
            return false;

        // Die ersten vier Stellen ans Ende, Buchstaben durch ihren Zahlenwert ersetzen (A = 10 …).
        var umgestellt = iban4[4..] + iban4[..4];
        // Each letter becomes two digits, so a 22-character German IBAN yields 24 digits, too many
        // for a long; hence the BigInteger.
        var zahl = new System.Text.StringBuilder();
        foreach (var zeichen in umgestellt)
        {
            if (char.IsAsciiDigit(zeichen)) zahl.Append(zeichen);
            else if (zeichen is >= 'A' and <= 'Z') zahl.Append(zeichen - 'A' + 10);
            else return false;
        }

        return System.Numerics.BigInteger.Parse(zahl.ToString(), System.Globalization.CultureInfo.InvariantCulture) % 97 == 1;
    }

    /// <summary>Schreibt eine IBAN in Viererblöcken – so liest man sie vorher am Schirm nach.</summary>
    public static string Formatiere(string? iban)
    {
        var iban4 = Normalisiere(iban);
        // (length + 3) / 4 rounds up: 22 characters give 6 blocks, the last with 2 characters. An
        // empty input yields an empty string.
        var bloecke = Enumerable.Range(0, (iban4.Length + 3) / 4)
            .Select(i => iban4.Substring(i * 4, Math.Min(4, iban4.Length - i * 4)));
        return string.Join(' ', bloecke);
    }
}

/// <summary>GiroCode (EPC-QR) – die Zahlungsdaten als QR-Code, den Banking-Apps lesen.</summary>
public static class GiroCode
{
    /// <summary>Der Payload, wenn er sich berechnen lässt, sonst null. Format lt. EPC 069-12, Version 002, Zeichensatz 1 (UTF-8).</summary>
    public static string? Erzeuge(string? empfaenger, string? iban, string? bic, decimal betrag, string? verwendungszweck)
    {
        // The normalised form is both validated and written into the payload.
        var normIban = Iban.Normalisiere(iban);
        // The amount must be above zero and at most the EPC maximum, and a recipient name is
        // required.
        if (betrag <= decimal.Zero || betrag > Hoechstbetrag || !Iban.IstGueltig(normIban)
            || string.IsNullOrWhiteSpace(empfaenger))
            return null;

        // The eleven lines keep the fixed order of the format. The two empty fields stay so that
        // the purpose text lands in the last position.
        var zeilen = new[]
        {
            "BCD",                                  // Dienstkennung
            "002",                                  // Version
            "1",                                    // Zeichensatz UTF-8
            "SCT",                                  // Funktion: Überweisung
            (bic ?? "").Trim().ToUpperInvariant(),  // Leer darf drin stehen (zulässig ab V002)
            Kuerze(empfaenger, 70),
            normIban,
            "EUR" + betrag.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            "",                                     // Zweck (kurz – nicht genutzt)
            "",                                     // Referenz (strukturiert – nicht genutzt)
            Kuerze(verwendungszweck, 140),
        };
        // The limit is checked in UTF-8 bytes, not characters, since umlauts take two bytes; over
        // 331 bytes the method returns null.
        var daten = string.Join('\n', zeilen);
        // Der QR-Code hat nur begrenzten Platz; lieber gar keinen als einen abgeschnittenen.
        return System.Text.Encoding.UTF8.GetByteCount(daten) > 331 ? null : daten;
    }

    /// <summary>
    /// Line breaks are turned into spaces so free text cannot add extra payload lines. The text is
    /// then trimmed and cut to max characters.
    /// </summary>
    private static string Kuerze(string? text, int max)
    {
        var s = (text ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        return s.Length > max ? s[..max] : s;
    }

    /// <summary>Höchstbetrag nach EPC-Standard: 999.999.999,99 €.</summary>
    public static readonly decimal Hoechstbetrag = 999999999.99m;
}
