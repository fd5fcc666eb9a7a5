namespace Gewerbe.Core.Protokoll;

/// <summary>
/// Der letzte geschriebene Eintrag einer Protokollkette – das, was außerhalb der Datenbank liegen
/// muss, wenn eine Kürzung der Kette auffallen soll.
/// </summary>
public sealed record Kettenanker(int Anzahl, long LetzteId, string LetzterHash, DateTime Zeitpunkt);
