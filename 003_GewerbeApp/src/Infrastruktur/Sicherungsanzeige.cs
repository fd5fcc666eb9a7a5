/*
 * Runs backups to the data folder and the second location, lets the user pick that location, notes
 * the outcome in the settings and keeps Lage current for the status bar. HauptViewModel holds it;
 * the settings and setup pages call SichernAsync and ZweitenOrtWaehlenAsync.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Gewerbe.Data.Infrastruktur;
using Serilog;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Führt Sicherungen aus, wählt den zweiten Sicherungsort und hält die Lage der Datensicherung
/// für die Anzeige aktuell.
/// </summary>
public sealed partial class Sicherungsanzeige : ObservableObject
{
    private readonly BackupService _backup;
    private readonly AppEinstellungen _einstellungen;
    private readonly Datenpfade _pfade;
    private readonly IDialogService _dialoge;

    public Sicherungsanzeige(BackupService backup, AppEinstellungen einstellungen, Datenpfade pfade, IDialogService dialoge)
    {
        _backup = backup;
        _einstellungen = einstellungen;
        _pfade = pfade;
        _dialoge = dialoge;
        Aktualisieren();
    }

    /// <summary>Die zuletzt bewertete Lage der Datensicherung.</summary>
    [ObservableProperty] private Sicherungslage _lage;

    /// <summary>Bewertet die Lage neu aus den Einstellungen.</summary>
    public void Aktualisieren() => Lage = Sicherungslage.Bewerte(_einstellungen, DateTime.Now);

    /// <summary>Sichert im Datenordner und am zweiten Ort und vermerkt das Ergebnis in den Einstellungen.</summary>
    public async Task<Sicherungsergebnis> SichernAsync(string anlass)
    {
        var ergebnis = await Task.Run(() => Sicherungslauf.Ausfuehren(_backup, _einstellungen, anlass, DateTime.Now));
        Speichern();
        Aktualisieren();
        if (!ergebnis.Ok)
        {
            Log.Warning("Datensicherung ({Anlass}): {Fehler}", anlass, ergebnis.Fehler);
        }
        return ergebnis;
    }

    /// <summary>
    /// Lässt den zweiten Sicherungsort wählen, prüft ihn und legt die neueste Sicherung dort ab.
    /// False, wenn abgebrochen oder der Ordner nicht beschreibbar ist.
    /// </summary>
    public async Task<bool> ZweitenOrtWaehlenAsync()
    {
        var ordner = _dialoge.OrdnerWaehlen("Zweiten Sicherungsort wählen");
        if (string.IsNullOrWhiteSpace(ordner))
        {
            return false;
        }
        _einstellungen.BestandskennungSicherstellen();
        try
        {
            await Task.Run(() => BackupService.PruefeZiel(ordner, _einstellungen.Bestandskennung!));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _dialoge.Fehler("Zweiter Sicherungsort", Sicherungslauf.Grund(ex));
            return false;
        }
        _einstellungen.ZusatzBackupOrdnerSetzen(ordner);
        // Die neueste Sicherung gleich an den neuen Ort kopieren, damit er nicht leer bleibt.
        if (_backup.Liste() is { Count: > 0 } sicherungen)
        {
            var (_, fehler) = await Task.Run(() => Sicherungslauf.Kopieren(_backup, _einstellungen, sicherungen[0].Pfad, DateTime.Now));
            if (fehler != null)
            {
                _dialoge.Fehler("Zweiter Sicherungsort", fehler);
            }
        }
        Speichern();
        Aktualisieren();
        return true;
    }

    private void Speichern()
    {
        try
        {
            _einstellungen.Speichern(_pfade.Einstellungen);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Einstellungen nach der Sicherung nicht gespeichert");
        }
    }
}
