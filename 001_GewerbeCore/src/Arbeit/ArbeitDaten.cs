using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Arbeit;

/// <summary>
/// Die vom Nutzer angegebenen Werte eines Arbeitseintrags. Eine Zeit ohne Datum ist hier
/// bewusst unmöglich: ohne Datum ist der Eintrag nicht zuzuordnen.
/// </summary>
public sealed record ArbeitDaten(
    Guid KundeId,
    Guid? AnliegenId,
    DateOnly Datum,
    TimeOnly? Von,
    TimeOnly? Bis,
    int PauseMinuten,
    decimal Stunden,
    string Taetigkeit,
    string? Beschreibung,
    decimal Stundensatz,
    decimal Kilometer,
    bool Abrechenbar
);
