using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Eine Zeile der Mahnungsliste.
/// </summary>
public sealed record MahnungListenEintrag(
    Guid Id, string Nummer, Guid RechnungId, string Rechnungsnummer, Guid KundeId, string Kunde, int Stufe,
    DateOnly Datum, DateOnly NeueFrist, decimal Gesamt, bool RechnungNochOffen)
{
    /// <summary>Bezeichnung der Mahnstufe.</summary>
    public string Bezeichnung => Mahnwesen.Bezeichnung(Stufe);
}

/// <summary>
/// Vorschau einer möglichen Mahnung.
/// </summary>
public sealed record MahnVorschau(
    MahnBerechnung Berechnung, string Text, Kundentyp Kundentyp, string Rechnungsnummer, string Kunde);
