/*
 * The folders and files inside the data folder: database (current or former name), archive,
 * documents, templates, backups, logs, settings, lock file and pending restore. App start creates
 * it, which creates the folders; DienstKonfiguration shares it as IDatenpfade with the services.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Die Ordner und Dateien im Datenordner (<see cref="Basis"/>): Datenbank, Archiv, Dokumente,
/// Vorlagen, Sicherungen, Protokolle und die Einstellungen dieses PCs.
/// </summary>
public sealed class Datenpfade : IDatenpfade
{
    /// <summary>Der Dateiname der Datenbank unter dem früheren Programmnamen.</summary>
    public const string FruehererDatenbankname = "gewerbe.db";

    /// <summary>Der Dateiname der Datenbank unter dem heutigen Programmnamen (wie die Sicherungen).</summary>
    public static readonly string Datenbankname = Namensumstellung.SicherungPraefix.TrimEnd('_') + ".db";

    /// <summary>Die Dateien, die SQLite neben der Datenbank führt (Endungen an ihren Namen).</summary>
    public static readonly IReadOnlyList<string> DatenbankBegleiter = ["-wal", "-shm", "-journal"];

    public Datenpfade(string basis)
    {
        Basis = Path.GetFullPath(basis);
        foreach (var ordner in new[] { Basis, Archiv, Dokumente, Vorlagen, Backups, Logs })
            Directory.CreateDirectory(ordner);
        DatenbankNeuBestimmen();
    }

    public string Basis { get; }
    public string Datenbank { get; private set; } = "";
    public string Archiv => Path.Combine(Basis, "Archiv");
    public string Dokumente => Path.Combine(Basis, "Dokumente");
    public string Vorlagen => Path.Combine(Basis, "Vorlagen");
    public string Backups => Path.Combine(Basis, "Backups");
    public string Logs => Path.Combine(Basis, "Logs");
    public string Einstellungen => Path.Combine(Basis, "einstellungen.json");

    /// <summary>Offen gehalten, solange eine Programminstanz mit diesem Datenordner arbeitet.</summary>
    public string Sperrdatei => Path.Combine(Basis, "sperre.lock");

    /// <summary>Eine Sicherung, die beim nächsten Start vor dem Öffnen der Datenbank eingesetzt wird.</summary>
    public string VorgemerkteWiederherstellung => Path.Combine(Basis, "wiederherstellung.vorgemerkt");

    public string Absolut(string relativerPfad) =>
        Path.IsPathRooted(relativerPfad) ? relativerPfad : Path.GetFullPath(Path.Combine(Basis, relativerPfad));

    /// <summary>Die Datenbank, die im Ordner liegt – unter dem heutigen, sonst dem früheren Namen; null, wenn keine.</summary>
    public static string? DatenbankIn(string ordner) =>
        new[] { Datenbankname, FruehererDatenbankname }.Select(n => Path.Combine(ordner, n)).FirstOrDefault(File.Exists);

    /// <summary>Setzt <see cref="Datenbank"/> auf die Datei, die tatsächlich gilt; ohne Datenbank auf den heutigen Namen.</summary>
    public void DatenbankNeuBestimmen() => Datenbank = DatenbankIn(Basis) ?? Path.Combine(Basis, Datenbankname);
}
