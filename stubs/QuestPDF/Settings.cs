// Stand-in for QuestPDF (not served by this machine's package registry): global settings; the
// drawing itself is handed on to PDFsharp.
namespace QuestPDF;

/// <summary>Globale Einstellungen der PDF-Erzeugung.</summary>
public static class Settings
{
    /// <summary>Ohne gesetzte Lizenzart wird kein Dokument erzeugt.</summary>
    public static Infrastructure.LicenseType? License { get; set; }
}
