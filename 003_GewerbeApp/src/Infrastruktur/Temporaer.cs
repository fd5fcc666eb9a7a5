/*
 * Writes content to its own temporary file in the Tresor's temp folder, which clears older copies
 * by itself. App start sets Tresor; e-mail sending, the PDF and document previews and the calendar
 * file of an appointment call Datei.
 */
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Temporäre Dateien im Temp-Ordner des Tresors, der ältere Kopien selbst aufräumt.</summary>
public static class Temporaer
{
    /// <summary>Der Tresor des Datenordners; beim Start gesetzt.</summary>
    public static Tresor Tresor { get; set; } = null!;

    /// <summary>Schreibt den Inhalt in eine eigene temporäre Datei und gibt ihren Pfad zurück.</summary>
    public static string Datei(string dateiname, byte[] inhalt) => Tresor.Temporaer(dateiname, inhalt);
}
