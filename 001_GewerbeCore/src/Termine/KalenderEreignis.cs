/*
 * Holds one calendar event; only Uid, Titel and Datum are required.
 */
namespace Gewerbe.Core.Termine;

/// <summary>
/// Blockiert defaults to true unless a caller passes false.
/// </summary>
public sealed record KalenderEreignis(string Uid, string Titel, DateOnly Datum,
    TimeOnly? Von = null, DateOnly? BisDatum = null, TimeOnly? Bis = null,
    string? Beschreibung = null, string? Ort = null, string? Kategorie = null,
    string? Regel = null, IReadOnlyList<DateOnly>? Ausnahmen = null,
    bool Blockiert = true, int? ErinnerungMinuten = null);
