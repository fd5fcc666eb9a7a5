/*
 * Two immutable records carry an invoice's parsed contents: ERechnungPosition is one line item,
 * and ERechnungDaten holds the header, parties, amounts and a list of those items. Properties are
 * init-only, so an instance is filled once through an object initializer, and every required
 * property must be set there. Record equality compares the Xml array and the lists by reference,
 * not by content.
 */
namespace Gewerbe.Core.Finanzen;

/// <param name="Bezeichnung">die Leistung</param>
/// <param name="Menge">als Zahl, nicht als Text</param>
/// <param name="Einheit">UN/ECE-Code</param>
/// <param name="Einzelpreis">netto, ohne Steuer</param>
/// <param name="Gesamt">Menge × Einzelpreis, netto</param>
/// <param name="UstSatz">0 bei Steuerbefreiung</param>
public sealed record ERechnungPosition(
    string Bezeichnung,
    decimal Menge,
    string Einheit,
    decimal Einzelpreis,
    decimal Gesamt,
    decimal UstSatz);

/// <summary>Was aus einer E-Rechnung gelesen wurde — das Ergebnis des Einlesens, kein Formatzwang.</summary>
public sealed record ERechnungDaten
{
    /// <summary>wie steckt die XML im Bild? (<see cref="ERechnungFormate"/>)</summary>
    public required string Format { get; init; }

    /// <summary>steckt im Bild überhaupt eine E-Rechnung?</summary>
    public required bool IstGueltigeERechnung { get; init; }

    // ---- das muss im Bild stehen -------------------------------------------
    public required string Rechnungsnummer { get; init; }
    /// <summary>
    /// Dates are nullable and stay null when not set, unlike the seller and buyer strings, which
    /// default to "".
    /// </summary>
    public DateOnly? Rechnungsdatum { get; init; }
    public DateOnly? FaelligAm { get; init; }

    /// <summary>Rechnungssteller</summary>
    public required string Verkaeufer { get; init; }
    /// <summary>&quot;&quot;, wenn nicht im Bild</summary>
    public string VerkaeuferAnschrift { get; init; } = "";
    /// <summary>
    /// Like the seller address, these default to "" rather than null.
    /// </summary>
    public string VerkaeuferUstIdNr { get; init; } = "";
    public string VerkaeuferSteuernummer { get; init; } = "";

    /// <summary>
    /// Bank data defaults to null, not "", so an unset value is told apart from an empty one.
    /// </summary>
    public string? Iban { get; init; }
    public string? Bic { get; init; }

    /// <summary>Rechnungsempfänger</summary>
    public required string Kaeufer { get; init; }
    /// <summary>
    /// Buyer details all default to "", so reading them unset gives an empty string.
    /// </summary>
    public string KaeuferStrasse { get; init; } = "";
    public string KaeuferPlz { get; init; } = "";
    public string KaeuferOrt { get; init; } = "";
    public string KaeuferLand { get; init; } = "";
    public string KaeuferEmail { get; init; } = "";
    public string KaeuferUstIdNr { get; init; } = "";
    public string KaeuferKennung { get; init; } = "";
    /// <summary>Leitweg-ID oder Bestellnummer, je nach Format</summary>
    public string? KaeuferReferenz { get; init; }

    // ---- soll im Bild stehen -----------------------------------------------
    public DateOnly? LeistungVon { get; init; }
    /// <summary>
    /// Start and end of the service period are separate nullable values, so either one can be set
    /// without the other.
    /// </summary>
    public DateOnly? LeistungBis { get; init; }

    /// <summary>die Abrechnungswährung (ISO 4217); ohne Angabe EUR.</summary>
    // Die Geldbeträge verstehen sich in ihr.
    public string Waehrung { get; init; } = "EUR";
    /// <summary>
    /// Amounts default to 0 and are kept exactly as given; nothing here works one out from another.
    /// </summary>
    public decimal Netto { get; init; }
    public decimal Steuer { get; init; }
    public decimal Brutto { get; init; }
    /// <summary>Brutto abzüglich Vorauszahlung — wofür der Empfänger überweist.</summary>
    public decimal Zahlbetrag { get; init; }
    /// <summary>bei Steuerbefreiung 0</summary>
    public decimal UstSatz { get; init; }

    /// <summary>
    /// Free text, "" when unset.
    /// </summary>
    public string Zahlungsbedingungen { get; init; } = "";

    /// <summary>der Leistungsteil in Reihenfolge; ohne Einzelpositionen leer</summary>
    public IReadOnlyList<ERechnungPosition> Positionen { get; init; } = [];

    /// <summary>weiche Hinweise aus der Prüfung</summary>
    public IReadOnlyList<string> Pruefhinweise { get; init; } = [];

    /// <summary>
    /// Defaults to the Nicht member until a check result is assigned.
    /// </summary>
    public ERechnungPruefung Pruefung { get; init; } = ERechnungPruefung.Nicht;

    /// <summary>Die eingebettete XML wortgenau.</summary>
    public required byte[] Xml { get; init; }

    /// <summary>
    /// Worked out on each read and not stored, so it takes no part in record equality. With three
    /// items whose first is "Wartung", it reads "Wartung und 2 weitere Position(en)"; with none, it
    /// falls back to the invoice number.
    /// </summary>
    public string Beschreibung => Positionen.Count switch
    {
        0 => "Rechnung " + Rechnungsnummer,
        1 => Positionen[0].Bezeichnung,
        _ => $"{Positionen[0].Bezeichnung} und {Positionen.Count - 1} weitere Position(en)",
    };
}
