/*
 * Turns any text into a file name valid on Windows (forbidden characters replaced, at most 100
 * characters) and builds the PDF name of a document. The print model factories, ArchivService, the
 * Anliegen, export and mail services and the App's temporary files call it.
 */
using Gewerbe.Core.Kunden;

namespace Gewerbe.Core.Belege.Druck;

/// <summary>Dateinamen, die unter Windows gültig sind.</summary>
public static class Dateinamen
{
    private static readonly char[] Verboten = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>Ersetzt unzulässige Zeichen durch „_“, kürzt auf 100 Zeichen; leer wird „Datei“.</summary>
    public static string Bereinige(string? name)
    {
        var s = new string((name ?? "").Select(c => char.IsControl(c) || Verboten.Contains(c) ? '_' : c).ToArray());
        s = Grenzen.Kuerze(s.Trim().TrimEnd('.'), 100).Trim();
        return s.Length == 0 ? "Datei" : s;
    }

    /// <summary>Die Endung (mit Punkt, klein geschrieben) des bereinigten Namens; ohne Endung leer.</summary>
    public static string Endung(string? name) => Path.GetExtension(Bereinige(name)).ToLowerInvariant();

    /// <summary>PDF-Dateiname eines Belegs: Art, Nummer und Kunde, z. B. „Rechnung RE-2025-0001 Muster GmbH.pdf“.</summary>
    public static string Fuer(Beleg beleg, Kunde kunde) =>
        Bereinige($"{beleg.Bezeichnung} {beleg.Nummer} {kunde.Anzeigename}") + ".pdf";
}
