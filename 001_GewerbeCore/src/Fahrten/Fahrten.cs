/*
 * Trip purpose and vehicle kind; both enums number their members from 0 in declared order.
 */
namespace Gewerbe.Core.Fahrten;

/// <summary>Art einer Fahrt — bestimmt die steuerliche Behandlung.</summary>
public enum FahrtArt
{
    Geschaeftlich,
    WohnungBetrieb,
    Privat,
}

/// <summary>Art des für Fahrten verwendeten Fahrzeugs.</summary>
public enum FahrzeugArt
{
    Privatfahrzeug,
    Betriebsfahrzeug,
}
