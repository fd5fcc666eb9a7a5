using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Termine;

/// <summary>
/// Eine Serie von Fristen: ein Titel, ein Intervall, der erste Tag der Folge, ab wann sie gilt
/// und, falls vorhanden, wann sie endet.
/// </summary>
public sealed record FristSerie(
    Guid Id,
    string Titel,
    Intervall Intervall,
    DateOnly Beginn,
    DateOnly Ab,
    DateOnly? Ende);
