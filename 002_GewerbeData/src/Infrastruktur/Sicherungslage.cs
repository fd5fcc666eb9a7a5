/*
 * Rates the backup state for display purely from times and texts in AppEinstellungen and the
 * passed time. The checks run in a fixed order and the first match wins: a current local failure
 * gives Fehler, no second folder gives Tipp, a current copy failure or no copy yet gives Warnung,
 * a copy older than TageOhneKopie days gives Tipp, and otherwise the rating is Gut.
 */
namespace Gewerbe.Data.Infrastruktur;

/// <summary>Die Lage der Datensicherung für die Anzeige: Stufe, Titel
/// und Hinweistext.</summary>
public sealed record Sicherungslage(Sicherungsstufe Stufe, string Titel, string Text)
{
    /// <summary>Nach wie vielen Tagen ohne Kopie am zweiten Sicherungsort
    /// darauf hingewiesen wird.</summary>
    public const int TageOhneKopie = 30;

    /// <summary>Die Lage nach den Sicherungswerten der Einstellungen –
    /// reine Zeitangaben, ohne Lese- oder Schreibvorgang.</summary>
    public static Sicherungslage Bewerte(AppEinstellungen e, DateTime jetzt)
    {
        // A failure counts as current only if it is not older than the last success; a failure at
        // 10:00 followed by a success at 11:00 is skipped.
        if (e.BackupFehlerZeit is { } ausfall &&
            (e.LetztesBackup is null || ausfall >= e.LetztesBackup))
        {
            return new Sicherungslage(Sicherungsstufe.Fehler,
                "Die letzte Datensicherung ist fehlgeschlagen",
                $"{Zeit(ausfall)}: {e.BackupFehlerText} " + (e.LetztesBackup is { } gut
                    ? $"Die letzte gelungene Sicherung ist vom {Zeit(gut)}."
                    : "Es gibt noch keine gelungene Sicherung."));
        }
        if (string.IsNullOrWhiteSpace(e.ZusatzBackupOrdner))
        {
            return new Sicherungslage(Sicherungsstufe.Tipp,
                "Kein zweiter Sicherungsort",
                "Tipp: Legen Sie unter „Einstellungen“ einen zweiten " +
                "Sicherungsort fest (z. B. USB-Stick, NAS oder OneDrive-" +
                "Ordner) – sonst ist bei Verlust oder Defekt des Rechners " +
                "auch die Sicherung weg.");
        }
        // Built once because both the copy-failure warning and the Gut case reuse this sentence.
        var letzteKopie = e.LetztesZusatzBackup is { } k
            ? "Die letzte Kopie dort ist vom " + Zeit(k) + "."
            : "Dort liegt noch keine Sicherung.";
        if (e.ZusatzBackupFehlerZeit is { } kAusfall &&
            (e.LetztesZusatzBackup is null || kAusfall >= e.LetztesZusatzBackup))
        {
            return new Sicherungslage(Sicherungsstufe.Warnung,
                "Die Sicherung ist nicht am zweiten Sicherungsort angekommen",
                $"{Zeit(kAusfall)}: {e.ZusatzBackupFehlerText} {letzteKopie}");
        }
        if (e.LetztesZusatzBackup is null)
        {
            return new Sicherungslage(Sicherungsstufe.Warnung,
                "Am zweiten Sicherungsort liegt noch keine Sicherung",
                $"Bitte sichern Sie jetzt, damit eine Kopie in " +
                $"„{e.ZusatzBackupOrdner}“ entsteht.");
        }
        // With jetzt at noon on day 40, the limit is noon on day 10; a copy from day 9 gives Tipp,
        // while one from exactly noon on day 10 is not earlier and gives Gut.
        if (e.LetztesZusatzBackup < jetzt.AddDays(-TageOhneKopie))
        {
            return new Sicherungslage(Sicherungsstufe.Tipp,
                "Lange keine Kopie am zweiten Sicherungsort",
                $"Die letzte Sicherung am zweiten Ort ist vom " +
                $"{e.LetztesZusatzBackup:dd.MM.yyyy}. Bitte prüfen Sie, ob der " +
                "Ordner erreichbar ist.");
        }
        return new Sicherungslage(Sicherungsstufe.Gut, "Gesichert", letzteKopie);
    }

    /// <summary>
    /// Used for failure and copy times; the 30-day tip prints only the date.
    /// </summary>
    private static string Zeit(DateTime t) => $"{t:dd.MM.yyyy} um {t:HH:mm} Uhr";
}

/// <summary>Wie gut die Daten gesichert sind, vom besten zum schlechtesten Stand.</summary>
public enum Sicherungsstufe { Gut, Tipp, Warnung, Fehler }
