/*
 * Runs a backup in two stages: Ausfuehren creates the ZIP in the data folder through
 * BackupService.Erstellen and, only if that succeeds and a second folder is set, calls Kopieren,
 * which copies it there through KopiereNach. Each stage records its own success time or its
 * failure time and text in AppEinstellungen, and a success clears that stage's failure fields,
 * which is the state Sicherungslage later rates. Exceptions other than OutOfMemoryException are
 * caught and turned by Grund into display text. The result record carries the ZIP path, the copy
 * path and at most one message.
 */
namespace Gewerbe.Data.Infrastruktur;

/// <summary>Wie eine Sicherung (im Datenordner und am zweiten Sicherungsort)
/// ausgegangen ist – "Fehler" enthält den Hinweis für die Anzeige.</summary>
public sealed record Sicherungsergebnis(string? Sicherung, string? Kopie, string? Fehler)
{
    /// <summary>Kein Fehler aufgetreten – weder bei der Sicherung im
    /// Datenordner noch bei der Kopie am zweiten Ort.</summary>
    public bool Ok => Fehler is null;
}

/// <summary>Der Ablauf einer Sicherung: die Sicherung im Datenordner, die
/// Kopie am zweiten Sicherungsort und die Vermerke in den Einstellungen.</summary>
public static class Sicherungslauf
{
    // Win32-Codes für ein volles oder nicht erreichbares Laufwerk sowie
    // einen nicht erreichbaren Netzwerkordner.
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027); // Der Datenträger ist voll
    private const int ErrorDiskFull = unchecked((int)0x80070070); // Auf dem Datenträger ist nicht genug Speicherplatz vorhanden
    private const int ErrorNotReady = unchecked((int)0x80070015); // Das Gerät ist nicht betriebsbereit
    private const int ErrorBadNetpath = unchecked((int)0x80070035); // Der Netzwerkpfad wurde nicht gefunden.
    private const int ErrorBadNetName = unchecked((int)0x80070043); // Der Netzwerkname wurde nicht gefunden.
    private const int ErrorNetworkUnreachable = unchecked((int)0x800704CF); // Das Netzwerk ist nicht erreichbar
    private const int ErrorDevNotExist = unchecked((int)0x80070037); // Das Netzwerkgerät ist nicht mehr vorhanden

    /// <summary>Sichert im Datenordner und kopiert die Sicherung, falls
    /// eingestellt, an den zweiten Sicherungsort. Ein unerreichbarer zweiter
    /// Ort lässt die Sicherung im Datenordner bestehen.</summary>
    public static Sicherungsergebnis Ausfuehren(
        BackupService backup, AppEinstellungen einstellungen, string anlass, DateTime jetzt)
    {
        string zip;
        try
        {
            // If Erstellen throws, no copy is attempted and LetztesBackup keeps its previous
            // value.
            zip = backup.Erstellen(anlass);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // LetztesBackup stays as it was, so Bewerte sees a failure time at or after the last
            // success and reports it as current.
            einstellungen.BackupFehlerZeit = jetzt;
            einstellungen.BackupFehlerText = Grund(ex);
            return new Sicherungsergebnis(
                null, null, "Die Sicherung ist fehlgeschlagen: " + Grund(ex));
        }

        // A success clears both failure fields, so an older failure no longer shows in the rating.
        einstellungen.LetztesBackup = jetzt;
        einstellungen.BackupFehlerZeit = null;
        einstellungen.BackupFehlerText = null;

        // Without a second folder both Kopie and Fehler are null, so the result counts as Ok.
        if (string.IsNullOrWhiteSpace(einstellungen.ZusatzBackupOrdner))
        {
            return new Sicherungsergebnis(zip, null, null);
        }
        // A failed copy still returns the ZIP path, so Ok is false even though the local backup
        // exists.
        var (kopie, fehler) = Kopieren(backup, einstellungen, zip, jetzt);
        return new Sicherungsergebnis(zip, kopie, fehler);
    }

    /// <summary>Kopiert die ZIP-Datei aus dem Datenordner an den zweiten
    /// Sicherungsort und vermerkt Erfolg oder Fehler in den Einstellungen.</summary>
    public static (string? Kopie, string? Fehler) Kopieren(
        BackupService backup, AppEinstellungen einstellungen, string zip, DateTime jetzt)
    {
        // Kopieren is public and checks the folder again, so it can be called on its own for an
        // existing ZIP.
        var ordner = einstellungen.ZusatzBackupOrdner;
        if (string.IsNullOrWhiteSpace(ordner))
        {
            return (null, null);
        }
        // The Bestandskennung must be set before it is passed to KopiereNach below.
        einstellungen.BestandskennungSicherstellen();
        try
        {
            var kopie = backup.KopiereNach(zip, ordner, einstellungen.Bestandskennung);
            einstellungen.LetztesZusatzBackup = jetzt;
            einstellungen.ZusatzBackupFehlerZeit = null;
            einstellungen.ZusatzBackupFehlerText = null;
            return (kopie, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the copy-failure fields change; LetztesZusatzBackup keeps its old value, so
            // Bewerte warns as long as this failure is the newer one.
            einstellungen.ZusatzBackupFehlerZeit = jetzt;
            einstellungen.ZusatzBackupFehlerText = Grund(ex);
            return (null, "Die Sicherung ist im Datenordner, aber nicht am " +
                "zweiten Sicherungsort „" + ordner + "“ angekommen: " + Grund(ex));
        }
    }

    /// <summary>Ein lesbarer Grund für eine fehlgeschlagene Datensicherung.</summary>
    public static string Grund(Exception ex)
    {
        // HResult codes are checked only for IOException; DirectoryNotFoundException and
        // DriveNotFoundException derive from it and reach the second branch, after the disk-full
        // test.
        if (ex is IOException)
        {
            var code = ex.HResult;
            if (code == ErrorHandleDiskFull || code == ErrorDiskFull)
                return "Auf dem Laufwerk ist nicht genug Platz frei.";
            if (ex is DirectoryNotFoundException || ex is DriveNotFoundException ||
                code == ErrorNotReady || code == ErrorDevNotExist)
                return "Der Ordner ist nicht erreichbar – ist der " +
                    "USB-Stick bzw. das Laufwerk angeschlossen?";
            if (code == ErrorBadNetpath || code == ErrorBadNetName ||
                code == ErrorNetworkUnreachable)
                return "Der Netzwerkordner ist nicht erreichbar – besteht " +
                    "die Verbindung zum NAS bzw. Netzwerk?";
        }
        // UnauthorizedAccessException is not an IOException, so it is tested on its own.
        if (ex is UnauthorizedAccessException)
            return "Josta hat keine Schreibrechte für diesen Ordner.";
        // Any other exception falls back to its own Message, unchanged.
        return ex.Message;
    }
}
