namespace Gewerbe.Core.Verfahrensdoku;

/// <summary>
/// Die Systembeschreibung aus dem Stand der Daten: welche Ablage, welche Nummernkreise,
/// welches Backup.
/// </summary>
public sealed record SystemAngaben(
    string AppVersion,
    string Datenordner,
    bool Portabel,
    IReadOnlyList<(string Name, string Format)> Nummernkreise,
    string ZusatzBackupOrdner,
    bool BackupBeimBeenden,
    string ScanOrdner,
    bool Verschluesselt,
    bool Bankimport,
    int AnzahlArchivdateien);
