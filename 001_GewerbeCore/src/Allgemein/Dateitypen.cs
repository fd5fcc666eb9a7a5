/*
 * Lists the extensions of programs and scripts, which are never opened or filed, and builds the
 * user message for such a file. AnliegenService, Extern, the document preview and
 * AnliegenViewModel check files through it before they open or store them.
 */
namespace Gewerbe.Core.Allgemein;

/// <summary>Dateitypen, die Programme oder Skripte sind und daher nie geöffnet oder abgelegt werden.</summary>
public static class Dateitypen
{
    private static readonly HashSet<string> Ausfuehrbar = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".msi", ".msp", ".scr", ".pif", ".cpl", ".dll", ".ps1", ".psm1",
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".lnk", ".reg", ".msc", ".application",
    };

    /// <summary>Ist die Datei nach ihrer Endung ein Programm oder Skript? Angehängte Punkte und Leerzeichen zählen nicht.</summary>
    public static bool IstAusfuehrbar(string pfad) => Ausfuehrbar.Contains(Path.GetExtension(pfad.TrimEnd('.', ' ')));

    /// <summary>Die Meldung für eine gesperrte Datei.</summary>
    public static string Gesperrt(string pfad) =>
        $"„{Path.GetFileName(pfad)}“ ist ein Programm oder Skript und wird aus Sicherheitsgründen nicht geöffnet.";
}
