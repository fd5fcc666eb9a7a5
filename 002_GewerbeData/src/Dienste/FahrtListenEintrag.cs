using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Fahrten;

using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Eine Fahrt in der Liste: Strecke, Kunde und Stand. Hält Kopf und Kundenname zusammen, damit
/// die Liste aus einer Abfrage kommt und jede Zeile die Spalten zeigen kann, nach denen
/// sortiert wurde.
/// </summary>
/// <param name="Kilometer">Die Fahrt, so wie sie in die Pauschale einfließt.</param>
public sealed record FahrtListenEintrag(
    Guid Id,
    Guid FahrzeugId,
    DateOnly Datum,
    FahrtArt Art,
    string Start,
    string Ziel,
    string Zweck,
    Guid? KundeId,
    string Kunde,
    decimal? KmStart,
    decimal? KmEnde,
    decimal Kilometer,
    bool Festgeschrieben,
    bool Gebucht,
    bool AusArbeit);
