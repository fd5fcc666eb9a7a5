using System.Data.Common;
using Gewerbe.Core.Allgemein;
using Microsoft.Data.Sqlite;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Verschlüsselt und entschlüsselt eine vorhandene Datenbank, samt ihrer Dateien.
///
/// <para>
/// Die Datenbank ist SQLite, also eine einzelne Datei. Sie wechselt zwischen offener und
/// verschlüsselter Form mit einer einzigen Schlüsseländerung (<c>PRAGMA rekey</c>).
/// </para>
///
/// <para>
/// Vor der Umstellung wird über <see cref="Datenbank.OeffneOhnePool" /> ein
/// <c>wal_checkpoint(TRUNCATE)</c> ausgeführt und auf <c>journal_mode=DELETE</c> gewechselt,
/// damit nichts im Schreib-Anhängezettel (<c>-wal</c>) zurückbleibt.
/// </para>
/// </summary>
public static partial class Umschluesselung
{
    /// <summary>
    /// Die Zeichenkette, die SQLite jeder offenen Datenbankdatei voranstellt. Eine verschlüsselte
    /// Datenbank zeigt sie nicht.
    /// </summary>
    private static readonly byte[] SqliteKopf = [.. "SQLite format 3\0"u8];

    /// <summary>
    /// Ob die Datenbankdatei verschlüsselt ist: Sie besteht, ist mindestens so lang wie das
    /// SQLite-Kopfzeichen und beginnt nicht mit ihm.
    /// </summary>
    public static bool IstDatenbankVerschluesselt(string datenbank)
    {
        // A missing file or one under 16 bytes (the header length) reports false; the length test
        // keeps ReadExactly from hitting end of stream.
        if (!File.Exists(datenbank) || new FileInfo(datenbank).Length < SqliteKopf.Length)
            return false;

        var kopf = new byte[SqliteKopf.Length];
        // ReadWrite and Delete sharing lets the check run while other handles still hold the
        // database.
        using (var strom = new FileStream(datenbank, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        {
            strom.ReadExactly(kopf);
        }
        // Any 16 bytes that differ from the header count as encrypted, so a file that is not
        // SQLite at all also yields true.
        return !kopf.AsSpan().SequenceEqual(SqliteKopf);
    }

    /// <summary>
    /// Verschlüsselt die Datenbank; ist sie schon verschlüsselt, ist nichts zu tun.
    /// </summary>
    public static void DatenbankVerschluesseln(string datenbank, string passwort)
    {
        // Returns without doing anything for an absent or already encrypted file, so a repeated
        // call does nothing.
        if (!File.Exists(datenbank) || IstDatenbankVerschluesselt(datenbank))
            return;

        // The key is checked before anything changes, and 64 hex digits cannot contain a quote
        // that would break the interpolated rekey literal.
        PruefeHex(passwort);
        // Closing pooled connections first keeps idle connections opened earlier from holding the
        // file during the rekey.
        SqliteConnection.ClearAllPools();

        using (var c = Datenbank.OeffneOhnePool(datenbank, null))
        {
            // Was noch im Anhängezettel (-wal) steht, muss in die Datei, bevor der Schlüssel wechselt.
            Ausfuehren(c, "PRAGMA wal_checkpoint(TRUNCATE);");
            Ausfuehren(c, "PRAGMA journal_mode=DELETE;");
            Ausfuehren(c, $"PRAGMA rekey = '{passwort}';");
        }
        // Reopening with the target key and running quick_check proves the new key works; on
        // failure the user is sent to the backup.
        Pruefe(datenbank, passwort);
    }

    /// <summary>
    /// Gegenstück zu <see cref="DatenbankVerschluesseln" />: setzt die Datenbank in den Klartext zurück.
    /// </summary>
    public static void DatenbankEntschluesseln(string datenbank, string passwort)
    {
        // Only an encrypted file is decrypted; a plaintext or absent database returns at once.
        if (!File.Exists(datenbank) || !IstDatenbankVerschluesselt(datenbank))
            return;

        PruefeHex(passwort);
        SqliteConnection.ClearAllPools();

        using (var c = Datenbank.OeffneOhnePool(datenbank, passwort))
        {
            Ausfuehren(c, "PRAGMA wal_checkpoint(TRUNCATE);");
            Ausfuehren(c, "PRAGMA journal_mode=DELETE;");
            // An empty rekey key removes the encryption, which is why the check afterwards opens
            // with null.
            Ausfuehren(c, "PRAGMA rekey = '';");
        }
        Pruefe(datenbank, null);
    }

    /// <summary>
    /// Die Ordner unterhalb des Datenordners, deren Dateien umgestellt werden.
    /// </summary>
    public static IReadOnlyList<string> Ordner(Datenpfade pfade) =>
    [
        pfade.Archiv, pfade.Dokumente, pfade.Vorlagen,
    ];

    /// <summary>
    /// Schreibt jede Datei der Ordner verschlüsselt oder offen neu, über eine Hilfsdatei; Dateien,
    /// die schon in der Zielform vorliegen, bleiben unberührt. Mit <paramref name="fehler"/> wird
    /// eine gescheiterte Datei dort vermerkt und übersprungen, ohne bricht der erste Fehler ab.
    /// </summary>
    private static int Umstellen(Datenpfade pfade, Tresor tresor, bool verschluesseln, List<string>? fehler)
    {
        var anzahl = 0;
        foreach (var ordner in Ordner(pfade).Where(Directory.Exists))
            foreach (var datei in Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories).ToList())
            {
                if (datei.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var roh = File.ReadAllBytes(datei);
                    if (Tresor.IstVerschluesselt(roh) == verschluesseln) continue;
                    var inhalt = verschluesseln ? tresor.VerschluesselnImmer(roh, datei) : tresor.Entschluesseln(roh, datei);
                    var attribute = File.GetAttributes(datei);
                    File.SetAttributes(datei, attribute & ~FileAttributes.ReadOnly);
                    var hilfe = datei + ".tmp";
                    File.WriteAllBytes(hilfe, inhalt);
                    Herkunftsmarke.Uebertrage(datei, hilfe);
                    File.Move(hilfe, datei, overwrite: true);
                    File.SetAttributes(datei, attribute);
                    anzahl++;
                }
                catch (Exception ex) when (fehler is not null && ex is IOException or UnauthorizedAccessException or GeschaeftsregelException)
                {
                    fehler.Add($"{Path.GetFileName(datei)}: {ex.Message}");
                }
            }
        return anzahl;
    }

    /// <summary>Stellt die Dateien der Ordner auf die verschlüsselte oder offene Form um.</summary>
    public static int DateienUmstellen(Datenpfade pfade, Tresor tresor, bool verschluesseln) =>
        Umstellen(pfade, tresor, verschluesseln, null);

    /// <summary>
    /// Verschlüsselt bei aktivem Tresor die Dateien, die noch offen vorliegen, und gibt ihre Zahl
    /// samt den aufgetretenen Fehlern zurück.
    /// </summary>
    public static (int anzahl, IReadOnlyList<string> fehler) DateienNachziehen(Datenpfade pfade, Tresor tresor)
    {
        var fehler = new List<string>();
        // Without an active Tresor nothing is converted and the result is zero with an empty list.
        if (!tresor.Aktiv) return (0, fehler);
        var anzahl = Umstellen(pfade, tresor, true, fehler);
        return (anzahl, fehler);
    }

    /// <summary>
    /// Tauscht den Schutzschlüssel: Die Datenbank wird auf den neuen Schlüssel umgestellt, ihre
    /// Geheimnisse und die Dateien der Ordner folgen ihm. Gibt die Zahl der umgestellten Dateien zurück.
    /// </summary>
    public static int SchluesselWechseln(Datenpfade pfade, Tresor tresor, Action sicherungVorher)
    {
        // The current key must be available and a new key must already be pending; the two cases
        // throw different exception types.
        var altes = tresor.DatenbankPasswort ?? throw new GeschaeftsregelException("Der Tresor ist gesperrt.");
        var neues = tresor.NeuesDatenbankPasswort ?? throw new InvalidOperationException("Es ist kein Schlüsselwechsel vorgemerkt.");
        // Both keys are checked before the database or any file is touched.
        PruefeHex(altes);
        PruefeHex(neues);

        if (File.Exists(pfade.Datenbank))
        {
            // Steht sie schon auf dem neuen Schlüssel, wird nicht erneut umgeschlüsselt; die
            // Geheimnisse werden in jedem Fall nachgezogen.
            if (!OeffnetMit(pfade.Datenbank, neues))
            {
                sicherungVorher();
                SqliteConnection.ClearAllPools();
                using (var c = Datenbank.OeffneOhnePool(pfade.Datenbank, altes))
                {
                    Ausfuehren(c, "PRAGMA wal_checkpoint(TRUNCATE);");
                    Ausfuehren(c, "PRAGMA journal_mode=DELETE;");
                    Ausfuehren(c, $"PRAGMA rekey = '{neues}';");
                }
                Pruefe(pfade.Datenbank, neues);
            }
            // Runs even when the rekey was skipped, always opening with the new key.
            GeheimnisseUmschluesseln(pfade.Datenbank, neues, tresor);
        }

        var gewechselt = 0;
        foreach (var ordner in Ordner(pfade))
        {
            if (!Directory.Exists(ordner)) continue;
            foreach (var datei in Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories)
                .ToList()) // Die Umstellung legt Hilfsdateien an; die Aufzählung ließe sie sonst mit umstellen wollen.
            {
                // Skips names ending in .tmp, the suffix used for the helper files written below.
                if (datei.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                var rohinhalt = File.ReadAllBytes(datei);
                var inhalt = tresor.FuerNeuenSchluessel(rohinhalt, datei);
                // A null result means there is nothing to write; the file stays untouched and is
                // not counted.
                if (inhalt == null) continue;
                var attribute = File.GetAttributes(datei);
                // The read-only flag is lifted so the move over the file can succeed, and the
                // saved attributes are restored afterwards.
                File.SetAttributes(datei, attribute & ~FileAttributes.ReadOnly);
                // New content is written beside the original, e.g. a.pdf as a.pdf.tmp, and only a
                // completed helper file replaces it by a move.
                var hilfe = datei + ".tmp";
                File.WriteAllBytes(hilfe, inhalt);
                Herkunftsmarke.Uebertrage(datei, hilfe);
                File.Move(hilfe, datei, overwrite: true);
                File.SetAttributes(datei, attribute);
                gewechselt++;
            }
        }
        // Reached only if nothing above threw.
        tresor.WechselAbschliessen();
        return gewechselt;
    }

    /// <summary>
    /// Schlüsselt die im Firmenprofil gespeicherten SMTP-Passwörter auf den neuen Schlüssel um.
    /// </summary>
    private static void GeheimnisseUmschluesseln(string datenbank, string passwort, Tresor tresor)
    {
        // Clearing the pools makes the connection open fresh with the new key after the rekey.
        SqliteConnection.ClearAllPools();
        using var c = Datenbank.OeffneOhnePool(datenbank, passwort);
        var eintraege = new List<(string id, string wert)>();
        using (var x = c.CreateCommand())
        {
            // Only values with the T1: prefix are read; any other stored value is left as it is.
            x.CommandText = "SELECT Id, SmtpPasswort FROM Firmenprofile WHERE SmtpPasswort LIKE 'T1:%'";
            try
            {
                using var q = x.ExecuteReader();
                while (q.Read())
                    eintraege.Add((q.GetString(0), q.GetString(1)));
            }
            catch (SqliteException)
            {
                // A query error, such as a missing table or column, leaves the passwords unchanged
                // and ends without throwing.
                return;
            }
        }
        // Die Abfrage endet, bevor die Schreibaufträge beginnen.
        foreach (var (id, wert) in eintraege)
        {
            byte[] rohdaten;
            try
            {
                // The text after T1: is Base64; a value that fails to decode is skipped instead of
                // stopping the whole change.
                rohdaten = Convert.FromBase64String(wert["T1:".Length..]);
            }
            catch (FormatException)
            {
                continue;
            }
            // Secrets pass no file path; a null result leaves the stored value unchanged.
            var neu = tresor.FuerNeuenSchluessel(rohdaten, null);
            if (neu == null) continue;
            using var u = c.CreateCommand();
            u.CommandText = "UPDATE Firmenprofile SET SmtpPasswort = $w WHERE Id = $id";
            // Stored again as T1: plus Base64, so the LIKE query above finds it on the next
            // change.
            u.Parameters.AddWithValue("$w", "T1:" + Convert.ToBase64String(neu));
            u.Parameters.AddWithValue("$id", id);
            u.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The sqlite_master query forces a read of the file, so a wrong key shows up as a
    /// SqliteException and yields false.
    /// </summary>
    private static bool OeffnetMit(string datenbank, string passwort)
    {
        SqliteConnection.ClearAllPools();
        try
        {
            using var c = Datenbank.OeffneOhnePool(datenbank, passwort);
            using var x = c.CreateCommand();
            x.CommandText = "SELECT count(*) FROM sqlite_master;";
            x.ExecuteScalar();
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>
    /// Die ersten bis zu 32 Bytes der Datei.
    /// </summary>
    private static byte[] Kopf(string datei)
    {
        using var strom = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read);
        var kopf = new byte[Math.Min(32, strom.Length)];
        strom.ReadExactly(kopf);
        return kopf;
    }

    /// <summary>
    /// Prüflauf auf Datenebene (<c>quick_check</c>) nach der Umstellung.
    /// </summary>
    private static void Pruefe(string datenbank, string? passwort)
    {
        // Clears the pools so the check cannot reuse a connection from before the rekey.
        SqliteConnection.ClearAllPools();
        using var c = Datenbank.OeffneOhnePool(datenbank, passwort);
        using var x = c.CreateCommand();
        x.CommandText = "PRAGMA quick_check;";
        // quick_check returns the single row "ok" when it finds no problem; anything else, null
        // included, throws.
        if ((x.ExecuteScalar() as string) != "ok")
            throw new GeschaeftsregelException("Die Datenbank ist nach der Umstellung nicht in Ordnung. " +
                "Bitte die Sicherung „vor-verschluesselung“ wiederherstellen.");
    }

    private static void Ausfuehren(SqliteConnection c, string sql)
    {
        using var x = c.CreateCommand();
        x.CommandText = sql;
        x.ExecuteNonQuery();
    }

    private static void PruefeHex(string passwort)
    {
        // Exactly 64 hex digits in either case; e.g. 63 characters or a 'g' throw
        // ArgumentException.
        if (passwort.Length != 64 || !passwort.All(Uri.IsHexDigit))
            throw new ArgumentException("Ungültiger Datenbankschlüssel.", nameof(passwort));
    }
}
