/*
 * Sets or copies the Windows Zone.Identifier stream that marks files from the internet; elsewhere
 * and on drives without streams it does nothing. Extern sets it on files from outside, and
 * ArchivService, AnliegenService and Umschluesselung carry it over when they copy a file.
 */
namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Die Windows-Herkunftsmarke (Datenstrom „Zone.Identifier“), an der Windows Dateien aus dem
/// Internet erkennt. Auf Laufwerken ohne Datenströme (z. B. FAT32) entfällt sie still.
/// </summary>
public static class Herkunftsmarke
{
    private const string Strom = ":Zone.Identifier";

    /// <summary>Setzt die Marke mit dem gegebenen Inhalt.</summary>
    public static void Setze(string pfad, string inhalt)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { File.WriteAllText(pfad + Strom, inhalt); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }

    /// <summary>Überträgt eine vorhandene Marke der Quelle auf das Ziel.</summary>
    public static void Uebertrage(string quelle, string ziel)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { if (File.Exists(quelle + Strom)) File.Copy(quelle + Strom, ziel + Strom, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }
}
