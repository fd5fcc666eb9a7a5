namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Eine Buchungszeile des EÜR-Journals.
/// </summary>
public sealed record EuerBuchungszeile(
    DateOnly Datum,
    string Art,
    string Nummer,
    string Partner,
    string Beschreibung,
    string Kategorie,
    string EuerPosition,
    decimal Betrag,
    DateOnly? Zahlungsdatum,
    string Belegdatei);

/// <summary>
/// Eine Zahlung zu einer Rechnung.
/// </summary>
public sealed record RechnungsZahlung(
    DateOnly Datum,
    decimal Betrag,
    decimal Rechnungsbrutto,
    decimal Rechnungssteuer,
    bool Kleinunternehmer,
    string Rechnungsnummer);
