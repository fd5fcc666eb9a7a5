/*
 * Shows the current licence state as title, text, glyph and tinted frame, and accepts a licence
 * code that is typed or pasted from the clipboard. Übernehmen passes the code to the injected
 * delegate. On success the returned state is kept in Ergebnis and the dialog closes with true.
 * Business-rule errors and other failures appear in the error line and leave the window open.
 */
using System.Windows;
using System.Windows.Media;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Lizenzierung;
using Serilog;

namespace Gewerbe.App.Fenster
{
    /// <summary>
    /// Einrichten, Erneuern und Verlängern der Lizenz. Die Anzeige kommt
    /// fertig aus dem Kern (<see cref="Lizenzlage"/>) – das Fenster malt sie
    /// nur noch und nimmt den Lizenzcode entgegen.
    /// </summary>
    public partial class LizenzFenster : Window
    {
        /// <summary>
        /// Supplied by the caller. It takes the code and returns the new state, or throws; a
        /// GeschaeftsregelException's message is shown unchanged.
        /// </summary>
        private readonly Func<string, Task<Lizenzlage>> _eintragen;
        private readonly string? _kaufenAdresse;
        private readonly Schliesssperre _sperre;

        public LizenzFenster(Lizenzlage aktuell, Func<string, Task<Lizenzlage>> eintragen, string? kaufenAdresse)
        {
            InitializeComponent();
            _sperre = new Schliesssperre(this);
            _eintragen = eintragen;
            _kaufenAdresse = kaufenAdresse;
            ZeigeLage(aktuell);
            // The buy link needs an address and a state other than Gueltig, and a yearly
            // subscription in state Getruebt also hides it. Example: Abgelaufen without
            // subscription shows it, while Getruebt with Jahresabo does not.
            if (kaufenAdresse is not null && aktuell.Zustand != Lizenzzustand.Lizenziert
                && (!aktuell.Jahresabo || aktuell.Zustand != Lizenzzustand.Kulanz))
                KaufenZeile.Visibility = Visibility.Visible;
            // Focus is set on Loaded, once the text box can take it.
            Loaded += (_, _) => Code.Focus();
        }

        /// <summary>Die eingetragene Lage nach Erfolg.</summary>
        public Lizenzlage Ergebnis { get; private set; } = null!;

        private void ZeigeLage(Lizenzlage lage)
        {
            LageTitel.Text = lage.Titel;
            LageText.Text = lage.Beschreibung;
            // Gueltig with HinweisZeigen set falls through to the default glyph, like every state
            // not named here.
            var (symbol, farbe) = lage.Zustand switch
            {
                Lizenzzustand.Test => ("\uE823", Color.FromRgb(0x3b, 0x82, 0xf6)),
                Lizenzzustand.Lizenziert when !lage.HinweisZeigen => ("\uE73E", Color.FromRgb(0x22, 0xc5, 0x5e)),
                Lizenzzustand.Abgelaufen or Lizenzzustand.TestAbgelaufen => ("\uE72E", Color.FromRgb(0xd9, 0x77, 0x06)),
                _ => ("\uE7BA", Color.FromRgb(0xd9, 0x77, 0x06)),
            };
            LageSymbol.Text = symbol;
            // Both brushes use the same colour: alpha 31 of 255 gives a faint fill and alpha 102 a
            // stronger border.
            Lage.Background = new SolidColorBrush(Color.FromArgb(31, farbe.R, farbe.G, farbe.B));
            Lage.BorderBrush = new SolidColorBrush(Color.FromArgb(102, farbe.R, farbe.G, farbe.B));
        }

        private void Code_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Any edit clears an old error, and the button needs at least one non-whitespace
            // character.
            Uebernehmen.IsEnabled = !string.IsNullOrWhiteSpace(Code.Text);
            Fehlertext.Visibility = Visibility.Collapsed;
        }

        private void Einfuegen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting the trimmed text raises TextChanged, which enables Übernehmen and hides
                // any error.
                if (Clipboard.ContainsText())
                    Code.Text = Clipboard.GetText().Trim();
                else
                    ZeigeFehler("In der Zwischenablage ist kein Text. Bitte den Lizenzcode in der Bestellbestätigung markieren und kopieren (Strg+C).");
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException)
            {
                // Clipboard access throws an ExternalException, the base of COMException, while
                // another program holds the clipboard open.
                ZeigeFehler("Die Zwischenablage ist gerade belegt – bitte noch einmal versuchen oder mit Strg+V einfügen.");
            }
        }

        private async void Uebernehmen_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled first so that a second click or Enter cannot start another
            // call while the first one awaits.
            Uebernehmen.IsEnabled = false;
            try
            {
                // The lock is held only around the awaited call and is released before the dialog
                // result is set.
                using (_sperre.Sperren())
                    Ergebnis = await _eintragen(Code.Text);
                DialogResult = true;
            }
            catch (GeschaeftsregelException ex)
            {
                ZeigeFehler(ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Lizenz konnte nicht eingetragen werden");
                ZeigeFehler("Die Lizenz konnte nicht gespeichert werden: " + ex.Message);
            }
            finally
            {
                // After success, or once the window has closed, the button stays off; otherwise it
                // returns to what TextChanged would set.
                if (IsLoaded && DialogResult != true)
                    Uebernehmen.IsEnabled = !string.IsNullOrWhiteSpace(Code.Text);
            }
        }

        private void Kaufen_Click(object sender, RoutedEventArgs e)
        {
            if (_kaufenAdresse is not null)
                Oeffne(_kaufenAdresse);
        }

        private void Lizenzbedingungen_Click(object sender, RoutedEventArgs e) =>
            Oeffne("https://lizenz.example/lizenzbedingungen/");

        private void Oeffne(string adresse)
        {
            try
            {
                Extern.Adresse(adresse);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Seite {Adresse} konnte nicht geöffnet werden", adresse);
                ZeigeFehler("Die Seite ließ sich nicht öffnen. Bitte rufen Sie sie im Browser auf: " + adresse);
            }
        }

        private void ZeigeFehler(string text)
        {
            Fehlertext.Text = text;
            Fehlertext.Visibility = Visibility.Visible;
        }
    }
}
