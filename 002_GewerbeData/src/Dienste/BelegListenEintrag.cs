/*
 * Holds one display row of the document list as an immutable record; the last four parameters have
 * defaults, so callers may leave out the label, service date, adopted flag and discount.
 */
using Gewerbe.Core.Belege;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Anzeigezeile der Belegliste: Nummer, Status, Typ, die drei Datumsfelder, Betrag, offener Betrag
/// sowie der Kundenname.
/// </summary>
public sealed record BelegListenEintrag(Guid Id, BelegTyp Typ, BelegStatus Status, string? Nummer, Guid KundeId, string Kunde,
                                        DateOnly Belegdatum, DateOnly? FaelligAm, DateOnly? GueltigBis, string? Betreff, decimal Brutto, decimal Offen, bool Ueberfaellig, bool Abgelaufen,
                                        string Bezeichnung = "", DateOnly? Leistung = null, bool Uebernommen = false, decimal Nachlass = 0)
{
    /// <summary>
    /// A row with a null number shows the fixed text "Entwurf" instead.
    /// </summary>
    public string Anzeigenummer => Nummer ?? "Entwurf";
}
