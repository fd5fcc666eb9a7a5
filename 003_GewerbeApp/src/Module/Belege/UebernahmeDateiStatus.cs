/*
 * Defines five file states, valued 0 to 4 in declaration order.
 */
namespace Gewerbe.App.Module.Belege;

public enum UebernahmeDateiStatus { Wartet, Erkannt, Unvollstaendig, Uebernommen, Fehler }
