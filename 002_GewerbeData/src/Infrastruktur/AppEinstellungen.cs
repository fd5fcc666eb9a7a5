/*
 * The settings of this PC, kept in einstellungen.json in the data folder rather than the database:
 * appearance, folders, backup state, window, lock time, licence server and calendar export. App
 * start loads it; DienstKonfiguration shares it with the services and pages, which save it back.
 */
using System.Text.Json;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>Die Einstellungen dieses PCs (einstellungen.json im Datenordner), nicht in der Datenbank.</summary>
public sealed class AppEinstellungen
{
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    public string Darstellung { get; set; } = "System";
    public string? ScanOrdner { get; set; }
    public string? ZusatzBackupOrdner { get; set; }

    /// <summary>Kennt den Datenbestand im zweiten Sicherungsort (Unterordner je Bestand).</summary>
    public string? Bestandskennung { get; set; }

    public bool BackupBeimBeenden { get; set; } = true;
    public DateTime? LetztesBackup { get; set; }
    public DateTime? BackupFehlerZeit { get; set; }
    public string? BackupFehlerText { get; set; }
    public DateTime? LetztesZusatzBackup { get; set; }
    public DateTime? ZusatzBackupFehlerZeit { get; set; }
    public string? ZusatzBackupFehlerText { get; set; }
    public bool EinrichtungGezeigt { get; set; }
    public double? FensterBreite { get; set; }
    public double? FensterHoehe { get; set; }
    public bool FensterMaximiert { get; set; }
    public DateOnly? FristenGeprueftAm { get; set; }
    public DateTime? UpdateGeprueftAm { get; set; }

    /// <summary>Programmsperre nach so vielen Minuten ohne Eingabe; 0 = nie.</summary>
    public int SperreNachMinuten { get; set; }

    /// <summary>Adresse des Lizenzservers; die Vorgabe zeigt auf diesen Rechner.</summary>
    public string LizenzDienst { get; set; } = "http://127.0.0.1:5089/";

    /// <summary>Update-Quelle (Ordner oder Adresse); die Vorgabe zeigt auf diesen Rechner.</summary>
    public string UpdateQuelle { get; set; } = "http://127.0.0.1:5090/";

    /// <summary>Öffentlicher Schlüssel, mit dem das Update-Verzeichnis signiert sein muss.</summary>
    public string UpdateSchluessel { get; set; } = "";

    public string TermineAnsicht { get; set; } = "Liste";
    public KalenderExportAuswahl KalenderExport { get; set; } = new();

    /// <summary>Setzt den zweiten Sicherungsort; dessen bisheriger Stand und Fehler gelten dann nicht mehr.</summary>
    public void ZusatzBackupOrdnerSetzen(string? ordner)
    {
        ZusatzBackupOrdner = ordner;
        LetztesZusatzBackup = null;
        ZusatzBackupFehlerZeit = null;
        ZusatzBackupFehlerText = null;
    }

    /// <summary>Vergibt die Bestandskennung einmalig.</summary>
    public void BestandskennungSicherstellen() => Bestandskennung ??= Guid.NewGuid().ToString("N")[..8];

    /// <summary>Liest die Einstellungen; eine fehlende oder unlesbare Datei ergibt die Vorgaben.</summary>
    public static AppEinstellungen Laden(string pfad)
    {
        try
        {
            return File.Exists(pfad) ? JsonSerializer.Deserialize<AppEinstellungen>(File.ReadAllText(pfad)) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// <summary>Schreibt über eine Zwischendatei, sodass nie eine halbe Datei liegt.</summary>
    public void Speichern(string pfad)
    {
        File.WriteAllText(pfad + ".tmp", JsonSerializer.Serialize(this, Format));
        File.Move(pfad + ".tmp", pfad, true);
    }
}

/// <summary>Die zuletzt gewählten Optionen des Kalenderexports.</summary>
public sealed class KalenderExportAuswahl
{
    public bool Termine { get; set; } = true;
    public bool ErledigteTermine { get; set; }
    public bool Rechnungen { get; set; } = true;
    public bool Zahlungen { get; set; } = true;
    public bool Angebote { get; set; } = true;
    public bool Steuer { get; set; } = true;
    public int? TerminErinnerung { get; set; } = 30;
    public bool FristErinnerung { get; set; } = true;
    public string Kalendername { get; set; } = "Termine & Fristen";
}
