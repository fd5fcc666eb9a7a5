/*
 * Runs the setup wizard, either automatically once at startup when the data is still empty or on
 * request later. BeimStartAsync decides whether to start and then calls StartenAsync, which
 * refuses to run while write protection is active. StartenAsync uses a flag to ignore a call that
 * arrives while a run is still in progress. Before it shows the modal window, it marks the wizard
 * as shown and saves the settings. Afterwards it chooses among a follow-up action, a success
 * message and navigation to the overview.
 */
using System.IO;
using Gewerbe.App.Fenster;
using Gewerbe.App.Module.Profil;
using Gewerbe.App.Module.Uebersicht;
using Gewerbe.Core.Profil;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Startet den Einrichtungsassistenten bei leerer Datenbank – automatisch beim ersten
/// Start, später jederzeit aus der Hilfe. Ob er automatisch startet, entscheidet
/// <see cref="Einrichtung"/>, die Oberfläche liegt in <see cref="EinrichtungFenster"/>.
/// </summary>
public sealed class Einrichtungsassistent
{
    public const string SpaeterHinweis =
        "Kein Problem – Sie finden den Einrichtungsassistenten jederzeit unter " +
        "„Hilfe & Feedback“ > „Einrichtungsassistent starten“.";

    private readonly IServiceProvider _dienste;
    private readonly AppEinstellungen _einstellungen;
    private readonly Datenpfade _pfade;
    private readonly ProfilService _profil;
    private readonly Schreibschutz _schutz;
    private readonly IDialogService _dialoge;
    private readonly Navigation _navigation;
    private readonly Benachrichtigung _info;
    private bool _laeuft;

    public Einrichtungsassistent(IServiceProvider dienste, AppEinstellungen einstellungen,
        Datenpfade pfade, ProfilService profil, Schreibschutz schutz,
        IDialogService dialoge, Navigation navigation, Benachrichtigung info)
    {
        _dienste = dienste;
        _einstellungen = einstellungen;
        _pfade = pfade;
        _profil = profil;
        _schutz = schutz;
        _dialoge = dialoge;
        _navigation = navigation;
        _info = info;
    }

    /// <summary>
    /// Beim Start prüfen, ob der Assistent automatisch starten soll (leerer Datenbestand,
    /// noch nicht gezeigt, kein Schreibschutz).
    /// </summary>
    public async Task BeimStartAsync()
    {
        // Cheap exit before any database query. SollAutomatischStarten checks the same flag again,
        // together with write protection, the profile, customers and documents.
        if (_einstellungen.EinrichtungGezeigt)
        {
            return;
        }

        var stand = await _profil.EinrichtungsstandAsync();
        if (!Einrichtung.SollAutomatischStarten(
                _einstellungen.EinrichtungGezeigt, _schutz.Aktiv, await _profil.LadenAsync(), stand.HatKunden, stand.HatBelege))
        {
            return;
        }

        Log.Information("Leerer Datenbestand – Einrichtungsassistent startet");
        await StartenAsync(automatisch: true);
    }

    public async Task StartenAsync(bool automatisch = false)
    {
        // Plain bool, not synchronised. A call that comes in while an earlier one is still
        // awaiting or showing the window returns without doing anything.
        if (_laeuft)
        {
            return;
        }

        // Checked before _laeuft is set, so a refusal here leaves the flag untouched and does not
        // mark the wizard as shown.
        if (_schutz.Aktiv)
        {
            _dialoge.Hinweis("Einrichtungsassistent",
                "Der Einrichtungsassistent speichert Ihre Angaben – das geht gerade nicht." +
                "\n\n" + _schutz.Meldung);
            return;
        }

        _laeuft = true;
        try
        {
            // EinrichtungViewModel is registered as transient, so every run gets a new view model
            // with no answers left over from an earlier run.
            var vm = _dienste.GetRequiredService<EinrichtungViewModel>();
            await vm.LadenAsync();

            // Als erledigt merken, sobald der Assistent gestartet wird (egal wie er endet).
            _einstellungen.EinrichtungGezeigt = true;
            // A failed save is only logged. The flag stays true in memory, so the wizard will not
            // start automatically again in this session, but it may on the next start.
            try
            {
                _einstellungen.Speichern(_pfade.Einstellungen);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "Einstellungen nach dem Start des Einrichtungsassistenten nicht gespeichert");
            }

            DialogService.Modal(new EinrichtungFenster(vm));

            if (vm.SpaeterGewaehlt)
            {
                _dialoge.Hinweis("Einrichtungsassistent", SpaeterHinweis);
            }

            // A follow-up action chosen in the wizard replaces both the success message and the
            // navigation.
            if (vm.Folgeaktion is { } folgeaktion)
            {
                await folgeaktion();
            }
            else
            {
                if (!vm.SpaeterGewaehlt)
                {
                    _info.Zeige("Einrichtung abgeschlossen – viel Erfolg mit Obtelix!");
                }
                // Nach "Jetzt noch nicht" bleiben – der Hinweis oben genügt.
                if (automatisch || !vm.SpaeterGewaehlt)
                {
                    await _navigation.GeheZuAsync<UebersichtViewModel>(null, true);
                }
            }
        }
        finally
        {
            // Runs even if loading, saving or the follow-up action throws, so the wizard can be
            // started again.
            _laeuft = false;
        }
    }
}
