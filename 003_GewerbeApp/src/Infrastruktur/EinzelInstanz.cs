/*
 * Prevents two instances from working on one data folder. On the same machine it uses a named
 * mutex whose name is derived from the folder path. Across machines it uses a lock file that stays
 * open and allows others only to read it. Erwerben takes the mutex first and then the file; if the
 * file is held elsewhere, it gives the mutex back. Dispose closes the file, deletes it, and
 * releases the mutex.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Stellt sicher, dass pro Datenordner nur eine Obtelix-Instanz läuft – auf diesem Rechner
/// über einen Mutex, rechnerübergreifend über eine offen gehaltene Sperrdatei.
/// </summary>
public sealed class EinzelInstanz : IDisposable
{
    private readonly System.Threading.Mutex _mutex;
    private readonly FileStream _sperre;
    private readonly string _sperrPfad;

    private EinzelInstanz(System.Threading.Mutex mutex, FileStream sperre, string sperrPfad)
    {
        _mutex = mutex;
        _sperre = sperre;
        _sperrPfad = sperrPfad;
    }

    /// <summary>
    /// Erwirbt die Sperre für den Datenordner. Ist schon eine Instanz aktiv, wird
    /// <paramref name="grund"/> gefüllt und <c>null</c> zurückgegeben.
    /// </summary>
    public static EinzelInstanz? Erwerben(Datenpfade pfade, out string grund)
    {
        // The hex form of the SHA-256 is cut to 16 characters, giving an 8-byte key. Lower-casing
        // makes paths that differ only in letter case share one mutex, while other spellings of
        // the same folder produce different keys.
        string schluessel = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(pfade.Basis.ToLowerInvariant()))).Substring(0, 16);
        // The mutex is requested already owned. If neu is false the name already existed and this
        // thread does not own it, so it is only disposed, never released.
        var mutex = new System.Threading.Mutex(true, "Gewerbe_" + schluessel, out bool neu);
        if (!neu)
        {
            mutex.Dispose();
            grund = "Obtelix ist mit diesen Daten bereits geöffnet. Bitte verwenden Sie das " +
                    "vorhandene Fenster.";
            return null;
        }

        // Die Sperrdatei bleibt offen, solange die Instanz läuft; ihr Schließen gibt die Sperre frei.
        FileStream? sperre = null;
        try
        {
            // FileShare.Read lets LeseSperrinfo read the file. Another instance trying to open it
            // ReadWrite gets an IOException for as long as this stream stays open.
            sperre = new FileStream(
                pfade.Sperrdatei, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            // Clears content left behind by an instance that ended without deleting the file.
            sperre.SetLength(0);
            byte[] info = Encoding.UTF8.GetBytes(
                $"{Environment.MachineName}|{Environment.UserName}|{DateTime.Now:dd.MM.yyyy HH:mm}");
            sperre.Write(info);
            sperre.Flush();
            grund = "";
            return new EinzelInstanz(mutex, sperre, pfade.Sperrdatei);
        }
        catch (IOException)
        {
            sperre?.Dispose();
            string info = LeseSperrinfo(pfade.Sperrdatei);
            mutex.ReleaseMutex();
            mutex.Dispose();
            grund = "Die Daten sind bereits auf einem anderen Rechner geöffnet" + info + "." +
                    "\n\nBitte Obtelix dort zuerst beenden.";
            return null;
        }
    }

    private static string LeseSperrinfo(string pfad)
    {
        try
        {
            using var lesen = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var leser = new StreamReader(lesen);
            string[] teile = leser.ReadToEnd().Split('|');
            // With any other number of parts, for example when a machine or user name contains
            // '|', no detail is added. The text starts with a space because the caller places it
            // directly after a word and adds the final period.
            return teile.Length == 3 ? $" (Rechner {teile[0]}, Benutzer {teile[1]}, seit {teile[2]})" : "";
        }
        catch (IOException)
        {
            return "";
        }
    }

    public void Dispose()
    {
        // The stream is closed first because the open handle does not allow deletion. A delete
        // that fails, for example because someone is still reading the file, is ignored.
        _sperre.Dispose();
        try
        {
            File.Delete(_sperrPfad);
        }
        catch (IOException)
        {
        }
        // ReleaseMutex only succeeds on the thread that acquired the mutex, so Dispose has to run
        // on the same thread that called Erwerben.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
