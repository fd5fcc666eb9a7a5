/*
 * Extracts one version's program files from an update zip into a target folder. It first finds the
 * folder holding Programm/<version>/ with Josta.exe or Gewerbe.exe. It then extracts only the
 * entries below that folder, skipping a top-level Daten folder and portable.flag. It refuses any
 * entry that would land outside the target and returns the number of files written.
 */
using System.IO.Compression;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Aktualisierung;

/// <summary>
/// Räumt ein geladenes Paket in den Tausch-Ordner. Das Paket enthält nur die
/// Programmdateien der einen Version — <c>Daten</c> und <c>portable.flag</c>
/// werden übersprungen, falls doch welche vorkommen.
/// </summary>
public static class Updatepaket
{
    /// <summary>
    /// Entpackt die Programmdateien einer Version in den Tausch-Ordner.
    /// </summary>
    /// <exception cref="GeschaeftsregelException">
    /// Wenn das Paket keine Programmdateien dieser Version enthält oder ein Eintrag
    /// aus dem Zielordner hinausführt.
    /// </exception>
    public static int Entpacke(string zipPfad, string version, string ziel)
    {
        using var archiv = ZipFile.OpenRead(zipPfad);
        var eintraege = archiv.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();

        // Die Programmdatei kann unter beiden Namen vorliegen.
        string? basis = null;
        foreach (var programm in new[] { "Josta.exe", "Gewerbe.exe" })
        {
            // Finds the program at any depth, such as "paket/Programm/1.2/Josta.exe", or at the
            // archive root without the leading slash. Josta.exe is tried first.
            var exeEnde = $"/Programm/{version}/{programm}";
            var gefunden = eintraege.FirstOrDefault(n =>
                n.EndsWith(exeEnde, StringComparison.OrdinalIgnoreCase)
                || n.Equals(exeEnde[1..], StringComparison.OrdinalIgnoreCase));
            if (gefunden is not null)
            {
                // basis keeps its trailing slash, such as "paket/Programm/1.2/", so the relative
                // names below start without one.
                basis = gefunden[..^programm.Length];
                break;
            }
        }
        if (basis is null)
            throw new GeschaeftsregelException($"Das Paket enthält keine Programmdateien für Version {version}.");

        // The trailing separator makes the prefix check exact: with target C:\U, a path such as
        // C:\U2\x would otherwise pass.
        var wurzel = Path.GetFullPath(ziel) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(wurzel);

        var entpackt = 0;
        foreach (var eintrag in archiv.Entries)
        {
            var name = eintrag.FullName.Replace('\\', '/');
            if (!name.StartsWith(basis, StringComparison.OrdinalIgnoreCase)) continue;
            var relativ = name[basis.Length..];
            if (relativ.Length == 0) continue;
            // Only a Daten folder directly under basis is skipped; one deeper down is extracted.
            var oberstes = relativ.Split('/')[0];
            if (oberstes.Equals("Daten", StringComparison.OrdinalIgnoreCase)
                || relativ.Equals("portable.flag", StringComparison.OrdinalIgnoreCase))
                continue; // bleibt unberührt

            var voll = Path.GetFullPath(Path.Combine(wurzel, relativ.Replace('/', Path.DirectorySeparatorChar)));
            if (!voll.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase))
                throw new GeschaeftsregelException("Das Paket enthält einen ungültigen Pfad – es wird nicht installiert.");
            // Directory entries are created but not counted.
            if (name.EndsWith('/'))
            {
                Directory.CreateDirectory(voll);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(voll)!);
            eintrag.ExtractToFile(voll, overwrite: true);
            entpackt++;
        }
        return entpackt;
    }
}
