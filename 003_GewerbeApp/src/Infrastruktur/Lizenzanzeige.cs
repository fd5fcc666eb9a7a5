/*
 * Turns the licence state held by the licence service into display properties and the buy, renew,
 * enter-code and terms commands of the licence page. Every text, flag and symbol is computed from
 * Lage each time it is read, so the single change subscription in the constructor is enough to
 * refresh the whole view. Commands report success as a short notice and problems as dialogs, and
 * log each outcome.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Lizenzierung;
using Gewerbe.Data.Dienste;
using Serilog;

namespace Gewerbe.App.Infrastruktur
{
    // Was auf der Lizenz-Seite angezeigt wird: der Titel der Ausgabe, die noch offenen Tage oder der
    // Hinweis, dass die Daten noch lesbar bleiben. Die Zählung kommt aus dem LizenzService, und dieser
    // meldet eine Änderung, sobald ein neuer Code eingetragen ist.
    public sealed partial class Lizenzanzeige : ObservableObject
    {
        private readonly LizenzService _lizenz;
        private readonly IDialogService _dialoge;
        private readonly Benachrichtigung _info;

        public Lizenzanzeige(LizenzService lizenz, IDialogService dialoge, Benachrichtigung info)
        {
            _lizenz = lizenz;
            _dialoge = dialoge;
            _info = info;
            // An empty property name tells WPF bindings that every property may have changed, so
            // all derived values are read again once the service reports a change.
            lizenz.Geaendert += () => OnPropertyChanged(string.Empty);
        }

        public Lizenzlage Lage => _lizenz.Lage;

        public string Titel => Lage.Titel;

        public string Beschreibung => Lage.Beschreibung;

        public bool NurLesen => Lage.NurLesen;

        public bool HinweisZeigen => Lage.HinweisZeigen;

        /// <summary>
        /// True for every state except Unbekannt, Vollversion included.
        /// </summary>
        public bool Warnung => Lage.Zustand != Lizenzzustand.Test;

        /// <summary>
        /// Arms are tried from top to bottom, so the Jahresabo guards must come before the plain
        /// LaeuftAus arm; a Vollversion without an annual subscription falls through to an empty
        /// text.
        /// </summary>
        public string Zusatz =>
            Lage.Zustand switch
            {
                Lizenzzustand.TestAbgelaufen or Lizenzzustand.Abgelaufen =>
                    "Ihre Daten bleiben vollständig erhalten: Ansehen, Suchen, Drucken und Exportieren gehen weiter. "
                    + "Zum Ändern und Neuanlegen brauchen Sie eine Lizenz.",
                Lizenzzustand.Kulanz when Lage.Jahresabo =>
                    "Danach nur noch lesend. Ist Ihr Abo verlängert, holen Sie den neuen Code mit „Folgecode abrufen“.",
                Lizenzzustand.Kulanz =>
                    "Danach nur noch lesend – bitte geben Sie Ihren neuen Lizenzcode ein.",
                Lizenzzustand.Lizenziert when Lage.Jahresabo =>
                    "Ist Ihr Abo verlängert, holen Sie den neuen Code mit „Folgecode abrufen“.",
                _ => ""
            };

        /// <summary>
        /// A Vollversion that still wants a hint does not match the second arm and gets the default
        /// symbol, as LaeuftAus does.
        /// </summary>
        public string Symbol =>
            Lage.Zustand switch
            {
                Lizenzzustand.Test => "\uE823",
                Lizenzzustand.Lizenziert when !Lage.HinweisZeigen => "\uE73E",
                Lizenzzustand.TestAbgelaufen or Lizenzzustand.Abgelaufen => "\uE72E",
                _ => "\uE7BA"
            };

        // Wer bereits zahlt, dem wird kein Kaufen-Knopf angezeigt – ein weiterer Kauf muss durch die
        // Verlängerung des Abos ersetzt werden, sonst lägen zwei parallele Jahreslaufzeiten übereinander.
        public bool KannKaufen =>
            !string.IsNullOrWhiteSpace("https://www.checkout-ds24.com/product/PRODUCT_ID")
            && Lage.Zustand != Lizenzzustand.Lizenziert
            && !(Lage.Jahresabo && Lage.Zustand == Lizenzzustand.Kulanz);

        public bool KannFolgecode => _lizenz.KannAbrufen && Lage.KannFolgecode;

        /// <summary>
        /// True only when the data are read-only and no follow-up code can be fetched, because
        /// entering a code is then the only way back to editing.
        /// </summary>
        public bool EingebenHervorheben => NurLesen && !KannFolgecode;

        // Ein einzelner Klick, keine Rückfrage: wer sein Abo verlängert, hat mit dem Abruf jede Erwartung.
        // Ist das Abo noch nicht verlängert, nennt das Programm das klar, statt es stillschweigend nicht anzutasten.
        [RelayCommand]
        private async Task FolgecodeAbrufen()
        {
            try
            {
                FolgecodeErgebnis ergebnis = await _lizenz.FolgecodeAbrufenAsync();
                Log.Information("Folgecode abgerufen: {Verlaengert}", ergebnis.Verlaengert);

                // A successful renewal needs only the brief notice; when the subscription is not
                // yet extended, the service's message is shown as a dialog that has to be closed.
                if (ergebnis.Verlaengert)
                    _info.Zeige(ergebnis.Meldung);
                else
                    _dialoge.Hinweis("Folgecode abrufen", ergebnis.Meldung);
            }
            catch (GeschaeftsregelException ex)
            {
                // Business-rule failures are logged only at information level and shown with their
                // own message unchanged.
                Log.Information("Folgecode nicht abgerufen: {Meldung}", ex.Message);
                _dialoge.Fehler("Folgecode abrufen", ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is logged as an error, and its message is shown behind a
                // general explanation.
                Log.Error(ex, "Folgecode abrufen fehlgeschlagen");
                _dialoge.Fehler("Folgecode abrufen", "Der Folgecode ließ sich nicht abrufen: " + ex.Message);
            }
        }

        [RelayCommand]
        private void Lizenzbedingungen()
            => Oeffne("https://lizenz.example/lizenzbedingungen/", "Lizenzbedingungen");

        [RelayCommand]
        private void Eingeben()
        {
            string? kaufseite = string.IsNullOrWhiteSpace("https://www.checkout-ds24.com/product/PRODUCT_ID") ? null : "https://www.checkout-ds24.com/product/PRODUCT_ID";
            // The dialog gets the current state, a callback that enters a typed code through the
            // service, and the purchase address or null; when it returns null, nothing is logged
            // or shown.
            Lizenzlage? ergebnis = _dialoge.LizenzEingeben(Lage, code => _lizenz.EintragenAsync(code), kaufseite);

            if (ergebnis is null)
                return;

            Log.Information("Lizenz eingetragen: {Zustand} ({Titel})", ergebnis.Zustand, ergebnis.Titel);
            // Without licence details the notice stays generic; otherwise it names the licence
            // type and the holder.
            _info.Zeige(ergebnis.Lizenz is null
                ? "Die Lizenz ist eingetragen."
                : $"Vielen Dank! {ergebnis.Lizenz.ArtText} für {ergebnis.Lizenz.Inhaber} ist eingetragen.");
        }

        [RelayCommand]
        private void Kaufen()
        {
            if (string.IsNullOrWhiteSpace("https://www.checkout-ds24.com/product/PRODUCT_ID"))
                return;

            Oeffne("https://www.checkout-ds24.com/product/PRODUCT_ID", "Lizenz kaufen");
        }

        private void Oeffne(string adresse, string titel)
        {
            try
            {
                Extern.Adresse(adresse);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Seite {Titel} konnte nicht geöffnet werden", titel);
                // The address goes into the error text so the user can open it by hand.
                _dialoge.Fehler(titel, "Die Seite ließ sich nicht öffnen. Bitte rufen Sie sie im Browser auf:\n" + adresse);
            }
        }
    }
}
