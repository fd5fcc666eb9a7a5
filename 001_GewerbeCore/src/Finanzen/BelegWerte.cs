namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Bestätigte Werteschicht aus einem Beleg.
/// </summary>
public sealed record BelegWerte(
    string? Lieferant = null,
    string? Rechnungsnummer = null,
    DateOnly? Datum = null,
    decimal? Betrag = null,
    decimal? UstSatz = null,
    DateOnly? FaelligAm = null,
    string? Kategorie = null);
