namespace Gewerbe.Core.Finanzen;

using Gewerbe.Core.Belege;

/// <summary>
/// Ein Zahlungseingang zu einer Rechnung für den DATEV-Export.
/// </summary>
/// <param name="Steueranteile">(Steuer, Netto)-Anteile des Betrags.</param>
public sealed record DatevZahlung(
    DateOnly Datum, decimal Betrag, string Rechnungsnummer, string Kunde,
    bool Bar, bool Kleinunternehmer, IReadOnlyList<(decimal Steuer, decimal Netto)> Steueranteile);
