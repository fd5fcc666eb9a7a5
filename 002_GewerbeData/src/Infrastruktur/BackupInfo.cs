/*
 * Record for one backup file whose computed properties turn the nullable encryption flag and the
 * byte size into display text through Megabyte.
 */
namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Sicherungsdatei. Die <see cref="Groesse"/> ist die Dateigröße der
/// Sicherungsdatei auf dem Datenträger – nicht der Inhalt der Datenbank.
/// </summary>
public sealed record BackupInfo(
    string Pfad, string Dateiname, DateTime Zeitpunkt, string Anlass,
    long Groesse, bool? Verschluesselt = false)
{
    /// <summary>
    /// Sichtbare Kennzeichnung der Schutzebene:
    /// verschlüsselt / – / unbekannt.
    /// </summary>
    public string Schutz => Verschluesselt switch
    {
        true => "verschlüsselt",
        false => "–",
        null => "unbekannt",
    };

    /// <summary>Sichtbare Megabyte-Angabe mit Nachkommastelle.</summary>
    public string GroesseText => Megabyte(Groesse);

    /// <summary>
    /// Formatiert eine Byte-Anzahl:
    /// unter 0,1 MB "&lt; 0,1 MB", sonst eine Nachkommastelle.
    /// </summary>
    public static string Megabyte(long bytes)
    {
        // 104858 is 0.1 × 1048576 (104857.6) rounded up; zero bytes skip this branch and print
        // "0.0 MB".
        if (bytes > 0 && bytes < 104858L)
            return $"< {0.1:N1} MB";
        // Example: 1572864 bytes / 1048576 gives "1.5 MB"; N1 uses the current culture's
        // separators.
        return $"{bytes / (1024.0 * 1024.0):N1} MB";
    }
}
