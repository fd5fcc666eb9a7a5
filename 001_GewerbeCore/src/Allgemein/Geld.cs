/*
 * Commercial rounding to cents and the German formatting of amounts, quantities, percentages and
 * dates, with De as the shared de-DE culture. Core, Data, Documents and App call these extension
 * methods wherever a value is shown, printed or exported.
 */
using System.Globalization;

namespace Gewerbe.Core.Allgemein;

/// <summary>Rundung und deutsche Darstellung von Beträgen, Mengen, Prozentsätzen und Daten.</summary>
public static class Geld
{
    /// <summary>Die deutsche Kultur, in der alle Beträge und Daten geschrieben und gelesen werden.</summary>
    public static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Kaufmännisch auf Cent gerundet (0,005 wird aufgerundet).</summary>
    public static decimal Runden(decimal betrag) => Math.Round(betrag, 2, MidpointRounding.AwayFromZero);

    /// <summary>Betrag mit Tausenderpunkt, zwei Nachkommastellen und Euro-Zeichen: 1.234,50 €.</summary>
    public static string Format(this decimal betrag) => FormatOhneWaehrung(betrag) + " €";

    /// <summary>Betrag ohne Währung: 1.234,50.</summary>
    public static string FormatOhneWaehrung(this decimal betrag) => Runden(betrag).ToString("N2", De);

    /// <summary>Menge mit höchstens zwei Nachkommastellen: 1.234,5.</summary>
    public static string FormatMenge(this decimal menge) => menge.ToString("#,0.##", De);

    /// <summary>Prozentsatz: 19 %, 7,5 %.</summary>
    public static string FormatProzent(this decimal satz) => satz.ToString("0.##", De) + " %";

    /// <summary>Datum als TT.MM.JJJJ.</summary>
    public static string FormatDatum(this DateOnly datum) => datum.ToString("dd.MM.yyyy", De);
}
