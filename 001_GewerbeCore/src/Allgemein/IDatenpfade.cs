/*
 * Gives the application's storage locations as strings. Absolut turns a path stored relative in a
 * record into an absolute one, so records can keep relative paths.
 */
namespace Gewerbe.Core.Allgemein;

/// <summary>
/// Zentrale Dateipfade der Anwendung.
/// </summary>
public interface IDatenpfade
{
    string Basis { get; }
    string Datenbank { get; }
    string Archiv { get; }
    string Dokumente { get; }
    string Vorlagen { get; }
    string Backups { get; }
    string Logs { get; }
    string Einstellungen { get; }

    /// <summary>
    /// Gibt einen absoluten Pfad für ein relativ im Datensatz abgelegtes Dokument
    /// zurück, z. B. <c>Absolut(beleg.PdfPfad)</c>.
    /// </summary>
    string Absolut(string relativerPfad);
}
