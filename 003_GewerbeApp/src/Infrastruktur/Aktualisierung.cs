/*
 * Holds the state of the update screen between the view and the update service, which does the
 * checking, downloading and staging. A check sets the offer or an error state, stores the check
 * time for the 60-day reminder and then applies any license revocations the service returned. A
 * download runs only from an offer, reports progress into the bound properties and can be
 * cancelled through a shared token source. After a successful download the version is staged, and
 * an immediate restart closes the main window while the restart flag is set. When the staged
 * package is an intermediate step, the flag it sets lets the caller resume through a fresh check
 * and download.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.Core.Aktualisierung;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Serilog;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Der Bereich „Hilfe &amp; Feedback“ > „Nach Updates suchen“.
///
/// Zwischen der Ansicht (Knöpfe, Textanzeige) und dem UpdateDienst (prüfen, herunterladen,
/// bereitstellen) liegt der Zustand hier.
/// </summary>
public sealed partial class Aktualisierung : ObservableObject
{
    private readonly UpdateDienst _dienst;
    private readonly IDialogService _dialoge;
    private readonly LizenzService _lizenz;
    private readonly AppEinstellungen _einstellungen;
    private readonly Datenpfade _pfade;
    /// <summary>
    /// Exists only while a download runs, so cancelling at any other time does nothing.
    /// </summary>
    private CancellationTokenSource? _abbruch;

    /// <summary>So viele Tage ohne Update-Suche erinnert Josta an die Lage.</summary>
    public const int ErinnerungNachTagen = 60;

    /// <summary>
    /// Every derived flag below is read from this state, so each is listed here to be refreshed
    /// when the state changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KannPruefen), nameof(IstVerfuegbar), nameof(Laedt), nameof(IstBereitgestellt), nameof(IstFehler))]
    private UpdateZustand _zustand;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AngebotTitel), nameof(AngebotZusatz))]
    private UpdateAngebot? _angebot;

    /// <summary>
    /// Holds a fraction between 0 and 1 rather than a percentage, or null when no amount is known.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FortschrittUnbestimmt), nameof(FortschrittProzent))]
    private double? _fortschritt;

    public Aktualisierung(UpdateDienst dienst, IDialogService dialoge, LizenzService lizenz, AppEinstellungen einstellungen, Datenpfade pfade)
    {
        _dienst = dienst;
        _dialoge = dialoge;
        _lizenz = lizenz;
        _einstellungen = einstellungen;
        _pfade = pfade;
        // Ohne gespeicherten Zeitpunkt zählt die Erinnerung ab jetzt.
        if (dienst.Moeglich && einstellungen.UpdateGeprueftAm is null)
        {
            // Without a stored time, the reminder counts from the first construction rather than
            // never firing.
            Merken(DateTime.Now);
        }
        // The backing fields are set directly because no view is bound yet during construction, so
        // no change notifications are needed.
        _zustand = dienst.Moeglich ? UpdateZustand.Bereit : UpdateZustand.NichtMoeglich;
        _statusText = dienst.Moeglich
            ? ""
            : "Updates per Knopfdruck gibt es in der Ordnerstruktur ab Version 0.6.0 (Josta.exe bzw. Gewerbe.exe mit den Ordnern „Programm“ und „Daten“).";
    }

    /// <summary>Prüfen ist immer möglich, solange nichts läuft – auch nach einem Fehler.</summary>
    public bool KannPruefen => Zustand is UpdateZustand.Bereit or UpdateZustand.Aktuell or UpdateZustand.Fehler;

    /// <summary>Ist ein Update zum Herunterladen verfügbar?</summary>
    public bool IstVerfuegbar => Zustand == UpdateZustand.Verfuegbar;

    /// <summary>Arbeitet Josta gerade (Prüfung oder Download)?</summary>
    public bool Laedt => Zustand is UpdateZustand.Pruefe or UpdateZustand.Laedt;

    public bool IstBereitgestellt => Zustand == UpdateZustand.Bereitgestellt;

    public bool IstFehler => Zustand == UpdateZustand.Fehler;

    /// <summary>Ohne Wert läuft die Fortschrittsleiste unbestimmt.</summary>
    public bool FortschrittUnbestimmt => Fortschritt is null;

    /// <summary>
    /// Scales the fraction for the progress bar, for example 0.42 becomes 42, and null becomes 0.
    /// </summary>
    public double FortschrittProzent => (Fortschritt ?? 0) * 100;

    /// <summary>Die grosse Zeile: „Version 0.7.0 ist verfügbar“.</summary>
    public string? AngebotTitel => Angebot is { } a ? $"Version {a.Paket.Version} ist verfügbar" : null;

    /// <summary>
    /// Die kleine Zeile darunter: Größe, Veröffentlichung, der Hinweis auf den Zwischenschritt.
    /// Was fehlt, wird ausgelassen.
    /// </summary>
    public string? AngebotZusatz
    {
        get
        {
            if (Angebot is not { } angebot)
            {
                return null;
            }
            // Any part may be null and is dropped below, so an offer without a date that is not an
            // intermediate step shows only the size.
            var teile = new[]
            {
                Updates.Groesse(angebot.Paket.Groesse),
                angebot.Paket.Datum is { } datum ? $"veröffentlicht am {datum:dd.MM.yyyy}" : null,
                angebot.Zwischenschritt ? $"danach geht es gleich weiter auf {angebot.Neueste}" : null,
            };
            return string.Join(" · ", teile.Where(t => t is not null));
        }
    }

    /// <summary>Die bereitgestellte Version.</summary>
    public string? Anstehend { get; private set; }

    /// <summary>Soll Josta nach dem Schließen neu gestartet werden?</summary>
    public bool NeuStarten { get; private set; }

    /// <summary>Steigt der Dialog nach dem Schließen gleich wieder auf, um weiterzugehen?</summary>
    public bool Fortsetzen { get; private set; }

    /// <summary>Der Manifest-Ort – für die Anzeige.</summary>
    public string Server => _dienst.Server;

    /// <summary>
    /// Der Erinnerungstext, wenn seit der letzten Update-Suche 60 oder mehr Tage vergangen
    /// sind – sonst null.
    /// </summary>
    public string? Erinnerung(DateTime jetzt)
    {
        // Only a stored time counts, so installations without update support or without a recorded
        // check get no reminder.
        if (_dienst.Moeglich
            && _einstellungen.UpdateGeprueftAm is { } geprueft
            && (jetzt - geprueft).TotalDays >= ErinnerungNachTagen)
        {
            // The cast truncates, so 60.9 days reads as 60.
            return $"Sie haben seit {(int)(jetzt - geprueft).TotalDays} Tagen nicht nach Updates gesucht. Josta fragt nur auf Knopfdruck – "
                + "unter „Hilfe & Feedback“ > „Nach Updates suchen“.";
        }
        return null;
    }

    /// <summary>
    /// Merkt sich den Zeitpunkt der letzten Update-Suche (für die 60-Tage-Erinnerung).
    /// </summary>
    private void Merken(DateTime zeitpunkt)
    {
        // The value is kept in memory even if saving fails, so the reminder stays correct for the
        // current session.
        _einstellungen.UpdateGeprueftAm = zeitpunkt;
        try
        {
            _einstellungen.Speichern(_pfade.Einstellungen);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-access failures are caught here, so any other exception reaches the
            // caller, which in a check is the general catch below.
            Log.Warning(ex, "Zeitpunkt der Update-Suche nicht gespeichert");
        }
    }

    [RelayCommand]
    private async Task PruefenAsync()
    {
        if (!_dienst.Moeglich)
        {
            return;
        }
        // The progress is reset to null, so the bar runs as indeterminate while the check has no
        // measurable amount.
        Zustand = UpdateZustand.Pruefe;
        StatusText = "Suche nach Updates…";
        Fortschritt = null;
        try
        {
            Angebot = await _dienst.PruefeAsync();
            // The time is stored only after the service answered without an exception, so a failed
            // check does not postpone the reminder.
            Merken(DateTime.Now);
            if (Angebot is null)
            {
                Zustand = UpdateZustand.Aktuell;
                StatusText = $"Josta ist aktuell (Version {_dienst.Installiert}).";
            }
            else
            {
                Zustand = UpdateZustand.Verfuegbar;
                StatusText = "";
                Log.Information("Update verfügbar: {Version} (neueste {Neueste})", Angebot.Paket.Version, Angebot.Neueste);
            }
        }
        // Eine Geschäftsregel-Meldung ist keine Panne: ihr Text wird angezeigt.
        catch (GeschaeftsregelException ex)
        {
            // On either failure the previous offer is not cleared, but the Fehler state hides the
            // download controls because they depend on IstVerfuegbar.
            Zustand = UpdateZustand.Fehler;
            StatusText = ex.Message;
            Log.Warning("Update-Prüfung: {Meldung}", ex.Message);
        }
        catch (Exception ex)
        {
            Zustand = UpdateZustand.Fehler;
            StatusText = "Die Suche nach Updates ist fehlgeschlagen. Details stehen im Protokoll.";
            Log.Error(ex, "Update-Prüfung fehlgeschlagen");
        }
        // This runs after success and after both failures, so revocations the service holds are
        // applied even when the check itself reported an error.
        await SperrenUebernehmenAsync();
    }

    /// <summary>
    /// Die Update-Liste kann gesperrte Lizenzschlüssel mitbringen;
    /// <see cref="LizenzService.SperrenUebernehmenAsync"/> entfernt den eingetragenen Code,
    /// wenn er zu den Gesperrten gehört.
    /// </summary>
    private async Task SperrenUebernehmenAsync()
    {
        // With no revocations the license service is not called at all.
        if (_dienst.Sperren.Count == 0)
        {
            return;
        }
        try
        {
            if (await _lizenz.SperrenUebernehmenAsync(_dienst.Sperren))
            {
                Log.Warning("Die eingetragene Lizenz wurde vom Hersteller gesperrt – Code entfernt");
                _dialoge.Hinweis("Lizenz gesperrt",
                    "Dieser Lizenzcode wurde vom Hersteller gesperrt (zum Beispiel nach einer Rückbuchung). "
                    + "Ihre Daten bleiben vollständig lesbar und exportierbar. "
                    + "Bei Fragen erreichen Sie uns über „Hilfe & Feedback“.");
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the state and text of the check that just finished stay
            // as they were.
            Log.Error(ex, "Lizenzsperren übernehmen fehlgeschlagen");
        }
    }

    /// <summary>Die Änderungen des angebotenen Updates anzeigen.</summary>
    [RelayCommand]
    private void Neuigkeiten()
    {
        if (Angebot is { } angebot)
        {
            _dialoge.Aenderungen(angebot.Hinweise);
        }
    }

    /// <summary>
    /// Das angebotene Paket herunterladen, prüfen und für den nächsten Start bereitstellen.
    /// </summary>
    [RelayCommand]
    private async Task AktualisierenAsync()
    {
        if (Angebot is not { } angebot)
        {
            return;
        }
        Zustand = UpdateZustand.Laedt;
        // A new token source is created for each download and released in the finally block below.
        _abbruch = new CancellationTokenSource();
        // Progress<T> posts its callbacks to the context it was created on, so these property
        // changes reach the bound view on the UI thread. Anteil is formatted with P0, for example
        // 0.5 shows as "50 %" after the step text, and a null Anteil shows only the step text.
        var fortschritt = new Progress<UpdateFortschritt>(f =>
        {
            Fortschritt = f.Anteil;
            StatusText = f.Anteil is { } anteil ? $"{f.Schritt} {anteil:P0}" : f.Schritt;
        });
        try
        {
            await _dienst.VorbereitenAsync(angebot.Paket, fortschritt, _abbruch.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelling returns to the offer, so the user can start the download again without a
            // new check.
            Zustand = UpdateZustand.Verfuegbar;
            StatusText = "Das Herunterladen wurde abgebrochen.";
            return;
        }
        catch (GeschaeftsregelException ex)
        {
            Zustand = UpdateZustand.Fehler;
            StatusText = ex.Message;
            Log.Warning("Update {Version}: {Meldung}", angebot.Paket.Version, ex.Message);
            return;
        }
        catch (Exception ex)
        {
            Zustand = UpdateZustand.Fehler;
            StatusText = "Das Update ist fehlgeschlagen. Details stehen im Protokoll.";
            Log.Error(ex, "Update {Version} fehlgeschlagen", angebot.Paket.Version);
            return;
        }
        finally
        {
            // This runs before any of the returns above take effect, so Abbrechen becomes a no-op
            // as soon as the download ends in any way.
            _abbruch.Dispose();
            _abbruch = null;
        }
        Anstehend = angebot.Paket.Version;
        // An intermediate step leaves a newer version still to be fetched, and FortsetzenAsync
        // continues from there.
        Fortsetzen = angebot.Zwischenschritt;
        Zustand = UpdateZustand.Bereitgestellt;
        StatusText = $"Version {Anstehend} wird beim nächsten Start installiert.";
        Log.Information("Update {Version} geladen und geprüft", Anstehend);
        // The restart is offered only after the state and text already show the staged version, so
        // declining leaves the screen in its finished state.
        if (_dialoge.Bestaetigen("Update bereit", $"Josta {Anstehend} ist geladen und geprüft.\n\nBeim Neustart wird zuerst eine Sicherung Ihrer Daten erstellt. Sollte die neue Version nicht starten, kehrt Josta automatisch zur jetzigen Version zurück.",
            "Jetzt neu starten", "Beim nächsten Start"))
        {
            JetztNeuStarten();
        }
    }

    /// <summary>
    /// The null-conditional call makes this safe to bind while no download is running.
    /// </summary>
    [RelayCommand]
    private void Abbrechen() => _abbruch?.Cancel();

    /// <summary>
    /// Schließt das Hauptfenster, damit Josta mit der bereitgestellten Version neu startet.
    /// </summary>
    [RelayCommand]
    private void JetztNeuStarten()
    {
        // Without a staged version there is nothing to start into, so the window is not closed.
        if (Anstehend is null)
        {
            return;
        }
        // The flag is already true while the window is closing.
        NeuStarten = true;
        System.Windows.Application.Current.MainWindow?.Close();
        // The main window is read again after Close, because the close can be refused.
        var fenster = System.Windows.Application.Current.MainWindow;
        // Bleibt das Fenster offen, wird nicht neu gestartet.
        if (fenster is not null && fenster.IsVisible)
        {
            // A window that is still visible means the close was refused, so the flag is reset and
            // no restart follows.
            NeuStarten = false;
        }
    }

    /// <summary>Fortsetzen: prüft erneut und lädt gleich weiter, wenn es noch ein Update gibt.</summary>
    public async Task FortsetzenAsync()
    {
        // The fresh check picks up the next offer after an intermediate step, and it also applies
        // revocations again.
        await PruefenAsync();
        if (Zustand == UpdateZustand.Verfuegbar)
        {
            // The download runs only when the check ended with an offer, so an error or an
            // up-to-date result stops the chain.
            await AktualisierenAsync();
        }
    }
}
