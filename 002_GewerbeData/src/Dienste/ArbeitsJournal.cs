/*
 * Records carry journal data: a work row whose Betrag is recomputed on every read as Stunden times
 * Stundensatz passed through Geld.Runden, a per-customer summary of unbilled work, and a case
 * choice with a display label. Work rows built without the timer arguments get LaeuftTimer false
 * and TimerStartUtc null.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Ein Eintrag der kundenweiten Sicht auf das Arbeitsjournal.
/// </summary>
public sealed record ArbeitListenEintrag(
    Guid Id,
    Guid KundeId,
    string Kunde,
    Guid? AnliegenId,
    string Anliegen,
    DateOnly Datum,
    TimeOnly? Von,
    TimeOnly? Bis,
    decimal Stunden,
    string Taetigkeit,
    string Beschreibung,
    decimal Stundensatz,
    decimal Kilometer,
    ArbeitStatus Status,
    Guid? RechnungId,
    string Rechnungsnummer,
    bool LaeuftTimer = false,
    DateTime? TimerStartUtc = null)
{
    /// <summary>Stunden mal Stundensatz, gerundet.</summary>
    public decimal Betrag => Geld.Runden(Stunden * Stundensatz);
}

/// <summary>
/// Summe der unabgerechneten Arbeitszeit je Kunde.
/// </summary>
public sealed record UnabgerechnetSumme(
    Guid KundeId,
    string Kunde,
    int Anzahl,
    decimal Stunden,
    decimal Betrag,
    decimal Kilometer,
    DateOnly Aeltester);

/// <summary>Eine Anliegen-Auswahl (Nummer + Titel).</summary>
public sealed record AnliegenAuswahl(Guid Id, string Nummer, string Titel, Guid KundeId)
{
    /// <summary>
    /// Joins number and title with an en dash, so Nummer "A-12" and Titel "Dach" give "A-12 –
    /// Dach".
    /// </summary>
    public string Anzeige => $"{Nummer} – {Titel}";
    /// <summary>
    /// Any text formatting of the record then shows this label instead of the record's default
    /// member listing.
    /// </summary>
    public override string ToString() => Anzeige;
}
