/*
 * Five named actions, numbered 0 to 4 in declaration order.
 */
namespace Gewerbe.App.Fenster;

public enum TerminAktion
{
    Speichern,
    Erledigt,
    Loeschen,
    Vertrag,
    Kalender
}
