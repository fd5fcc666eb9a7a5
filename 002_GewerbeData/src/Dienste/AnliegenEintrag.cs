using Gewerbe.Core.Kundenanliegen;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Ein Anliegen in der Listendarstellung — mit dem Kundennamen und einigen Kennzahlen, damit
/// die Liste nicht je Zeile einen eigenen Abruf braucht.
/// </summary>
public sealed record AnliegenListenEintrag(
    Guid Id,
    string Nummer,
    Guid KundeId,
    string Kunde,
    string Titel,
    Kanal Kanal,
    Prioritaet Prioritaet,
    AnliegenStatus Status,
    DateOnly EingangAm,
    DateOnly? Wunschtermin,
    DateOnly? Wiedervorlage,
    decimal Stunden,
    int Belege);

/// <summary>Eine Verknüpfung des Anliegens in die übrige Sachwelt — ein Angebot, ein Projekt, ein Dokument.</summary>
public sealed record AnliegenVerknuepfung(
    string Art,
    Guid Id,
    string Text,
    string Status);

/// <summary>
/// Ein Anliegen in der Detailansicht — das Anliegen selbst, dazu seine Verknüpfungen in die
/// übrige Sachwelt und die Dateien, die ihm zugeordnet sind.
/// </summary>
public sealed record AnliegenDetails(
    Anliegen Anliegen,
    IReadOnlyList<AnliegenVerknuepfung> Verknuepfungen,
    IReadOnlyList<string> Dateien);
