/*
 * Shared categories for business documents: document type, tax category, processing state, invoice
 * kind, e-invoice output format and payment method. No enum here sets explicit values, so each
 * member's number is its declared position from 0. The 0 values are Angebot, S, Entwurf, Standard,
 * Standard and Ueberweisung.
 */
namespace Gewerbe.Core.Belege;

/// <summary>
/// Art eines Belegs.
/// </summary>
public enum BelegTyp
{
    Angebot,
    Rechnung,
    Stornorechnung,
    Auftragsbestaetigung,
    Rechnungskorrektur,
    Gutschrift = Rechnungskorrektur,
}

/// <summary>
/// Steuer-Kategorie einer Position.
/// </summary>
public enum UstKategorie
{
    /// <summary>Umsatzsteuerpflichtig (Regelsteuersatz).</summary>
    S,

    /// <summary>Steuerfrei (§ 4 UStG).</summary>
    E,

    /// <summary>Regelbesteuert, wie <see cref="S"/>.</summary>
    Standard = S,

    /// <summary>Kleinunternehmer (§ 19 UStG): ohne Umsatzsteuer, wie <see cref="E"/>.</summary>
    Kleinunternehmer = E,
}

/// <summary>Bearbeitungsstand eines Belegs.</summary>
public enum BelegStatus
{
    Entwurf,
    Versendet,
    Angenommen,
    Abgelehnt,
    Abgerechnet,
    Offen,
    Bezahlt,
    Storniert,
    Gestellt,
    Bestaetigt,
    Aufgehoben,
}

/// <summary>Art einer Rechnung.</summary>
public enum Rechnungsart
{
    Standard,
    Abschlag,
    Schluss,
    Voll = Standard,
    Teilrechnung = Abschlag,
}

/// <summary>Ausgabeformat der E-Rechnung (XRechnung/ZUGFeRD).</summary>
public enum ERechnungFormat
{
    Standard,
    NurPdf,
    Zugferd,
    XRechnung,
}

/// <summary>Zahlungsart für Schnellzahlung.</summary>
public enum Zahlungsart
{
    Ueberweisung,
    Bar,
    PayPal,
    Karte,
    Lastschrift,
    Verrechnung,
    Sonstige,
}
