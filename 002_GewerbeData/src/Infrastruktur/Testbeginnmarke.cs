/*
 * Keeps the earliest known trial start in a small text file as yyyy-MM-dd in the invariant
 * culture. Merke reads the file through Lese first and writes only when nothing readable is there
 * or the new date is earlier. A missing, oversized or unparsable file counts as no mark and gets
 * overwritten. IO and access errors are swallowed in both methods.
 */
using System.Globalization;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>Hält den Tag des Testbeginns in einer Datei außerhalb der
/// Datenbank fest. Gemerkt wird nur ein früherer Tag als der bereits
/// vermerkte; Fehler beim Lesen oder Schreiben werden übergangen.</summary>
public sealed class Testbeginnmarke
{
    private const string Format = "yyyy-MM-dd";

    public Testbeginnmarke(string pfad)
    {
        Pfad = pfad;
    }

    public string Pfad { get; }

    /// <summary>Der vermerkte Testbeginn, oder null, wenn die Datei fehlt,
    /// zu groß oder nicht lesbar ist.</summary>
    public DateOnly? Lese()
    {
        try
        {
            // A ten-character date fits well within 64 bytes; anything larger is treated as no
            // mark without being read.
            if (!File.Exists(Pfad) || new FileInfo(Pfad).Length > 64)
                return null;
            return DateOnly.TryParseExact(File.ReadAllText(Pfad).Trim(), Format,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var tag)
                ? tag
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Vermerkt den Testbeginn, sofern noch keiner oder ein späterer
    /// vermerkt ist und der Ordner der Datei besteht.</summary>
    public void Merke(DateOnly testbeginn)
    {
        // If the file holds day 5, Merke(day 7) returns here, while Merke(day 3) overwrites it.
        if (Lese() is { } vermerkt && vermerkt <= testbeginn)
            return;
        try
        {
            var ordner = Path.GetDirectoryName(Pfad);
            // The folder is never created; if it is missing, nothing is written.
            if (ordner is not null && !Directory.Exists(ordner))
                return;
            File.WriteAllText(Pfad, testbeginn.ToString(Format, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
