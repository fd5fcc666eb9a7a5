using Gewerbe.Core.Belege;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Zeile der Wiederholungs-Seite.
/// </summary>
public sealed record VorlageListenEintrag(
    Guid Id,
    Guid KundeId,
    string Kunde,
    string Bezeichnung,
    Intervall Intervall,
    DateOnly NaechstesDatum,
    DateOnly? Ende,
    bool Aktiv,
    bool Beendet,
    decimal SummeNetto,
    decimal Jahreswert,
    int AnzahlErzeugt,
    DateOnly? LetzteErzeugung,
    bool Faellig);
