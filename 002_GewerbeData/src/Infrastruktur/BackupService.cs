/*
 * Builds each backup as one ZIP. The live SQLite database is copied through the backup API into a
 * temporary file and zipped with the settings, the key file, the Archiv, Dokumente and Vorlagen
 * folders and a JSON manifest that holds the audit chain anchor. The archive is then moved from a
 * .tmp name into place, and rotation follows. Copies to other targets go into a per-data-store
 * subfolder through a temporary file that is verified before it gets its final name. Restoring
 * takes two calls: WiederherstellungVormerken stages the ZIP, and
 * FuehreVorgemerkteWiederherstellungAus, run before the database is opened, extracts it, checks
 * it, moves the current state aside and inserts the backup, undoing the moves on failure.
 */
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Protokoll;
using Microsoft.Data.Sqlite;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Josta-Datensicherung als ein einziges ZIP. Sie enthält die Datenbank
/// (konsistent per Sicherungs-API kopiert), Einstellungen, den Dokumentenordner,
/// das Archiv, die Vorlagen und ein Manifest mit dem Verkettungsanker der
/// enthaltenen Datenbank.
///
/// Ist die Datenbank verschlüsselt, wandert sie verschlüsselt in die Sicherung,
/// zusammen mit der Schlüsseldatei.
/// </summary>
public sealed class BackupService
{
    /// <summary>Dateianfänge der Sicherungen – der heutige und der frühere Name.</summary>
    private static readonly string[] Praefixe = ["josta_", "gewerbe_"];
    /// <summary>
    /// New backups take this prefix; listing, deletion and rotation also accept the other entry of
    /// Praefixe.
    /// </summary>
    private const string Praefix = "josta_";
    /// <summary>
    /// This is the timestamp part of file names, at second resolution. Info parses it back with the
    /// same format, so after a change older names fall back to the file's last write time.
    /// </summary>
    private const string Zeitformat = "yyyy-MM-dd_HHmmss";
    /// <summary>Anfang des Sicherungsordners, den jeder Datenbestand selbst bekommt.</summary>
    public const string BestandsordnerPraefix = "Josta-";
    /// <summary>Erklärung im Sicherungsordner, damit niemand darin aufräumt.</summary>
    public const string BestandsInfoDatei = "Josta-Datenbestand.txt";
    /// <summary>Anfang der Zwischendateien beim Kopieren in ein anderes Ziel.</summary>
    private const string KopiePraefix = "~josta-kopie-";
    /// <summary>
    /// Merker im Datenordner: Beim Einsetzen der vorgemerkten Wiederherstellung soll die vorhandene
    /// Verschlüsselung beibehalten werden.
    /// </summary>
    public const string MarkerVerschluesselungBeibehalten = "wiederherstellung.verschluesselt-bleiben";
    /// <summary>Endung für vorgemerkte Sicherungen, deren Wiederherstellung gescheitert ist.</summary>
    public const string EndungFehlgeschlagen = ".fehlgeschlagen";

    // Dateien, die eine Sicherung beim Wiederherstellen in den Datenordner mitbringt.
    private static readonly string[] SicherungsDateien = ["einstellungen.json", "schluessel.json"];

    /// <summary>
    /// These are the folder names a backup can bring back. Restore moves each one into the data
    /// folder, and the clean-up checks them for unencrypted files.
    /// </summary>
    private static readonly string[] SicherungsOrdner = ["Archiv", "Dokumente", "Vorlagen"];

    private readonly Datenpfade _pfade;
    /// <summary>Der laufende Schlüssel – <c>null</c> ohne Verschlüsselung.</summary>
    private readonly Tresor? _tresor;

    /// <summary>
    /// Without a Tresor, backing up an encrypted database throws, and restore never treats the
    /// existing data as protected.
    /// </summary>
    public BackupService(Datenpfade pfade, Tresor? tresor = null)
    {
        _pfade = pfade;
        _tresor = tresor;
    }

    /// <summary>Legt eine Datensicherung an und gibt ihren vollen Dateinamen zurück.</summary>
    public string Erstellen(string anlass)
    {
        // One timestamp serves the file name, the manifest and the anchor, so all three agree.
        var jetzt = DateTime.Now;
        // For example, the occasion "Vor Update!" becomes "vor-update-": Bereinige keeps only
        // letters, digits and hyphens. Underscores become hyphens too, which keeps the name
        // splittable by Info.
        var dateiname = $"{Praefix}{jetzt.ToString(Zeitformat, CultureInfo.InvariantCulture)}_{Bereinige(anlass)}.zip";
        var ziel = Path.Combine(_pfade.Backups, dateiname);
        // The archive is written under a .tmp name next to the target, so an unfinished ZIP never
        // matches the *.zip patterns that listing and rotation use.
        var arbeit = ziel + ".tmp";
        var temp = Path.Combine(_pfade.Basis, "Temp");
        Directory.CreateDirectory(temp);
        // A fresh GUID name keeps parallel runs from sharing one copy file.
        var kopie = Path.Combine(temp, $"sicherung-{Guid.NewGuid():N}.db");

        // Whatever happens, the finally block removes the database copy, its journal and the
        // unfinished archive.
        try
        {
            // War die Datenbank verschlüsselt, wandert sie verschlüsselt in die Sicherung –
            // und der Schlüssel, der sie öffnet, daneben.
            string? passwort = Umschluesselung.IstDatenbankVerschluesselt(_pfade.Datenbank)
                ? _tresor?.DatenbankPasswort ?? throw new InvalidOperationException("Die Datenbank ist verschlüsselt, aber nicht entsperrt.")
                : null;

            // Stays null when there is no database file or no audit table, and the manifest then
            // stores null.
            Kettenanker? anker = null;

            // Die aktuelle Datenbank per Sicherungs-API kopieren: konsistent,
            // auch wenn gerade eine Buchung läuft.
            if (File.Exists(_pfade.Datenbank))
            {
                // Both connections get the same password, so the copy is encrypted exactly when
                // the source is.
                using (var quelle = Datenbank.OeffneOhnePool(_pfade.Datenbank, passwort))
                using (var ziele = Datenbank.OeffneOhnePool(kopie, passwort))
                {
                    // The SQLite online backup copies a consistent snapshot even while other
                    // connections write.
                    quelle.BackupDatabase(ziele);
                    // Reading the anchor through the target connection records the state that
                    // actually landed in the copy, not a later state of the live file.
                    anker = Anker(ziele, jetzt); // dieselbe Sitzung liest, was per Sicherungs-API hineinkam

                    // Danach die WAL-Datei in die Hauptdatei zurückschreiben.
                    using var wal = quelle.CreateCommand();
                    // TRUNCATE mode writes the WAL pages back into the main file and empties the
                    // -wal file.
                    wal.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    wal.ExecuteNonQuery();
                }
            }

            using (var zip = ZipFile.Open(arbeit, ZipArchiveMode.Create))
            {
                // Without a database file no entry is added, and such a ZIP is later rejected by
                // PruefeKopie and by staging, because DatenbankEintrag finds nothing.
                if (File.Exists(kopie))
                    zip.CreateEntryFromFile(kopie, "josta.db", CompressionLevel.Optimal);

                if (File.Exists(_pfade.Einstellungen))
                    zip.CreateEntryFromFile(_pfade.Einstellungen, "einstellungen.json");

                // Der Schlüssel wandert mit, damit sich die verschlüsselte Sicherung wieder öffnen lässt.
                var schluessel = Path.Combine(_pfade.Basis, "schluessel.json");
                // The key file is packed only when the database was encrypted, so an unencrypted
                // backup carries no key.
                if (passwort is not null && File.Exists(schluessel))
                    zip.CreateEntryFromFile(schluessel, "schluessel.json");

                // „Temp" und „Log" gehören zu keiner Sicherung.
                foreach (var ordner in new[] { _pfade.Archiv, _pfade.Dokumente, _pfade.Vorlagen })
                    FuegeOrdnerHinzu(zip, ordner);

                // This is an anonymous object, so its property names become the JSON keys;
                // LetzterAnker later reads the Protokoll key back.
                var manifest = new
                {
                    Programm = "Josta",
                    Version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?",
                    Zeitpunkt = jetzt,
                    Anlass = anlass,
                    Verschluesselt = passwort is not null,
                    Protokoll = anker,
                };
                // The entry stream is disposed before the archive, at the end of this block, which
                // flushes the manifest into the ZIP.
                using var manifestStrom = zip.CreateEntry("manifest.json").Open();
                JsonSerializer.Serialize(manifestStrom, manifest, new JsonSerializerOptions { WriteIndented = true });
            }

            // This is checked only after the archive is written. FreierName then appends -2, -3
            // and so on until a name is free.
            if (File.Exists(ziel)) // gleicher Sekundenwert + Anlass: zwei Sicherungen innerhalb einer Sekunde
                ziel = FreierName(_pfade.Backups, dateiname);

            // The rename happens only after the ZIP is closed, so the final name belongs to a
            // complete archive.
            File.Move(arbeit, ziel);
            // Rotation follows every successful backup and may delete older backups in the same
            // folder.
            Rotieren(_pfade.Backups);
            return ziel;
        }
        finally
        {
            // The -journal file is removed too, in case SQLite left a rollback journal beside the
            // copy.
            TryDelete(kopie);
            TryDelete(kopie + "-journal");
            TryDelete(arbeit);
        }
    }

    /// <summary>
    /// Der Datenbestands-spezifische Unterordner eines Ziels. Liegt der Ziel-Pfad schon in so einem Ordner (also ist er aus einer früheren Auswahl), wird er unverändert genommen.
    /// </summary>
    public static string Bestandsordner(string zielordner, string kennung)
    {
        // The path is made absolute and stripped of a trailing separator, so a path with or
        // without a final slash gives the same folder name for the check below.
        var ziel = Path.TrimEndingDirectorySeparator(Path.GetFullPath(zielordner));
        var bestandsname = BestandsordnerPraefix + kennung;
        // Example with kennung abc: a target already named BestandsordnerPraefix plus abc is
        // returned as is; a target .../Backup yields .../Backup/ plus that name. The comparison
        // ignores case.
        return string.Equals(Path.GetFileName(ziel), bestandsname, StringComparison.OrdinalIgnoreCase)
            ? ziel
            : Path.Combine(ziel, bestandsname);
    }

    /// <summary>
    /// Kopiert eine fertige Sicherung in den Datenbestands-eigenen Unterordner eines anderen Ziels (z.&#160;B. ein Netzlaufwerk, die Cloud), prüft die Kopie, legt eine Bestandsinfo hinein und räumt ihn nach demselben Schema auf. Gibt den Pfad der Kopie zurück.
    /// </summary>
    public string KopiereNach(string backupPfad, string zielordner, string kennung)
    {
        var ordner = Bestandsordner(zielordner, kennung);
        Directory.CreateDirectory(ordner);
        // Leftover temporaries older than a day are cleared first; younger ones are left alone.
        AlteZwischenstaendeLoeschen(ordner);
        var name = Path.GetFileName(backupPfad);
        var ziel = Path.Combine(ordner, name);

        if (File.Exists(ziel))
        {
            // A file with the same name and byte-identical content counts as already copied, so
            // only the info file and rotation are refreshed.
            if (Inhaltsgleich(backupPfad, ziel))
            {
                BestandsinfoSchreiben(ordner, kennung);
                Rotieren(ordner);
                return ziel; // dieselbe Sicherung ist schon da – kein zweites Exemplar.
            }
            // Same name but different content: the copy gets a numbered name instead of
            // overwriting.
            ziel = FreierName(ordner, name);
        }

        // Erst kopieren, prüfen, dann erst unter dem richtigen Namen bereitstellen!
        // Ein unvollständiges .zip unter dem richtigen Namen könnte die Aufräumroutine
        // als „Sicherung" behandeln und andere, gute Sicherungen darunter löschen.
        var zwischen = Path.Combine(ordner, $"{KopiePraefix}{Guid.NewGuid():N}.tmp");
        try
        {
            // File.Copy without overwrite throws if the temporary name already exists; the GUID in
            // the name avoids that.
            File.Copy(backupPfad, zwischen);
            // On a mismatch PruefeKopie throws, the finally removes the temporary file, and
            // nothing appears under a .zip name.
            PruefeKopie(backupPfad, zwischen);
            try
            {
                // If the target appeared in the meantime, a fresh numbered name is tried once; a
                // second clash propagates.
                File.Move(zwischen, ziel);
            }
            catch (IOException) when (File.Exists(ziel))
            {
                ziel = FreierName(ordner, name);
                File.Move(zwischen, ziel);
            }
        }
        finally
        {
            // After a successful Move the temporary file no longer exists, so this deletes
            // something only after a failure.
            TryDelete(zwischen);
        }

        BestandsinfoSchreiben(ordner, kennung);
        Rotieren(ordner);
        return ziel;
    }

    /// <summary>
    /// Prüft, ob Josta in den Datenbestands-eigenen Unterordner eines Ziels schreiben darf (legt ihn dabei an) – nach demselben Schema wie eine Sicherung.
    /// </summary>
    public static void PruefeZiel(string zielordner, string kennung)
    {
        // An empty string means no probe file was named yet, which the finally checks before
        // deleting.
        var probe = "";
        try
        {
            var ordner = Bestandsordner(zielordner, kennung);
            Directory.CreateDirectory(ordner);
            probe = Path.Combine(ordner, $"{KopiePraefix}probe-{Guid.NewGuid():N}.tmp");
            // Random bytes mean a matching read-back shows the write reached the target, not that
            // an older file happened to match.
            var daten = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(probe, daten);
            if (!File.ReadAllBytes(probe).AsSpan().SequenceEqual(daten))
                throw new IOException("Die Probedatei ließ sich nicht unverändert lesen.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Fehlende Rechte, nicht eingelegter Datenträger, ungültiger Pfad – nur diese Fehler, nicht jeden.
            throw new GeschaeftsregelException(
                $"In „{zielordner}“ kann Josta nicht sichern: {Sicherungslauf.Grund(ex)}", ex);
        }
        finally
        {
            if (probe.Length > 0) TryDelete(probe);
        }
    }

    /// <summary>Gleich groß, dieselben Einträge und eine Datenbank darin.</summary>
    private static void PruefeKopie(string original, string kopie)
    {
        // The cheap size check runs first, so a short copy fails here without opening either ZIP.
        if (new FileInfo(original).Length != new FileInfo(kopie).Length)
            throw new IOException("Die Kopie ist unvollständig (andere Dateigröße).");
        try
        {
            using var a = ZipFile.OpenRead(original);
            using var b = ZipFile.OpenRead(kopie);
            // Entries are compared in order by name, uncompressed length and CRC-32 from the
            // central directory, without decompressing any data.
            var ea = a.Entries.Select(e => (e.FullName, e.Length, e.Crc32)).ToList();
            var eb = b.Entries.Select(e => (e.FullName, e.Length, e.Crc32)).ToList();
            // Even a matching copy fails if it holds no database entry, so a ZIP without a
            // database never gets a final name.
            if (!ea.SequenceEqual(eb) || DatenbankEintrag(b) is null)
                throw new IOException("Die Kopie weicht vom Original ab.");
        }
        catch (InvalidDataException ex)
        {
            // Corrupt archives are rethrown as IOException, so callers handle a single exception
            // type.
            throw new IOException("Die Kopie ist beschädigt.", ex);
        }
    }

    /// <summary>Gleiche Größe <strong>und</strong> gleicher SHA-256 heißt „dieselbe Sicherung".</summary>
    private static bool Inhaltsgleich(string a, string b)
    {
        // Differing sizes decide without hashing; equal sizes need a full SHA-256 of both files.
        if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
        using var fa = File.OpenRead(a);
        using var fb = File.OpenRead(b);
        return SHA256.HashData(fa).AsSpan().SequenceEqual(SHA256.HashData(fb));
    }

    /// <summary>„Datei-2.zip", wenn der Name schon vergeben ist.</summary>
    private static string FreierName(string ordner, string name)
    {
        // Example: for josta_X.zip with josta_X-2.zip already present, the result is
        // josta_X-3.zip. The extension is always .zip, and the loop has no upper bound.
        var basis = Path.GetFileNameWithoutExtension(name);
        for (var i = 2; ; i++)
        {
            var kandidat = Path.Combine(ordner, $"{basis}-{i}.zip");
            if (!File.Exists(kandidat)) return kandidat;
        }
    }

    /// <summary>Löscht Zwischenstände eines abgebrochenen Kopierens (nur die von Josta benannten, älter als einen Tag).</summary>
    private static void AlteZwischenstaendeLoeschen(string ordner)
    {
        // Only files with the copy prefix and a .tmp ending are touched; the probe files of
        // PruefeZiel match the same pattern.
        foreach (var tmp in Directory.GetFiles(ordner, $"{KopiePraefix}*.tmp"))
            if (File.GetLastWriteTimeUtc(tmp) < DateTime.UtcNow.AddDays(-1))
                TryDelete(tmp);
    }

    /// <summary>
    /// Schreibt die Erklärung in den Sicherungsordner. Fehlschläge verschwinden –
    /// der Ordner ist dann nur ohne Erklärung da, nicht schlechter.
    /// </summary>
    private void BestandsinfoSchreiben(string ordner, string kennung)
    {
        // Only I/O and access errors are swallowed here.
        try
        {
            // The text is rewritten on every copy, so the time and machine name reflect the latest
            // run. The retention figures in it restate Rotieren and need changing together with
            // it.
            File.WriteAllText(Path.Combine(ordner, BestandsInfoDatei),
                $"""
                Josta – Datensicherungen eines Datenbestands

                Kennung:           {kennung}
                Datenordner:       {_pfade.Basis}
                Rechner:           {Environment.MachineName}
                Zuletzt gesichert: {DateTime.Now:dd.MM.yyyy HH:mm} Uhr

                In diesem Ordner legt Josta die Sicherungen genau dieses Datenbestands ab und räumt ältere davon automatisch auf:
                Es bleiben die 3 neuesten und je die letzte der vergangenen 7 Tage, 4 Wochen und 12 Monate.
                Andere Datenbestände sichern in eigene Ordner „{BestandsordnerPraefix}…“. Dateien außerhalb dieses Ordners löscht Josta nie.

                Wiederherstellen: In Josta unter „Einstellungen“ > „Datensicherung“ > „Sicherung aus Datei wiederherstellen…“.
                Verschlüsselte Sicherungen brauchen das Passwort oder den Wiederherstellungsschlüssel von damals.
                """);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Alle Sicherungen absteigend nach Zeitpunkt.</summary>
    public IReadOnlyList<BackupInfo> Liste()
    {
        // A missing backup folder yields an empty list instead of an exception.
        if (!Directory.Exists(_pfade.Backups)) return [];
        return Sicherungen(_pfade.Backups)
            .Select(Info)
            .OrderByDescending(b => b.Zeitpunkt)
            .ToList();
    }

    /// <summary>
    /// Each prefix is searched separately, and Distinct keeps each path only once.
    /// </summary>
    private static IEnumerable<string> Sicherungen(string ordner) =>
        Praefixe.SelectMany(p => Directory.GetFiles(ordner, p + "*.zip")).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the matching prefix, ignoring case, or null when the name starts with neither.
    /// </summary>
    private static string? PraefixVon(string dateiname) =>
        Praefixe.FirstOrDefault(p => dateiname.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Either database entry name is accepted; the first one found wins.
    /// </summary>
    private static ZipArchiveEntry? DatenbankEintrag(ZipArchive zip) =>
        zip.GetEntry("josta.db") ?? zip.GetEntry("gewerbe.db");

    /// <summary>Was beim Wiederherstellen mit dem Schutz der vorhandenen Daten passieren muss.</summary>
    public enum Schutzwechsel
    {
        /// <summary>Der Schutz ändert sich nicht.</summary>
        Keiner,
        /// <summary>Die Sicherung ist verschlüsselt, die vorhandenen Daten sind es nicht.</summary>
        SicherungVerschluesselt,
        /// <summary>Die vorhandenen Daten sind verschlüsselt, die Sicherung ist es nicht.</summary>
        SicherungUnverschluesselt,
    }

    /// <summary>Prüft eine auszuwählende Sicherung daraufhin, ob sie zum Schutz der vorhandenen Daten passt.</summary>
    public Schutzwechsel WechselBeiWiederherstellung(string backupPfad)
    {
        // Whether a vault is set up, not whether its key is unlocked, decides, so a locked vault
        // still counts as protected data.
        var tresorEingerichtet = _tresor?.Eingerichtet == true; // auch, wenn der Tresor gerade gesperrt ist
        // Example: an encrypted backup with no vault gives SicherungVerschluesselt, and an
        // unreadable backup gives Keiner.
        return IstVerschluesselt(backupPfad) switch
        {
            // Nicht lesbar: kein Urteil.
            null => Schutzwechsel.Keiner,
            true => tresorEingerichtet ? Schutzwechsel.Keiner : Schutzwechsel.SicherungVerschluesselt,
            false => tresorEingerichtet ? Schutzwechsel.SicherungUnverschluesselt : Schutzwechsel.Keiner,
        };
    }

    /// <summary>
    /// Prüft die gewählte Sicherung und legt sie zum Wiederherstellen beim nächsten Neustart bereit.
    /// Soll die vorhandene Verschlüsselung beibehalten werden und ist ein Tresor eingerichtet, wird der
    /// Merker gesetzt, sonst entfernt.
    /// </summary>
    public void WiederherstellungVormerken(string backupPfad, bool verschluesselungBeibehalten = false)
    {
        // Only the presence of a database entry is checked here; extraction and integrity checks
        // wait for FuehreVorgemerkteWiederherstellungAus.
        using (var zip = ZipFile.OpenRead(backupPfad)) // nur prüfen, entpacken erst beim Neustart
        {
            if (DatenbankEintrag(zip) is null)
                throw new InvalidDataException("Die Datei ist keine gültige Josta-Sicherung (die Datenbank fehlt).");
        }

        // Overwriting replaces any earlier staged backup, so only the latest choice is restored.
        File.Copy(backupPfad, _pfade.VorgemerkteWiederherstellung, overwrite: true);

        var marker = Path.Combine(_pfade.Basis, MarkerVerschluesselungBeibehalten);
        // The marker is written only when a vault exists; otherwise a marker left from an earlier
        // staging is removed so it does not apply to this one. Only the marker's existence is read
        // later, and its content is just a UTC timestamp.
        if (verschluesselungBeibehalten && _tresor?.Eingerichtet == true)
            File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
        else
            TryDelete(marker);
    }

    /// <summary>
    /// Setzt eine vorgemerkte Wiederherstellung ein, bevor die Datenbank geöffnet wird.
    ///
    /// Die Sicherung wird zuerst entpackt und geprüft; danach wird der aktuelle Stand gesichert und
    /// in einen Ordner „_vor-wiederherstellung_…“ verschoben, und die Inhalte der Sicherung treten an
    /// seine Stelle. Scheitert das, wird der bisherige Stand zurückgeholt.
    /// </summary>
    public Wiederherstellung? FuehreVorgemerkteWiederherstellungAus()
    {
        var geplant = _pfade.VorgemerkteWiederherstellung;
        if (!File.Exists(geplant)) return null;
        // Keeping the encryption needs both the marker and the current key file, because the key
        // file is what gets put back later.
        var datenVerschluesselt = File.Exists(Path.Combine(_pfade.Basis, MarkerVerschluesselungBeibehalten))
            && File.Exists(Path.Combine(_pfade.Basis, "schluessel.json"));

        // Each run extracts into its own GUID folder under Temp.
        var temp = Path.Combine(_pfade.Basis, "Temp", $"wiederherstellung-{Guid.NewGuid():N}");
        try
        {
            // Extraction or check errors land in the catch below before any existing file has been
            // moved.
            ZipFile.ExtractToDirectory(geplant, temp);
            PruefeEntpackt(temp);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or GeschaeftsregelException or SqliteException or JsonException)
        {
            // Die Vormerkung wird beiseite gelegt, damit sie nicht bei jedem Neustart erneut versucht wird.
            OrdnerLoeschen(temp);
            // The staged file is renamed to .fehlgeschlagen and the marker removed, so the next
            // start does not retry it; the current data is still untouched.
            BeiseiteLegen(geplant, Path.Combine(_pfade.Basis, MarkerVerschluesselungBeibehalten));
            throw new GeschaeftsregelException(
                $"Die Datensicherung ließ sich nicht wiederherstellen – sie ist beschädigt oder unvollständig ({ex.Message}). Ihre bisherigen Daten sind unverändert.", ex);
        }

        // Offene Verbindungen aus dem Pool lösen und vorher den aktuellen Stand sichern.
        SqliteConnection.ClearAllPools();
        // A safety backup of the current state runs through the normal path, including rotation.
        // If it throws, nothing has been moved yet, and the staged file stays in place.
        try { Erstellen("vor-wiederherstellung"); }
        catch { OrdnerLoeschen(temp); throw; }

        // The old key bytes are read before the key file is moved away, so they can be written
        // back later.
        var schluesselBytes = datenVerschluesselt ? File.ReadAllBytes(Path.Combine(_pfade.Basis, "schluessel.json")) : null;

        // This is a timestamped folder inside the data folder; it remains after success and holds
        // the previous files.
        var ziel = Path.Combine(_pfade.Basis, $"_vor-wiederherstellung_{DateTime.Now.ToString(Zeitformat, CultureInfo.InvariantCulture)}");
        Directory.CreateDirectory(ziel);
        // bewegt records the original and new location of each moved item, and hineingelegt
        // records the inserted paths; the catch walks both in reverse to undo them.
        var bewegt = new List<(string Von, string Nach, bool IstOrdner)>();
        var hineingelegt = new List<(string Pfad, bool IstOrdner)>(); // was aus der Sicherung eingesetzt wurde – für den Rückweg
        try
        {
            // Den bisherigen Stand beiseite legen.
            foreach (var datei in new[] {
                _pfade.Datenbank, _pfade.Datenbank + "-wal", _pfade.Datenbank + "-shm",
                _pfade.Einstellungen, Path.Combine(_pfade.Basis, "schluessel.json"),
                Path.Combine(_pfade.Basis, "schluessel-neu.json") })
            {
                // The WAL and SHM files move with the database, so no old WAL sits next to the
                // restored file. schluessel-neu.json is moved aside as well, and no backup brings
                // it back.
                if (File.Exists(datei)) { var nach = Path.Combine(ziel, Path.GetFileName(datei)); File.Move(datei, nach); bewegt.Add((datei, nach, false)); }
            }
            foreach (var ordner in new[] { _pfade.Archiv, _pfade.Dokumente, _pfade.Vorlagen })
                if (Directory.Exists(ordner)) { var nach = Path.Combine(ziel, Path.GetFileName(ordner)); Directory.Move(ordner, nach); bewegt.Add((ordner, nach, true)); }

            // Dann den Inhalt der Sicherung einsetzen.
            File.Move(Datenpfade.DatenbankIn(temp)!, _pfade.Datenbank); hineingelegt.Add((_pfade.Datenbank, false));
            // The database moved in just above was already found by PruefeEntpackt, which is why
            // DatenbankIn cannot be null there. Files that the backup lacks are simply not
            // inserted.
            foreach (var datei in SicherungsDateien)
            {
                var quelle = Path.Combine(temp, datei);
                if (File.Exists(quelle))
                {
                    var nach = Path.Combine(_pfade.Basis, datei);
                    File.Move(quelle, nach);
                    hineingelegt.Add((nach, false));
                }
            }
            foreach (var ordner in SicherungsOrdner)
            {
                var quelle = Path.Combine(temp, ordner);
                var nach = Path.Combine(_pfade.Basis, ordner);
                // Every folder exists afterwards: when the backup lacks one, an empty folder is
                // created, and each folder is listed for undo.
                if (Directory.Exists(quelle)) Directory.Move(quelle, nach);
                else Directory.CreateDirectory(nach); // leerer Sicherungsordner
                hineingelegt.Add((nach, true));
            }

            // Soll die Verschlüsselung bleiben und bringt die Sicherung keinen Schlüssel mit,
            // kommt der bisherige zurück und die Datenbank wird zum Verschlüsseln vorgemerkt.
            if (schluesselBytes is not null)
            {
                // The backup brought no key file, so the old key is written back, and
                // verschluesseln.vorgemerkt marks the restored database for encryption. If the
                // backup has its own key, that key stays and the result reports false.
                if (!File.Exists(Path.Combine(_pfade.Basis, "schluessel.json")))
                {
                    File.WriteAllBytes(Path.Combine(_pfade.Basis, "schluessel.json"), schluesselBytes);
                    hineingelegt.Add((Path.Combine(_pfade.Basis, "schluessel.json"), false));
                    var merker = Path.Combine(_pfade.Basis, "verschluesseln.vorgemerkt");
                    File.WriteAllText(merker, DateTime.UtcNow.ToString("O"));
                    hineingelegt.Add((merker, false));
                }
                else datenVerschluesselt = false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Eingesetztes wieder entfernen …
            foreach (var (voll, istOrdner) in Enumerable.Reverse(hineingelegt))
            {
                // Inserted items are deleted, newest first, before the old state moves back, so
                // the moves find their original names free.
                if (istOrdner) OrdnerLoeschen(voll);
                else TryDelete(voll);
            }
            // … und den bisherigen Stand zurückholen.
            foreach (var (von, nach, istOrdner) in Enumerable.Reverse(bewegt))
                try { if (istOrdner) Directory.Move(nach, von); else File.Move(nach, von, overwrite: true); }
                catch (Exception r) when (r is IOException or UnauthorizedAccessException) { }
            // The extraction folder and the staged backup are cleared the same way as for a failed
            // check, so a failed insertion is not retried either.
            OrdnerLoeschen(temp);
            BeiseiteLegen(geplant, Path.Combine(_pfade.Basis, MarkerVerschluesselungBeibehalten));
            throw new GeschaeftsregelException(
                $"Die Datensicherung ließ sich nicht einsetzen ({ex.Message}). Der bisherige Stand wurde zurückgeholt; sollte etwas fehlen, liegt es im Datenordner unter „{Path.GetFileName(ziel)}“.", ex);
        }

        OrdnerLoeschen(temp);
        // On success the staged ZIP and then the marker go, and the _vor-wiederherstellung_ folder
        // remains with the previous files.
        File.Delete(geplant);
        TryDelete(Path.Combine(_pfade.Basis, MarkerVerschluesselungBeibehalten));
        return new Wiederherstellung(datenVerschluesselt);
    }

    /// <summary>
    /// Ergebnis einer eingesetzten Wiederherstellung: <c>VerschluesselungBeibehalten</c> ist gesetzt, wenn der
    /// bisherige Schlüssel zurückgelegt und die Datenbank zum Verschlüsseln vorgemerkt wurde.
    /// </summary>
    public sealed record Wiederherstellung(bool VerschluesselungBeibehalten);

    private static void PruefeEntpackt(string ordner)
    {
        var datenbank = Datenpfade.DatenbankIn(ordner) ?? throw new InvalidDataException("die Datenbank fehlt");
        // Eine verschlüsselte Datenbank braucht ihre Schlüsseldatei; eine unverschlüsselte muss die Schnellprüfung bestehen.
        var schluessel = Path.Combine(ordner, "schluessel.json");

        if (Umschluesselung.IstDatenbankVerschluesselt(datenbank))
        {
            if (!File.Exists(schluessel)) throw new InvalidDataException("die Sicherung ist verschlüsselt, aber die Schlüsseldatei fehlt");
            using (JsonDocument.Parse(File.ReadAllText(schluessel))) { }
        }
        else
        {
            using var db = Datenbank.OeffneOhnePool(datenbank, passwort: null);
            using var pruefung = db.CreateCommand();
            pruefung.CommandText = "PRAGMA quick_check;";
            // quick_check returns the single value "ok" when it finds nothing; anything else,
            // including null, counts as damaged.
            if (pruefung.ExecuteScalar() as string != "ok")
                throw new InvalidDataException("die Datenbank der Sicherung ist beschädigt");
        }

        // Sicherungen ohne Einstellungen gelten auch.
        var einstellungen = Path.Combine(ordner, "einstellungen.json");
        // Parsing only checks JSON syntax, and the document is disposed straight away.
        if (File.Exists(einstellungen)) using (JsonDocument.Parse(File.ReadAllText(einstellungen))) { }

        // Clears pooled connections before the extracted files are moved.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>Benennt die vorgemerkte Sicherung auf „.fehlgeschlagen" um und entfernt den Merker.</summary>
    private static void BeiseiteLegen(string quelle, string marker)
    {
        // Overwriting replaces an older failed file; if the rename fails, the staged file is
        // deleted instead.
        try { File.Move(quelle, quelle + EndungFehlgeschlagen, overwrite: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { TryDelete(quelle); }
        TryDelete(marker);
    }

    private static void OrdnerLoeschen(string ordner)
    {
        try { if (Directory.Exists(ordner)) Directory.Delete(ordner, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Löscht eine Sicherung – nur aus dem eigenen Sicherungsordner.</summary>
    public void Loeschen(string backupPfad)
    {
        // The path is resolved to an absolute path first, so relative input and .. segments are
        // compared after resolution.
        var vollerPfad = Path.GetFullPath(backupPfad);
        var erlaubterDatenordner = Path.GetFullPath(_pfade.Backups)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var dateiname = Path.GetFileName(vollerPfad);

        // Nur Dateien direkt im Sicherungsordner, die mit „josta_“ oder „gewerbe_“ beginnen
        // und auf „.zip“ enden (Groß-/Kleinschreibung ignoriert).
        if (!string.Equals(Path.GetDirectoryName(vollerPfad), erlaubterDatenordner, StringComparison.OrdinalIgnoreCase)
            || PraefixVon(dateiname) is null
            || !dateiname.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Hier lassen sich nur Sicherungen aus dem Sicherungsordner von Josta löschen.");

        // A matching but missing file is not an error.
        if (!File.Exists(vollerPfad))
            return;

        // Clears the read-only attribute, which would otherwise make File.Delete fail.
        File.SetAttributes(vollerPfad, FileAttributes.Normal);
        File.Delete(vollerPfad);
    }

    /// <summary>Löscht alle Sicherungen ohne Verschlüsselung und gibt ihre Anzahl zurück.</summary>
    public int UnverschluesselteLoeschen()
    {
        var anzahl = 0;
        // Verschluesselt is false only for readable unencrypted backups; unreadable ones, where it
        // is null, are kept.
        foreach (var sicherung in Liste().Where(b => b.Verschluesselt is false)) { TryDelete(sicherung.Pfad); if (!File.Exists(sicherung.Pfad)) anzahl++; }
        return anzahl;
    }

    /// <summary>Alle Ordner „_vor-wiederherstellung_…“ und „_vor-umbenennung_…“ im Datenordner, die unverschlüsselte Daten enthalten.</summary>
    public IReadOnlyList<string> UnverschluesselteAltstaende()
    {
        if (!Directory.Exists(_pfade.Basis)) return [];
        // Matches of both patterns are merged and sorted by path.
        return new[] { "_vor-umbenennung_*", "_vor-wiederherstellung_*" }
            .SelectMany(muster => Directory.GetDirectories(_pfade.Basis, muster))
            .Where(EnthaeltKlartext)
            .OrderBy(o => o)
            .ToList();

        // A folder counts when it holds an unencrypted database, or any file in Archiv, Dokumente
        // or Vorlagen whose start Tresor does not recognise as encrypted. An I/O or access error
        // makes it not count.
        static bool EnthaeltKlartext(string ordner)
        {
            try
            {
                foreach (var name in new[] { "josta.db", "gewerbe.db" })
                {
                    var datei = Path.Combine(ordner, name);
                    if (File.Exists(datei) && !Umschluesselung.IstDatenbankVerschluesselt(datei))
                        return true;
                }
                return SicherungsOrdner.Select(o => Path.Combine(ordner, o)).Where(Directory.Exists)
                    .SelectMany(o => Directory.EnumerateFiles(o, "*", SearchOption.AllDirectories))
                    .Any(d => !Tresor.IstVerschluesselt(Dateianfang(d)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>Löscht alle unverschlüsselten Altstände und gibt zurück, wie viele Ordner verschwunden sind.</summary>
    public int UnverschluesselteAltstaendeLoeschen()
    {
        var anzahl = 0;
        foreach (var ordner in UnverschluesselteAltstaende())
        {
            // Schreibgeschützte Dateien zuerst freigeben.
            foreach (var datei in Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories))
                File.SetAttributes(datei, FileAttributes.Normal);
            OrdnerLoeschen(ordner);
            // Only folders that are really gone are counted, since OrdnerLoeschen swallows errors.
            if (!Directory.Exists(ordner)) anzahl++;
        }
        return anzahl;
    }

    /// <summary>
    /// Behält je eine pro Tag (letzte 7), Woche (4) und Monat (12) plus die drei neuesten – löscht den Rest.
    /// </summary>
    public static void Rotieren(string ordner)
    {
        // The list is sorted newest first, so First() in each group below picks the newest backup
        // of that day, week or month.
        var alle = Sicherungen(ordner)
            .Select(Info)
            .OrderByDescending(b => b.Zeitpunkt)
            .ToList();

        var behalten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var b in alle.Take(3))
            behalten.Add(b.Pfad);

        // GroupBy keeps the order of first appearance, so Take(7) means the seven most recent days
        // that have backups, not the last seven calendar days.
        foreach (var gruppe in alle.GroupBy(b => b.Zeitpunkt.Date).Take(7))
            behalten.Add(gruppe.First().Pfad);

        // ISO year and week together form the key, so a week spanning a year boundary forms one
        // group.
        foreach (var gruppe in alle.GroupBy(b => (
                     Jahr: ISOWeek.GetYear(b.Zeitpunkt),
                     Woche: ISOWeek.GetWeekOfYear(b.Zeitpunkt)))
                 .Take(4))
            behalten.Add(gruppe.First().Pfad);

        foreach (var gruppe in alle.GroupBy(b => (b.Zeitpunkt.Year, b.Zeitpunkt.Month)).Take(12))
            behalten.Add(gruppe.First().Pfad);

        // Everything not kept is deleted; one path can be kept by several rules at once.
        foreach (var ueberfluessig in alle.Where(b => !behalten.Contains(b.Pfad)))
            TryDelete(ueberfluessig.Pfad);
    }

    private static BackupInfo Info(string pfad)
    {
        var name = Path.GetFileNameWithoutExtension(pfad);
        // After the prefix, the name splits into at most three parts. Example: "D_T_vor-update"
        // gives ["D", "T", "vor-update"]. A -2 suffix from FreierName stays in the occasion part.
        var zeit = name[(PraefixVon(name)?.Length ?? 0)..].Split('_', 3);
        // When the name has no parseable timestamp, the file's last write time is used instead.
        var zeitpunkt = zeit.Length < 2
                        || !DateTime.TryParseExact($"{zeit[0]}_{zeit[1]}", Zeitformat,
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var gelesen)
            ? File.GetLastWriteTime(pfad)
            : gelesen;
        var anlass = zeit.Length == 3 ? zeit[2] : "";
        // The size comes from the file system; the encryption flag opens the ZIP and reads the
        // database header.
        return new BackupInfo(pfad, Path.GetFileName(pfad), zeitpunkt, anlass, new FileInfo(pfad).Length,
            IstVerschluesselt(pfad));
    }

    /// <summary>
    /// Der Verkettungsanker, den die Sicherung enthält – gelesen aus der eben kopierten Datenbank.
    /// Fehlt das Protokoll, steht im Manifest keiner.
    /// </summary>
    private static Kettenanker? Anker(SqliteConnection db, DateTime zeitpunkt)
    {
        using var befehl = db.CreateCommand();
        // The subquery counts all rows, while the outer query picks the highest Id and its hash,
        // all in one result row.
        befehl.CommandText =
            "SELECT (SELECT COUNT(*) FROM AuditEintraege), Id, Hash FROM AuditEintraege ORDER BY Id DESC LIMIT 1";
        try
        {
            using var reader = befehl.ExecuteReader();
            // An empty table returns no row and therefore no anchor.
            return reader.Read() ? new Kettenanker(reader.GetInt32(0), reader.GetInt64(1), reader.GetString(2), zeitpunkt) : null;
        }
        catch (SqliteException)
        {
            // Die Datenbank hat (noch) keine Protokolltabelle.
            return null;
        }
    }

    /// <summary>Der Verkettungsanker der jüngsten Sicherung, deren Manifest einen enthält.</summary>
    public Kettenanker? LetzterAnker()
    {
        // Liste is newest first, so the first readable manifest that holds an anchor wins;
        // unreadable backups are skipped.
        foreach (var backup in Liste())
        {
            try
            {
                using var zip = ZipFile.OpenRead(backup.Pfad);
                var eintrag = zip.GetEntry("manifest.json");
                if (eintrag is null) continue;
                using var strom = eintrag.Open();
                using var dok = JsonDocument.Parse(strom);
                // Only a JSON object counts; the null that Erstellen writes when no anchor existed
                // is passed over, and the search continues.
                if (dok.RootElement.TryGetProperty("Protokoll", out var ankerJson) && ankerJson.ValueKind == JsonValueKind.Object)
                    return JsonSerializer.Deserialize<Kettenanker>(ankerJson);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>
    /// Ob eine Datensicherung die Datenbank verschlüsselt enthält – erkannt am Dateikopf der Datenbank.
    /// <c>null</c>, wo die Datei nicht zu lesen ist oder keine Datenbank enthält.
    /// </summary>
    public static bool? IstVerschluesselt(string zipPfad)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPfad);
            var eintrag = DatenbankEintrag(zip);
            // A database entry under 16 bytes cannot hold the SQLite header, so it yields null.
            if (eintrag is null || eintrag.Length < 16) return null;

            var kopf = new byte[16];
            using var strom = eintrag.Open();
            strom.ReadExactly(kopf);
            // Plain SQLite files start with the 16-byte header "SQLite format 3" followed by NUL;
            // any other start is taken as encrypted.
            return !kopf.AsSpan().SequenceEqual("SQLite format 3\0"u8);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Die ersten bis zu 32 Bytes einer Datei.</summary>
    internal static byte[] Dateianfang(string datei)
    {
        using var strom = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Example: a 10-byte file yields 10 bytes and a larger one 32, while an empty file yields
        // an empty array.
        var anfang = new byte[Math.Min(32L, strom.Length)];
        strom.ReadExactly(anfang);
        return anfang;
    }

    /// <summary>Fügt alle Dateien eines Ordners (ohne „.tmp“) relativ zum Datenordner der Sicherung hinzu.</summary>
    private void FuegeOrdnerHinzu(ZipArchive zip, string ordner)
    {
        if (!Directory.Exists(ordner)) return;
        foreach (var vollerPfad in Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories))
        {
            // Files ending in .tmp are skipped.
            if (vollerPfad.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
            // Entry names are relative to the data folder and use forward slashes, as ZIP entry
            // names do, so that extraction recreates the Archiv, Dokumente and Vorlagen folders
            // for the restore moves.
            var relativ = Path.GetRelativePath(_pfade.Basis, vollerPfad).Replace('\\', '/');
            zip.CreateEntryFromFile(vollerPfad, relativ, CompressionLevel.Optimal);
        }
    }

    /// <summary>
    /// Lowercases the text and replaces every character other than letters, digits and '-' with
    /// '-'.
    /// </summary>
    private static string Bereinige(string s) =>
        new(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray());

    /// <summary>
    /// A missing file is ignored, and I/O or access errors are swallowed, so cleanup never replaces
    /// the exception of the main operation.
    /// </summary>
    private static void TryDelete(string pfad)
    {
        try { if (File.Exists(pfad)) File.Delete(pfad); }
        catch (IOException) { /* Aufräumen ist nie den Vorgang wert */ }
        catch (UnauthorizedAccessException) { }
    }
}
