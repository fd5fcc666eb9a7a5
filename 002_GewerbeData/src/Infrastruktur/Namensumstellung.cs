/*
 * Carries data left under an earlier program name over to the current one. Ausfuehren runs four
 * steps in turn: the database with its companion files, the backup archives, the log files, and
 * the work folders under the temp directory. Each step starts from whatever old-named files still
 * exist, so anything skipped because it was locked or inaccessible is picked up on a later run. A
 * database already present under the new name is not overwritten; the old one is moved into a
 * time-stamped side folder. A failed rollback of a half-done database rename is the only case that
 * escalates to an exception.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Aktualisierung;
using Microsoft.Data.Sqlite;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Die Fortschreibung vom Vorläufer: schließt den alten Bestand (Datenbank, Sicherungen, Protokolle,
/// Arbeitsordner unter Temp) an den neuen Programmnamen an.<br/>
/// <b>Was hier nicht umgestellt werden kann, bleibt liegen</b> und wird beim nächsten Start erneut versucht;
/// im Weg liegende Dateien werden nicht gelöscht, sondern in einen eigenen Ordner beiseitegelegt.
/// </summary>
public static partial class Namensumstellung
{
    /// <summary>Der Präfix des Ordners unter der Basis, in den im Weg liegende Datenbankdateien beiseitegelegt werden.</summary>
    public const string BeiseitePraefix = "_vor-umbenennung_";

    /// <summary>Der neue Dateipräfix der Sicherungen (früher <see cref="FruehererSicherungPraefix"/>).</summary>
    public const string SicherungPraefix = "josta_";

    /// <summary>Der ersetzte Dateipräfix der Sicherungen.</summary>
    public const string FruehererSicherungPraefix = "gewerbe_";

    /// <summary>Der ersetzte Dateipräfix der Protokolle im Logs-Ordner.</summary>
    private const string FruehererProtokollPraefix = "gewerbe-";

    /// <summary>Der heutige Dateipräfix der Protokolle.</summary>
    public const string ProtokollPraefix = "josta-";

    /// <summary>Der Arbeitsordner unter Temp aus dem früheren Programmnamen.</summary>
    private const string FruehererTempOrdner = "Gewerbe";

    /// <summary>
    /// Ob die Umstellung laufen darf: ohne Installation immer, sonst nur, solange der Programmstand nicht als
    /// Probe markiert ist.
    /// </summary>
    public static bool Erlaubt(Core.Aktualisierung.Installation? installation)
    {
        // Without installation data the migration is allowed.
        if (installation is null)
            return true;
        // A null program state also allows it, so only a state marked as Probe blocks the
        // migration.
        var stand = Programmstand.Lesen(installation.StandPfad);
        return stand is null || !stand.Probe;
    }

    /// <param name="windowsTemp">Der Temp-Ordner, unter dem der frühere Arbeitsordner liegt;
    /// <see langword="null"/> = der Systempfad.</param>
    public static Ergebnis Ausfuehren(Datenpfade pfade, string? windowsTemp = null)
    {
        // The database step calls DatenbankNeuBestimmen in a finally block, so pfade refers to the
        // file that really exists once this returns. The steps that follow do not read the
        // database.
        var (datenbank, beiseite, fehler) = DatenbankUmbenennen(pfade);
        var sicherungen = SicherungenUmbenennen(pfade.Backups);
        var protokolle = ProtokolleUmbenennen(pfade.Logs);
        // A null argument means the system temp path.
        var temp = WindowsTempAufraeumen(windowsTemp ?? Path.GetTempPath());
        return new Ergebnis(datenbank, sicherungen, protokolle, temp, beiseite, fehler);
    }

    /// <summary>
    /// Die Datenbank aus dem früheren Programm samt ihren Begleitdateien unter den neuen Namen. Liegt unter dem
    /// neuen Namen schon eine Datenbank, wird die alte beiseitegelegt statt umbenannt.
    /// </summary>
    private static (bool Datenbank, string? Beiseite, string? Fehler) DatenbankUmbenennen(Datenpfade pfade)
    {
        var alt = Path.Combine(pfade.Basis, "gewerbe.db");
        var neu = Path.Combine(pfade.Basis, "josta.db");
        string? beiseite = null;
        // The side folder is created lazily and at most once per call. Its name uses the local
        // time to the second. The first move that needs it creates it, and later moves in the same
        // call reuse it.
        string BeiseiteOrdner()
        {
            beiseite ??= Path.Combine(pfade.Basis, BeiseitePraefix + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(beiseite);
            return beiseite;
        }
        try
        {
            // With no old file there is nothing to do. The finally block still runs.
            if (!File.Exists(alt))
                return (false, null, null);
            // Unter dem neuen Namen liegt schon eine Datenbank: die alte samt Begleitern beiseitelegen.
            if (File.Exists(neu))
            {
                try
                {
                    // Prepend("") adds the main database file itself to the companion suffixes, so
                    // it is moved together with them.
                    foreach (var begleiter in Datenpfade.DatenbankBegleiter.Prepend(""))
                        if (File.Exists(alt + begleiter))
                            Verschiebe(alt + begleiter, Path.Combine(BeiseiteOrdner(), "gewerbe.db" + begleiter));
                    // Datenbank stays false because nothing was renamed. Only the side folder is
                    // reported. If a move fails partway, the files moved so far stay in the side
                    // folder, and the error text says so.
                    return (false, beiseite, null);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    return (false, beiseite, $"Die zweite Datenbank gewerbe.db ließ sich nicht beiseitelegen ({e.Message}).");
                }
            }
            // Erst die Begleitdateien, dann die Datenbank: was zwischendrin scheitert, wird rückgängig gemacht,
            // und die Umbenennung steht beim nächsten Start erneut an.
            var verschoben = new List<(string Alt, string Neu)>();
            try
            {
                foreach (var begleiter in Datenpfade.DatenbankBegleiter)
                    if (File.Exists(alt + begleiter))
                    {
                        // A companion that already carries the new name is moved aside first,
                        // because File.Move without overwrite would fail on it.
                        if (File.Exists(neu + begleiter))
                            Verschiebe(neu + begleiter, Path.Combine(BeiseiteOrdner(), "josta.db" + begleiter));
                        Verschiebe(alt + begleiter, neu + begleiter);
                        // Each completed companion move is recorded so that a later failure can
                        // undo the moves in reverse order.
                        verschoben.Add((alt + begleiter, neu + begleiter));
                    }
                // The main file moves last. If it fails, the companions go back to the old name
                // and the old set stays whole for the next run.
                Verschiebe(alt, neu);
                return (true, beiseite, null);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // If a move back fails, the files would stay split across both names. The method
                // then throws instead of returning an error text.
                foreach (var (altPfad, neuPfad) in verschoben.AsEnumerable().Reverse())
                    try { Verschiebe(neuPfad, altPfad); }
                    catch (Exception rollback) when (rollback is IOException or UnauthorizedAccessException) { throw new GeschaeftsregelException("Die Datenbank ließ sich nicht von gewerbe.db in josta.db umbenennen – eine Datei ist gesperrt (z. B. vom Virenscanner oder einer Synchronisierung). Bitte Josta in einer Minute erneut starten; dabei wird die Umbenennung abgeschlossen. Es gehen keine Daten verloren.", rollback); }
                // The Fehler text goes into Ergebnis; the rename is tried again on the next run.
                return (false, beiseite, $"Die Datenbank ließ sich noch nicht in josta.db umbenennen ({e.Message}) – beim nächsten Start erneut.");
            }
        }
        finally
        {
            // This runs on every path, including the early returns and the rollback exception.
            pfade.DatenbankNeuBestimmen(); // den Dateinamen, der tatsächlich gilt
        }
    }

    private static void Verschiebe(string von, string nach)
    {
        // Kurz gesperrte Dateien (Virenscanner, Synchronisierung, geöffnete Datenbank): einige Male kurz warten,
        // ehe der Vorgang aufgegeben wird.
        for (var versuch = 1; ; versuch++)
            try
            {
                // Only an IOException is retried, and only while the source still exists and the
                // target is still free. An occupied target or a vanished source rethrows at once.
                // Attempts 1 to 4 each wait 200 ms, so at most 800 ms pass; a failure on attempt 5
                // propagates.
                File.Move(von, nach);
                return;
            }
            catch (IOException) when (versuch < 5 && File.Exists(von) && !File.Exists(nach))
            {
                Thread.Sleep(200);
            }
    }

    /// <summary>Die Sicherungen: <c>gewerbe_</c> → <c>josta_</c>; schon vorhandene Ziele werden nicht
    /// überschrieben, gesperrte Dateien kommen beim nächsten Mal dran.</summary>
    private static int SicherungenUmbenennen(string ordner)
    {
        if (!Directory.Exists(ordner))
            return 0;
        var anzahl = 0;
        // Only zip archives that start with the old backup prefix are matched.
        foreach (var datei in Directory.GetFiles(ordner, FruehererSicherungPraefix + "*.zip"))
        {
            // The old prefix is cut off and the new one put in front. For example,
            // FruehererSicherungPraefix + "abc.zip" becomes SicherungPraefix + "abc.zip".
            var ziel = Path.Combine(ordner, SicherungPraefix + Path.GetFileName(datei)[FruehererSicherungPraefix.Length..]);
            // An existing target is kept. The old file stays where it is and is skipped again on
            // the next run.
            if (File.Exists(ziel))
                continue;
            try
            {
                File.Move(datei, ziel);
                // Only moves that succeeded are counted.
                anzahl++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // In Benutzung: kommt das nächste Mal dran.
            }
        }
        return anzahl;
    }

    /// <summary>Die gewerbe-*-Protokolle im Logs-Ordner: gleiche Regel wie bei den Sicherungen; liegt das Ziel
    /// schon vor, wird die alte Datei gelöscht, sobald sie älter als 14 Tage ist.</summary>
    private static int ProtokolleUmbenennen(string ordner)
    {
        if (!Directory.Exists(ordner))
            return 0;
        // The cutoff is computed once in local time and compared with each file's local last-write
        // time.
        var vergangen = DateTime.Now.AddDays(-14);
        var anzahl = 0;
        foreach (var datei in Directory.GetFiles(ordner, FruehererProtokollPraefix + "*.log"))
        {
            var ziel = Path.Combine(ordner, ProtokollPraefix + Path.GetFileName(datei)[FruehererProtokollPraefix.Length..]);
            try
            {
                // A free target gets the rename. If the target exists, the old file is deleted
                // only once it is older than 14 days; until then it stays.
                if (!File.Exists(ziel))
                {
                    File.Move(datei, ziel);
                    anzahl++;
                }
                else if (File.GetLastWriteTime(datei) < vergangen)
                    File.Delete(datei);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return anzahl;
    }

    /// <summary>
    /// Der Arbeitsordner unter Temp aus dem früheren Programmnamen: entfernt werden nur die Unterordner, die dem
    /// Muster der eigenen Arbeitsordner entsprechen, schreibgeschützte Dateien darin eingeschlossen.
    /// </summary>
    private static int WindowsTempAufraeumen(string windowsTemp)
    {
        // Only the work folder with the earlier name under the given temp path is looked at.
        var ordner = Path.Combine(windowsTemp, FruehererTempOrdner);
        if (!Directory.Exists(ordner))
            return 0;
        var anzahl = 0;
        // The outer try covers the listing and the removal of the parent folder once it is empty.
        // A failure there still returns the count reached so far.
        try
        {
            // Nur die eigenen Arbeitsordner – Fremdes wird nicht angerührt.
            foreach (var arbeitsordner in Directory.GetDirectories(ordner).Where(d => ArbeitsordnerRegex().IsMatch(Path.GetFileName(d))))
                try
                {
                    // A folder that fails to delete is left in place, and the loop goes on with
                    // the next matching folder.
                    foreach (var datei in Directory.EnumerateFiles(arbeitsordner, "*", SearchOption.AllDirectories))
                        File.SetAttributes(datei, FileAttributes.Normal);  // schreibgeschützte Reste ließen sich sonst nicht löschen
                    Directory.Delete(arbeitsordner, true);
                    anzahl++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // beim nächsten Start
                }
            // Bleibt der Ordner leer, wird er mit entfernt.
            if (!Directory.EnumerateFileSystemEntries(ordner).Any())
                Directory.Delete(ordner);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return anzahl;
    }

    // nur die beiden Muster der eigenen Arbeitsordner – ein fremder Ordner wird nicht angerührt.
    [GeneratedRegex(@"^(stapel|zugferd)-[0-9a-f]{32}$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ArbeitsordnerRegex();

    /// <summary>Die Zählbilanz der Fortschreibung – fürs Startprotokoll.</summary>
    public sealed record Ergebnis(bool Datenbank, int Sicherungen, int Protokolle, int Temporaer, string? BeiseiteGelegt, string? Fehler = null)
    {
        /// <summary>Ob es überhaupt etwas zu melden gibt.</summary>
        public bool Etwas => Datenbank || Sicherungen > 0 || Protokolle > 0 || Temporaer > 0 || BeiseiteGelegt is not null;
    }
}
