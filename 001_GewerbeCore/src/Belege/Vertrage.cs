/*
 * Quartalsweise converts to 3 and Jaehrlich to 12, usable as month counts directly. PruefSchwere
 * puts Fehler at 0 before Warnung.
 */
namespace Gewerbe.Core.Belege;

/// <summary>
/// Intervall für Wiederkehrende Belege. Der Wert ist zugleich die Anzahl
/// Monate, die seit der letzten Erstellung verstrichen sein müssen.
/// </summary>
public enum Intervall
{
    Monatlich = 1,
    Quartalsweise = 3,
    Halbjaehrlich = 6,
    Jaehrlich = 12,
}

/// <summary>Wie schwer ein Befund wiegt.</summary>
public enum PruefSchwere
{
    Fehler,
    Warnung,
}
