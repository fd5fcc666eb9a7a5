/*
 * Switches the visible page and keeps a back stack of the page instances shown earlier. Going
 * forward and going back both ask first before unsaved changes on the current page are discarded.
 * A new page is loaded before it replaces the current one, so a failed load leaves the page and
 * the history as they were.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Gewerbe.App.Infrastruktur
{
    public sealed partial class Navigation : ObservableObject
    {
        public Navigation(IServiceProvider dienste, IDialogService dialoge)
        {
            _dienste = dienste;
            _dialoge = dialoge;
        }

        private readonly IServiceProvider _dienste;
        private readonly IDialogService _dialoge;
        private readonly Stack<SeiteViewModel> _verlauf = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(KannZurueck))]
        private SeiteViewModel? _aktuelleSeite;

        public bool KannZurueck => _verlauf.Count > 0;

        public async Task GeheZuAsync<T>(Func<T, Task>? init = null, bool trenne = false) where T : SeiteViewModel
        {
            // A refused confirmation stops here, before any page is created.
            if (!DarfVerlassen())
                return;

            // The page comes from the service container; whether it is a fresh instance depends on
            // how it is registered there.
            T seite = _dienste.GetRequiredService<T>();

            try
            {
                // An init callback replaces LadenAsync, so it has to do any loading itself.
                if (init is not null)
                    await init(seite);
                else
                    await seite.LadenAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Seite {Seite} konnte nicht geladen werden", typeof(T).Name);
                _dialoge.Fehler("Seite konnte nicht geladen werden", ex.Message);
                return;
            }

            // A main page starts a new history, and the page being left is not kept.
            if (trenne)
                _verlauf.Clear();
            else if (AktuelleSeite is not null)
                _verlauf.Push(AktuelleSeite);

            AktuelleSeite = seite;
            // Push and Clear change KannZurueck without changing AktuelleSeite, so the change has
            // to be raised here as well.
            OnPropertyChanged(nameof(KannZurueck));
        }

        [RelayCommand]
        public async Task ZurueckAsync()
        {
            if (_verlauf.Count == 0 || !DarfVerlassen())
                return;

            SeiteViewModel vorige = _verlauf.Peek();
            // The earlier page is loaded again before it is shown, so it reflects changes made in
            // the meantime.
            try
            {
                await vorige.LadenAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Seite {Seite} konnte nicht geladen werden", vorige.GetType().Name);
                _dialoge.Fehler("Seite konnte nicht geladen werden", ex.Message);
                return;
            }

            _verlauf.Pop();
            AktuelleSeite = vorige;
            OnPropertyChanged(nameof(KannZurueck));
        }

        private bool DarfVerlassen()
        {
            // Leaving is allowed without asking when there is no page or it has no changes;
            // otherwise the answer to the confirmation decides.
            return AktuelleSeite is not { HatAenderungen: true } || _dialoge.Bestaetigen(
                "Ungespeicherte Änderungen",
                "Auf dieser Seite gibt es ungespeicherte Änderungen. Möchten Sie sie verwerfen?",
                "Verwerfen",
                "Hierbleiben",
                gefaehrlich: true);
        }
    }
}
