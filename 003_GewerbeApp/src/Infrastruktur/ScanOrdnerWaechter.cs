/*
 * Picks up new scans from the folder named in the settings, hands them to the inbox service and
 * reports how many arrived. A file-system watcher and a one-minute poll both lead to the same
 * fetch; watcher events only restart a delay timer, so a burst of files ends in a single fetch
 * after a quiet period. Starten attaches the timer handlers once, and Neu rebuilds the watcher and
 * the poll whenever the settings change. A flag keeps fetches from overlapping, and no fetch runs
 * while the write protection is active.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Serilog;

namespace Gewerbe.App.Infrastruktur
{
    // Beobachtet den Scan-Ordner: er wird gelesen, sobald eine Datei dorthin geschrieben wird, und
    // außerdem regelmäßig; jeder neue Scan landet im Eingang.
    public sealed class ScanOrdnerWaechter : IDisposable
    {
        public ScanOrdnerWaechter(EingangService eingang, AppEinstellungen einstellungen, Benachrichtigung info, Schreibschutz schutz)
        {
            _eingang = eingang;
            _einstellungen = einstellungen;
            _info = info;
            _schutz = schutz;
        }

        private readonly EingangService _eingang;
        private readonly AppEinstellungen _einstellungen;
        private readonly Benachrichtigung _info;
        // Bei versperrtem Zugang wird nicht abgeholt.
        private readonly Schreibschutz _schutz;

        private readonly DispatcherTimer _abfrage = new() { Interval = TimeSpan.FromMinutes(1) };
        // Nach der letzten Änderung wird noch eine Weile gewartet, ehe abgeholt wird.
        private readonly DispatcherTimer _verzoegerung = new() { Interval = EingangService.Ruhezeit + TimeSpan.FromSeconds(2) };
        private FileSystemWatcher? _watcher;
        // Wer hier zugleich anstößt, würde denselben Ordner sonst zweimal parallel lesen.
        private bool _laeuft;

        public event EventHandler? EingangGeaendert;

        public void Starten()
        {
            // The handlers are attached here and not in Neu, so calling Neu again does not add
            // them a second time.
            _abfrage.Tick += async (_, _) => await AbholenAsync();
            // The delay timer stops itself in its tick, so each quiet period leads to a single
            // fetch.
            _verzoegerung.Tick += async (_, _) => { _verzoegerung.Stop(); await AbholenAsync(); };
            Neu();
        }

        // Nach einem Speichern der Einstellungen: der Ordner kann sich geändert oder geleert haben.
        public void Neu()
        {
            // The old watcher and poll are dropped first, so a blank or missing folder leaves
            // nothing running.
            _watcher?.Dispose();
            _watcher = null;
            _abfrage.Stop();

            if (string.IsNullOrWhiteSpace(_einstellungen.ScanOrdner) || !Directory.Exists(_einstellungen.ScanOrdner))
                return;

            try
            {
                _watcher = new FileSystemWatcher(_einstellungen.ScanOrdner)
                {
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };
                // Watcher events arrive on a pool thread; Anstossen moves the timer restart onto
                // the UI dispatcher.
                _watcher.Created += (_, _) => Anstossen();
                _watcher.Renamed += (_, _) => Anstossen();
            }
            catch (Exception ex)
            {
                // Without a watcher, the one-minute poll below still runs.
                Log.Warning(ex, "Scan-Ordner kann nicht überwacht werden – es wird nur regelmäßig nachgesehen");
            }

            // Einmal muss nachgesehen werden, auch ohne frisches Ereignis.
            _abfrage.Start();
            Anstossen();
        }

        private void Anstossen()
        {
            // Restarting on every event debounces: files arriving 1 s apart keep pushing the fetch
            // back until no event has come for the whole interval. Without an application, nothing
            // is scheduled.
            Application.Current?.Dispatcher.BeginInvoke(() => { _verzoegerung.Stop(); _verzoegerung.Start(); });
        }

        private async Task AbholenAsync()
        {
            // The folder is read once, so the background fetch uses the path that was checked even
            // if the settings change meanwhile.
            string ordner = _einstellungen.ScanOrdner;
            // Timer ticks arrive on the dispatcher, and the flag is checked and set before the
            // first await, so a tick during a running fetch returns here.
            if (_laeuft || _schutz.Aktiv || string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner))
                return;

            _laeuft = true;

            try
            {
                // Das Abholen läuft in einem Hilfsfaden – so blockiert ein langsames Netzlaufwerk nicht die Bedienung.
                AbholErgebnis ergebnis = await Task.Run(() => _eingang.AbholenAsync(ordner));

                // Returning here still passes through finally, so the flag is reset.
                if (ergebnis.Neu <= 0)
                    return;

                // A count of 1 gets the singular text; any higher count is written into the plural
                // text.
                _info.Zeige(ergebnis.Neu == 1
                    ? "1 neuer Beleg im Eingang (Ausgaben)"
                    : $"{ergebnis.Neu} neue Belege im Eingang (Ausgaben)");
                // Listeners are told only when at least one new scan arrived.
                EingangGeaendert?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // A failed fetch is only logged; the next poll or file event tries again.
                Log.Warning(ex, "Abholen aus dem Scan-Ordner fehlgeschlagen");
            }
            finally
            {
                _laeuft = false;
            }
        }

        public void Dispose()
        {
            // Stops both timers and the watcher, so no further fetch is started.
            _abfrage.Stop();
            _verzoegerung.Stop();
            _watcher?.Dispose();
        }
    }
}
