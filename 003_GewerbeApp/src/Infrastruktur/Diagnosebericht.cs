/*
 * Builds a plain-text support report from runtime, screen, settings and vault details, then
 * appends warning and error lines from recent log files. Protokoll reads the log folder afresh on
 * each call. The finished text goes to Feedback.Bereinige together with pairs of folder paths or
 * user and machine names and their placeholders. The class keeps no state beyond the injected
 * paths, vault and settings.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Gewerbe.App.Oberflaeche;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Hilfe;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Erzeugt einen technischen Bericht mit Systemangaben und Protokollauszug, persönliche Pfade und Namen werden ersetzt.</summary>
public sealed partial class Diagnosebericht
{
    private readonly IDatenpfade _pfade;

    private readonly Tresor _tresor;

    private readonly AppEinstellungen _einstellungen;

    /// <summary>
    /// Cap on collected log lines. When it is exceeded, only the newest lines are kept.
    /// </summary>
    private const int MaxProtokollzeilen = 200;

    /// <summary>
    /// Age window in days, used both to select log files and in the report heading.
    /// </summary>
    private const int Tage = 7;

    public Diagnosebericht(IDatenpfade pfade, Tresor tresor, AppEinstellungen einstellungen)
    {
        _pfade = pfade;
        _tresor = tresor;
        _einstellungen = einstellungen;
    }

    /// <summary>
    /// Marks the start of a log entry. Lines without this prefix continue the previous entry.
    /// Matching times out after 1000 ms.
    /// </summary>
    [GeneratedRegex("^\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2}", RegexOptions.None, 1000)]
    private static partial Regex ZeitstempelRegex();

    public string Erzeuge()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendLine($"Josta {Produkt.Version} – technischer Bericht vom {DateTime.Now:dd.MM.yyyy HH:mm}");
        stringBuilder.AppendLine(new string('=', 60));
        stringBuilder.AppendLine($"Windows:        {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        stringBuilder.AppendLine($".NET:           {RuntimeInformation.FrameworkDescription}");
        stringBuilder.AppendLine($"Sprache:        {CultureInfo.InstalledUICulture.Name}");
        stringBuilder.AppendLine($"Bildschirm:     {SystemParameters.PrimaryScreenWidth:0} × {SystemParameters.PrimaryScreenHeight:0} (logisch)");
        stringBuilder.AppendLine($"Darstellung:    {_einstellungen.Darstellung}{(Darstellung.IstDunkel ? " (dunkel)" : "")}");
        stringBuilder.AppendLine($"Verschlüsselt:  {(_tresor.Aktiv ? "ja" : "nein")}");
        stringBuilder.AppendLine($"Datenbank:      {Feedback.Groesse(Dateigroesse(_pfade.Datenbank))}");
        stringBuilder.AppendLine($"Scan-Ordner:    {(string.IsNullOrWhiteSpace(_einstellungen.ScanOrdner) ? "nein" : "ja")}");
        string zusatzOrdner = string.IsNullOrWhiteSpace(_einstellungen.ZusatzBackupOrdner) ? " nein" : " ja";
        string zuletzt = _einstellungen.LetztesZusatzBackup is DateTime letztes ? $", zuletzt {letztes:dd.MM.yyyy}" : "";
        string zusatzFehler = _einstellungen.ZusatzBackupFehlerZeit is DateTime fehlerZeit ? $", Fehler am {fehlerZeit:dd.MM.yyyy}: {_einstellungen.ZusatzBackupFehlerText}" : "";
        stringBuilder.AppendLine($"Zusatzsicherung:{zusatzOrdner}{zuletzt}{zusatzFehler}");
        // The main backup line is written only when an error time is recorded, so it does not
        // appear at all without one.
        if (_einstellungen.BackupFehlerZeit is DateTime dateTime)
        {
            stringBuilder.AppendLine($"Sicherung:      Fehler am {dateTime:dd.MM.yyyy}: {_einstellungen.BackupFehlerText}");
        }
        stringBuilder.AppendLine();
        stringBuilder.AppendLine($"Protokoll – Warnungen und Fehler der letzten {Tage} Tage:");
        stringBuilder.AppendLine(new string('-', 60));
        List<string> list = Protokoll();
        // An empty list yields a "(keine)" marker so the section is never blank.
        if (list.Count == 0)
        {
            stringBuilder.AppendLine("(keine)");
        }
        foreach (string item in list)
        {
            stringBuilder.AppendLine(item);
        }
        return Feedback.Bereinige(stringBuilder.ToString(), new (string, string)[]
        {
            (_pfade.Basis, "<Datenordner>"),
            (AppContext.BaseDirectory, "<Programmordner>"),
            (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<Benutzerordner>"),
            (_einstellungen.ScanOrdner ?? "", "<Scan-Ordner>"),
            (_einstellungen.ZusatzBackupOrdner ?? "", "<Sicherungsordner>"),
            (Environment.UserName, "<Benutzer>"),
            (Environment.MachineName, "<PC>")
        });
    }

    /// <summary>
    /// Returns 0 for a missing database file, so the report still shows a size.
    /// </summary>
    private static long Dateigroesse(string pfad)
    {
        if (!System.IO.File.Exists(pfad))
        {
            return 0L;
        }
        return new System.IO.FileInfo(pfad).Length;
    }

    private List<string> Protokoll()
    {
        List<string> list = new List<string>();
        if (!Directory.Exists(_pfade.Logs))
        {
            return list;
        }
        DateTime now = DateTime.Now;
        DateTime grenze = now.AddDays(-Tage);
        // Files are selected by last write time and sorted by name. Lines inside a kept file are
        // not filtered by their own date.
        foreach (string logDatei in Directory.GetFiles(_pfade.Logs, "*.log").Where((string f) => File.GetLastWriteTime(f) >= grenze).Order())
        {
            string[] array;
            // Shared read, write and delete access lets a log file be read while another writer
            // still holds it open. A file that still throws IOException is skipped.
            try
            {
                using FileStream input = new FileStream(logDatei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using StreamReader streamReader = new StreamReader(input, Encoding.UTF8);
                // Removing carriage returns first lets the split on line feeds handle both CRLF
                // and LF files.
                array = streamReader.ReadToEnd().Replace("\r", "").Split('\n');
            }
            catch (IOException)
            {
                continue;
            }
            // The flag starts false for each file, so lines before its first timestamp are
            // dropped.
            bool flag = false;
            string[] array2 = array;
            for (int i = 0; i < array2.Length; i++)
            {
                string text = array2[i];
                if (ZeitstempelRegex().IsMatch(text))
                {
                    // Each timestamped line decides for itself and the untimestamped lines after
                    // it. An [ERR] line keeps its following trace lines, while an [INF] line drops
                    // them.
                    flag = text.Contains("[WRN]") || text.Contains("[ERR]") || text.Contains("[FTL]");
                }
                if (flag && text.Trim().Length > 0)
                {
                    // Lines over 400 characters are shortened with Grenzen.Kuerze and marked with
                    // " …".
                    list.Add((text.Length > 400) ? (Grenzen.Kuerze(text, 400) + " …") : text);
                }
            }
        }
        if (list.Count <= MaxProtokollzeilen)
        {
            return list;
        }
        // Keeps the newest 200 lines behind a "…" marker. With 250 lines, GetRange(50, 200)
        // returns entries 50 to 249, giving 201 lines.
        return ["…", .. list.GetRange(list.Count - MaxProtokollzeilen, MaxProtokollzeilen)];
    }
}
