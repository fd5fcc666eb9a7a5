/*
 * Hands paths and web addresses to Windows for opening and rejects what the app refuses to launch.
 * Files go through the shell so that their associated program opens them, folders go to
 * explorer.exe at its fixed Windows location, and web addresses must be absolute http or https
 * URIs.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Programme und Ressourcen außerhalb der App öffnen. Ausführbare Dateien
/// werden nie gestartet; Dateien von außen erhalten eine Herkunftsmarke.
/// </summary>
public static class Extern
{
    /// <summary>Datei unverändert in ihrem vorgesehenen Programm öffnen.</summary>
    public static void Datei(string pfad, bool vonAussen = false)
    {
        // The executable check comes first, so a blocked file is neither marked nor started.
        if (Dateitypen.IstAusfuehrbar(pfad))
            throw new GeschaeftsregelException(Dateitypen.Gesperrt(pfad));
        // Files from outside get a ZoneTransfer marker text before the shell opens them.
        if (vonAussen)
            Herkunftsmarke.Setze(pfad, "[ZoneTransfer]\r\nZoneId=3\r\n");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pfad) { UseShellExecute = true });
    }

    /// <summary>Windows-Datei-Explorer (vertrauenswürdiger fester Pfad – nie PATH).</summary>
    public static string Explorer => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

    /// <summary>
    /// The quotes keep a path that contains spaces as a single argument to Explorer.
    /// </summary>
    public static void Ordner(string ordner) => System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo(Explorer, $"\"{ordner}\"") { UseShellExecute = false });

    /// <summary>
    /// /select, opens the containing folder with the file highlighted.
    /// </summary>
    public static void ImOrdnerZeigen(string datei) => System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo(Explorer, $"/select,\"{datei}\"") { UseShellExecute = false });

    public static void Adresse(string adresse)
    {
        // Relative text, plain file paths (which parse with the file scheme) and schemes such as
        // mailto all fail this test and throw.
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out var ziel)
            || (ziel.Scheme != Uri.UriSchemeHttps && ziel.Scheme != Uri.UriSchemeHttp))
            throw new GeschaeftsregelException("Die Adresse kann nicht geöffnet werden.");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ziel.AbsoluteUri) { UseShellExecute = true });
    }
}
