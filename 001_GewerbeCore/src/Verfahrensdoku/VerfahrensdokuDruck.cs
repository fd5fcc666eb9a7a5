namespace Gewerbe.Core.Verfahrensdoku;

/// <summary>
///     Ein Abschnitt innerhalb eines Kapitels: Überschrift + Absätze.
/// </summary>
public sealed record DokuAbschnitt(string Ueberschrift, IReadOnlyList<string> Absaetze);

/// <summary>
///     Ein Hauptkapitel mit allen Unterabschnitten.
/// </summary>
public sealed record DokuKapitel(string Titel, IReadOnlyList<DokuAbschnitt> Abschnitte);

/// <summary>
///     Das in Prosa gegossene Verfahrensdokumentations-Dokument,
///     bereit zur Ausgabe. Gliederung: Deckblatt und Kapitel.
/// </summary>
public sealed record VerfahrensdokuDruck(
    string Unternehmen,
    IReadOnlyList<string> UnternehmenZeilen,
    IReadOnlyList<(string Bezeichnung, string Wert)> Deckblatt,
    IReadOnlyList<DokuKapitel> Kapitel,
    string Version,
    DateOnly Datum,
    string Verantwortlich);
