/*
 * Base class for pages that runs page actions through one error handler and tracks whether work is
 * in progress. Arbeitet counts overlapping actions: the first one sets Beschaeftigt and starts a
 * delayed check that sets Gesperrt only if work is still running after SperreNach, and the last
 * release clears both flags. HatAenderungen is what Navigation checks before a page is left.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Serilog;

namespace Gewerbe.App.Infrastruktur
{
    public abstract partial class SeiteViewModel : ObservableObject
    {
        protected SeiteViewModel(IDialogService dialoge)
        {
            Dialoge = dialoge;
        }

        protected IDialogService Dialoge { get; }

        public abstract string Titel { get; }

        public virtual Task LadenAsync() => Task.CompletedTask;

        // Führt eine Aktion aus und fängt Fehler einheitlich ab:
        // Prüfhinweise als Liste, Geschäftsregeln als Hinweis, Unerwartetes mit Protokollverweis.
        //
        // Arbeitet eine Aktion länger als SperreNach, wird die Seite gesperrt.
        protected void Sicher(Action aktion)
            => SicherAsync(() => { aktion(); return Task.CompletedTask; });

        // Was länger als das hier dauert, ist eine Arbeit und verdient die Sperre.
        public static readonly TimeSpan SperreNach = TimeSpan.FromMilliseconds(250);

        [ObservableProperty] private bool _beschaeftigt;
        [ObservableProperty] private bool _gesperrt;

        private int _laufend;
        private int _durchgang;

        [ObservableProperty] private bool _hatAenderungen;

        /// <summary>
        /// Arbeitet is entered before the action and released by the using when the method ends,
        /// whether the action succeeded or a dialog was shown.
        /// </summary>
        protected async Task SicherAsync(Func<Task> aktion)
        {
            using var _ = Arbeitet();

            try
            {
                await aktion();
            }
            catch (PflichtangabenException ex)
            {
                // Only hints of severity Fehler are listed; any other hints on the exception are
                // not shown.
                Dialoge.Hinweisliste(
                    "Beleg kann noch nicht gestellt werden",
                    "Bitte ergänzen Sie folgende Angaben:",
                    ex.Hinweise.Where(h => h.Schwere == PruefSchwere.Fehler).Select(h => h.Text));
            }
            catch (GeschaeftsregelException ex)
            {
                Dialoge.Hinweis("Hinweis", ex.Message);
            }
            catch (Exception ex)
            {
                // The runtime type name of the page goes into the log, so an error can be traced
                // to the derived page.
                Log.Error(ex, "Fehler in {Seite}", GetType().Name);
                Dialoge.Fehler("Unerwarteter Fehler", ex.Message + "\n\nDetails stehen im Protokoll (Datenordner\\Logs).");
            }
        }

        protected System.IDisposable Arbeitet()
        {
            // Only the first of overlapping calls starts a new pass and its delayed lock; nested
            // calls just raise the counter.
            if (_laufend++ == 0)
            {
                _durchgang++;
                // The returned task is not awaited, so the check runs on its own once the delay
                // has passed.
                SperrenVerzoegertAsync(_durchgang);
            }

            Beschaeftigt = true;
            return new Freigabe(this);
        }

        private async Task SperrenVerzoegertAsync(int durchgang)
        {
            await Task.Delay(SperreNach);

            // Comparing passes stops an old check from locking a later run: work 1 starts at 0 ms
            // (pass 1) and ends at 100 ms, work 2 starts at 200 ms (pass 2); at 250 ms the first
            // check sees 1 ≠ 2 and does nothing, and work 2 is locked at 450 ms only if it is
            // still running then.
            if (_laufend > 0 && durchgang == _durchgang)
                Gesperrt = true;
        }

        private sealed class Freigabe : IDisposable
        {
            private readonly SeiteViewModel _seite;
            private bool _frei;

            public Freigabe(SeiteViewModel seite) => _seite = seite;

            public void Dispose()
            {
                // The flag makes repeated Dispose calls harmless, so the counter drops once per
                // Arbeitet call.
                if (_frei)
                    return;

                _frei = true;

                // With two overlapping actions, the first release leaves the counter at 1 and the
                // page busy; the second brings it to 0 and also lifts the lock.
                _seite.Beschaeftigt = --_seite._laufend > 0;

                if (!_seite.Beschaeftigt)
                    _seite.Gesperrt = false;
            }
        }
    }
}
