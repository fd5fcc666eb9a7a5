/*
 * Derives the licence state for a day from an optional licence, the test start and today. It
 * returns a Lizenzlage with the relevant end date and the days left including today. The constants
 * fix the trial, grace and warning lengths.
 */
using System;

namespace Gewerbe.Core.Lizenzierung;

/// <summary>
/// Die Lizenz- und Testzustaende (reine Logik, leicht zu testen): die 7-Tage-Testversion ab dem Testbeginn,
/// mit Lizenz bis zum 14. Tag nach Ende der Lizenz voller Zugriff (Kulanz), danach Nur-Lesen-Modus
/// (Daten bleiben vollständig sichtbar, exportierbar und druckbar; neu anlegen und ändern ist nur mit
/// gültiger Lizenz möglich).
/// </summary>
public static class Lizenzregeln
{
    public const int Testtage = 7;
    public const int Kulanztage = 14;

    /// <summary>Vorwarnfrist vor dem Ende einer Lizenz.</summary>
    public const int VorwarnungTage = 14;
    public const int HoechstlaufzeitServerTage = 400;

    /// <summary>Hoechstzahl der Datenbestaende je Lizenz.</summary>
    public const int HoechstDatenbestaende = 2;

    public static Lizenzlage Ermittle(Lizenz? lizenz, DateOnly testbeginn, DateOnly heute)
    {
        // The test start counts as day one: a start on 01.03. gives a test end of 07.03.
        DateOnly testEnde = testbeginn.AddDays(Testtage - 1);
        // Math.Min caps the count at 7 if the test start lies after today.
        Lizenzlage? test = heute <= testEnde
            ? new(Lizenzzustand.Test, null, testEnde, Math.Min(Testtage, Rest(testEnde, heute)))
            : null;

        if (lizenz is not null)
        {
            if (lizenz.GueltigBis is not { } lizenzEnde)
                return new Lizenzlage(Lizenzzustand.Lizenziert, lizenz, null, int.MaxValue);
            if (heute <= lizenzEnde)
                return new Lizenzlage(Lizenzzustand.Lizenziert, lizenz, lizenzEnde, Rest(lizenzEnde, heute));
            DateOnly kulanzEnde = lizenzEnde.AddDays(Kulanztage);
            if (heute <= kulanzEnde)
                return new Lizenzlage(Lizenzzustand.Kulanz, lizenz, kulanzEnde, Rest(kulanzEnde, heute));
            // An expired licence still yields the trial state while the test window runs.
            return test ?? new Lizenzlage(Lizenzzustand.Abgelaufen, lizenz, lizenzEnde, 0);
        }

        return test ?? new Lizenzlage(Lizenzzustand.TestAbgelaufen, null, testEnde, 0);
    }

    /// <summary>
    /// Both days count: end 07.03. and today 03.03. give 5, and the end day itself gives 1.
    /// </summary>
    private static int Rest(DateOnly ende, DateOnly heute) => ende.DayNumber - heute.DayNumber + 1;
}
