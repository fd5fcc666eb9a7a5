namespace Gewerbe.Core.Kunden;

/// <summary>
/// Ein Kunde im Bestand – wer anlegt, sieht auf einen Blick, wer schon
/// bekannt war.
/// </summary>
/// <remarks>
/// Dient der Sichtprüfung bei der Duplikatvermeidung.
/// </remarks>
public sealed record VorhandenerKunde(
    Guid Id,
    string Kundennummer,
    string Name,
    string Plz,
    string Ort,
    string Email,
    string UstIdNr,
    string BisherigeNummer);
