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
