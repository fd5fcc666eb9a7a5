using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Fahrten;

/// <summary>Die änderbaren Felder einer Fahrt (Eingabe im Dialog).</summary>
public sealed record FahrtDaten(
    Guid FahrzeugId, DateOnly Datum, FahrtArt Art,
    string Start, string Ziel, string Zweck,
    Guid? KundeId, decimal? KmStart, decimal? KmEnde, decimal Kilometer, string? Notiz);
