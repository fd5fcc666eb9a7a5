/*
 * Fixes the string keys of the number ranges. Fuer sends offers and order confirmations to their
 * own ranges and every other document type to the invoice range.
 */
namespace Gewerbe.Core.Belege;

/// <summary>
/// Die Schlüssel der Nummernkreise.
/// </summary>
public static class NummernkreisSchluessel
{
    public const string Kunde = "Kunde";
    public const string Angebot = "Angebot";
    public const string Rechnung = "Rechnung";
    public const string Buchung = "Buchung";
    public const string Anliegen = "Anliegen";
    public const string Mahnung = "Mahnung";
    public const string Leistungsnachweis = "Leistungsnachweis";
    public const string Auftragsbestaetigung = "Auftragsbestaetigung";

    /// <summary>Der Nummernkreis, aus dem ein Belegtyp seine Nummer zieht.</summary>
    public static string Fuer(BelegTyp typ)
        => typ switch { BelegTyp.Angebot => Angebot, BelegTyp.Auftragsbestaetigung => Auftragsbestaetigung, _ => Rechnung };
}
