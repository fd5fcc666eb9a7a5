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
