using Gewerbe.Core.Arbeit;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Anfrage zur Erstellung eines Leistungsnachweises aus alleinstehenden
/// Einträgen.
/// </summary>
public sealed record NachweisAnfrage(
    IReadOnlyList<Guid> EintragIds,
    string? Bemerkung,
    byte[]? Unterschrift,
    string? Unterzeichner,
    string? Ort,
    IReadOnlyList<NachweisFoto> Fotos);

/// <summary>
/// Eine Zeile der Nachweis-Liste.
/// </summary>
public sealed record NachweisListenEintrag(
    Guid Id,
    string Nummer,
    Guid KundeId,
    DateOnly Datum,
    string Zeitraum,
    decimal Stunden,
    bool Unterschrieben,
    string? Unterzeichner);
