namespace Gewerbe.Core.Belege;

/// <summary>
/// Kopfdaten eines Belegs: Datums­felder, Betreff, Texte.
/// </summary>
public sealed record BelegKopf(
    DateOnly Belegdatum,
    DateOnly? LeistungVon,
    DateOnly? LeistungBis,
    DateOnly? FaelligAm,
    DateOnly? GueltigBis,
    string? Betreff,
    string? KundenReferenz,
    string? Einleitung,
    string? Schlusstext);
