/*
 * Holds the licence-check state for each data set: trial start, the latest day seen, the confirmed
 * code, and the revocation list as text. Gesperrt parses that text on every read.
 * SperrenUebernehmen merges new entries into the list and writes it back. Sieh moves
 * ZuletztGesehen only forward, so setting the system clock back cannot lower it. Datenbestand
 * hashes the entity Id and keeps the first 16 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Lizenzierung;

/// <summary>
/// Zustand der Lizenzpruefung je Datenbestand: Testbeginn, der neueste gesehene Tag,
/// der bestaetigte Lizenzcode und die Sperrliste.
/// </summary>
public sealed class Lizenzstand : Entitaet
{
    private Lizenzstand() { }

    public Lizenzstand(DateOnly heute, DateOnly? testbeginnInstallation = null)
    {
        // An installation date earlier than today starts the trial on that date; a missing,
        // current or future date starts it today.
        Testbeginn = testbeginnInstallation is { } tb && tb < heute ? tb : heute;
        ZuletztGesehen = heute;
    }

    /// <summary>Beginn der Testphase: der Tag der Installation, sofern er vor heute liegt, sonst heute.</summary>
    public DateOnly Testbeginn { get; private set; }

    /// <summary>Der neueste Tag, den das Geraet gesehen hat (per Systemzeit).</summary>
    public DateOnly ZuletztGesehen { get; private set; }

    /// <summary>Der zuletzt bestaetigte eigene Lizenzcode, sonst null.</summary>
    public string? Code { get; private set; }

    /// <summary>Die Sperrliste: eine Zeile je Eintrag mit dem Seit-Datum (siehe <see cref="Lizenzsperren"/>).</summary>
    public string? Sperren { get; private set; }

    /// <summary>Die gesperrten Lizenznummern mit ihrem Sperr-Tag, wie sie das Geraet zuletzt sah.</summary>
    public IReadOnlyList<Lizenzsperre> Gesperrt => Lizenzsperren.Lese(Sperren);

    /// <summary>
    /// Kennzeichen des Datenbestands, aus seiner Id abgeleitet (nicht umkehrbar): 32 Hexzeichen.
    /// </summary>
    public string Datenbestand => Convert.ToHexStringLower(
        SHA256.HashData(Encoding.ASCII.GetBytes("Josta-Datenbestand\n" + Id.ToString("N")))[..16]);

    /// <summary>Die neue Sperrliste übernehmen: neue Sperren kommen hinzu, der Seit-Stempel einer schon gesperrten
    /// Nummer springt nur nach jünger. Meldet, ob die Liste sich änderte.</summary>
    public bool SperrenUebernehmen(IEnumerable<Lizenzsperre> neu)
    {
        // Works on a copy of the parsed list, so the stored text changes only at the end.
        var bisher = Gesperrt.ToList();
        bool geaendert = false;
        foreach (Lizenzsperre s in neu)
        {
            if (!Lizenzsperren.IstKennzeichen(s.Kennzeichen))
                continue;                                   // ein Fremdkoerper in der Liste sperrt keine Lizenz
            // Entries are matched by mark alone, and the first match is the one compared.
            int vorhanden = bisher.FindIndex(b => b.Kennzeichen == s.Kennzeichen);
            if (vorhanden < 0)
                bisher.Add(s);
            else if (s.Seit > bisher[vorhanden].Seit)
                bisher[vorhanden] = s;                      // die Sperre jünger stempeln, nie sie selbst entschärfen
            else
                continue;
            geaendert = true;
        }
        // Rewriting the text also drops any lines that Lese had skipped.
        if (geaendert)
            Sperren = Lizenzsperren.Text(bisher);
        return geaendert;
    }

    /// <summary>Den gespeicherten Lizenzcode verwerfen.</summary>
    public void CodeEntfernen() => Code = null;

    /// <summary>Den Beobachtungsstempel fortschreiben: nur nach vorn, die Systemzeit ist veraenderbar. Gibt den Stempel danach zurueck.</summary>
    public DateOnly Sieh(DateOnly heute)
    {
        // An earlier date, for example after the clock was set back, leaves the stamp unchanged.
        if (heute > ZuletztGesehen)
            ZuletztGesehen = heute;
        return ZuletztGesehen;
    }

    /// <summary>Eine bestaetigte Lizenz eintragen; ist sie neuer ausgestellt, wird der Stempel mindestens aufs Ausstellungsdatum gezogen.</summary>
    public void Eintragen(string code, Lizenz neu, Lizenz? bisher, DateOnly heute)
    {
        Code = code;
        // The stamp is touched only by a first licence or by one issued later than the previous
        // one. It is then set to the later of today and the issue date.
        if (bisher is null || neu.Ausgestellt > bisher.Ausgestellt)
            ZuletztGesehen = heute > neu.Ausgestellt ? heute : neu.Ausgestellt;
    }
}
