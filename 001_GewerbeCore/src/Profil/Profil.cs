/*
 * Declares plain enums for setup steps, kind of activity and legal form.
 */
namespace Gewerbe.Core.Profil;

/// <summary>
/// Values default to 0 through 5 in declared order.
/// </summary>
public enum Einrichtungsschritt { UeberSie, AnschriftSteuer, BezahltWerden, IhreRechnung, SicherAufbewahren, LosGehts }

/// <summary>Art der Tätigkeit.</summary>
public enum Taetigkeitsart { Gewerbe, Freiberuflich }

/// <summary>Rechtsform.</summary>
public enum Rechtsform { Einzelunternehmen, Freiberufler, EingetragenerKaufmann, GbR, UG, GmbH }
