namespace Gewerbe.Core.Finanzen;

using Gewerbe.Core.Belege;

/// <summary>
/// Ein Zahlungseingang zu einer Rechnung für den DATEV-Export.
/// </summary>
/// <param name="Steueranteile">(Steuersatz, Anteil am Brutto) des Betrags.</param>
public sealed record DatevZahlung(
    DateOnly Datum, decimal Betrag, string Rechnungsnummer, string Kunde,
    bool Bar, bool Kleinunternehmer, IReadOnlyList<(decimal Satz, decimal Anteil)> Steueranteile);
