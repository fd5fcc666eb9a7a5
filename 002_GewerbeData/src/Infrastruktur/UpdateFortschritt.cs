/*
 * Two immutable records reporting an update's progress step and its completion.
 */
namespace Gewerbe.Data.Infrastruktur;

public sealed record UpdateFortschritt(string Schritt, double? Anteil);

public sealed record UpdateAbschluss(string Vorher, bool Fortsetzen);
