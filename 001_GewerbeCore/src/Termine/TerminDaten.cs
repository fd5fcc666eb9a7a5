using System;

using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Termine;

/// <summary>
/// Ein Termin oder eine Fälligkeit im Kalender: persönlich, Steuern/Behörden, Kleingewerbe,
/// Aushilfe oder eine Frist an einer geloggten Sache. Optional mit Uhrzeit, Endzeitpunkt
/// (mehrtägig), Ort und Wiederholung.
/// </summary>
public sealed record TerminDaten(
    DateOnly Datum,
    TimeOnly? Uhrzeit,
    string Titel,
    string? Notiz,
    TerminArt Art,
    Guid? KundeId,
    Guid? AnliegenId,
    TimeOnly? BisUhrzeit = null,
    DateOnly? BisDatum = null,
    string? Ort = null,
    Wiederholung? Wiederholung = null)
{
    /// <summary>
    /// Bereinigt die Eingabe: leere Notiz und leeren Ort auf null, Text getrimmt, Endzeit ohne
    /// Startzeit entfernt und ein Endzeitpunkt am selben Tag auf null gesetzt.
    /// </summary>
    public TerminDaten Normalisiert() =>
        this with
        {
            Titel = Titel.Trim(),
            Notiz = string.IsNullOrWhiteSpace(Notiz) ? null : Notiz.Trim(),
            Ort = string.IsNullOrWhiteSpace(Ort) ? null : Ort.Trim(),
            BisDatum = BisDatum == Datum ? null : BisDatum,
            BisUhrzeit = Uhrzeit != null ? BisUhrzeit : null,
        };
}
