using Gewerbe.Core.Belege.Druck;

namespace Gewerbe.Core.Fahrten;

/// <summary>Eine Zeile im Fahrtenbuch-Druck.</summary>
public sealed record FahrtDruckZeile(
    DateOnly Datum, string Art, string Strecke, string Zweck,
    string KmStart, string KmEnde, decimal Kilometer);

/// <summary>Daten für den Druck des Fahrtenbuchs eines Zeitraums mit Summen und Hinweisen.</summary>
public sealed record FahrtenbuchDruck(
    AbsenderDaten Absender,
    string Fahrzeug,
    string? Fahrzeugart,
    DateOnly Von,
    DateOnly Bis,
    IReadOnlyList<FahrtDruckZeile> Fahrten,
    FahrtenSummen Summen,
    decimal? Satz,
    decimal? Pauschale,
    IReadOnlyList<string> Hinweise,
    bool IstEigenbeleg);
