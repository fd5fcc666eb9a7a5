/*
 * Creates short-lived working folders under Temp for file operations on PDFs and deletes them
 * again, ignoring a failed delete. BelegPdfErzeuger uses one for batch PDFs, ERechnungErzeuger for
 * ZUGFeRD.
 */
using Gewerbe.Core.Aktualisierung;

namespace Gewerbe.Documents;

/// <summary>
/// Kurzlebige Arbeitsordner unter Temp für Dateioperationen auf PDFs (z. B. <c>stapel-…</c>, <c>zugferd-…</c>).
/// </summary>
internal static class Arbeitsordner
{
    /// <summary>Legt einen neuen, leeren Ordner <c>{zweck}-{32 Hexziffern}</c> an und gibt seinen Pfad zurück.</summary>
    public static string Neu(string zweck)
    {
        var pfad = Path.Combine(Path.GetTempPath(), Updates.ProduktKennung, $"{zweck}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(pfad);
        return pfad;
    }

    /// <summary>Entfernt den Ordner samt Inhalt; ein Fehler beim Löschen bleibt ohne Folgen für den Aufrufer.</summary>
    public static void Loeschen(string pfad)
    {
        try
        {
            if (Directory.Exists(pfad))
                Directory.Delete(pfad, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Reste räumt die Namensumstellung beim nächsten Start fort.
        }
    }
}
