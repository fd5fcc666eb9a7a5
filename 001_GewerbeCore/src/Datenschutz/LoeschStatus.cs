namespace Gewerbe.Core.Datenschutz;

/// <summary>Ergebnis der Löschprüfung eines Kunden.</summary>
public enum LoeschStatus
{
    /// <summary>Es liegen keine Belege vor; der Kunde ist vollständig löschbar.</summary>
    Loeschbar,

    /// <summary>Belege müssen 10 Jahre aufbewahrt werden (§ 147 AO); nur anonymisierbar.</summary>
    Aufbewahrungspflicht,

    /// <summary>Es gibt offene Vorgänge; Löschung blockiert.</summary>
    Aktiv,
}
