/*
 * Once the window has loaded, fetches the service's proposal for one invoice and presets the stage
 * and the interest and flat-fee boxes from it. It then recalculates through the same service
 * whenever one of these three inputs changes. Each result fills the amount rows, total, deadline,
 * notes and button caption, while the letter text is replaced only when the stage changes. Preview
 * and creation pass the current inputs and text to the service. Every service call runs through
 * SicherAsync, which disables the window and turns exceptions into the error line.
 */
using System.Windows;
using System.Windows.Controls;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Gewerbe.Data.Dienste;
using Serilog;

namespace Gewerbe.App.Fenster
{
    /// <summary>
    /// Mahnung erstellen. Der Dienst liefert die vorgeschlagene Stufe,
    /// Zinsen und Pauschale; das Fenster erlaubt beides zu ändern, zeigt die
    /// fertig gerechnete Forderung und lässt vor dem Erstellen eine
    /// Vorschau-PDF anzeigen, die dasselbe zeichnet wie die spätere Mahnung.
    /// </summary>
    public partial class MahnungFenster : Window
    {
        private readonly MahnService _dienst;
        private readonly IDialogService _dialoge;
        private readonly Guid _rechnungId;
        private readonly Schliesssperre _sperre;
        /// <summary>
        /// Stays false while StartAsync presets the controls, so the Checked and SelectionChanged
        /// events those assignments raise do not each start a calculation.
        /// </summary>
        private bool _bereit;
        /// <summary>
        /// -1 matches no stage, so the first calculation always fills the text.
        /// </summary>
        private int _textStufe = -1;

        public MahnungFenster(MahnService dienst, IDialogService dialoge, Guid rechnungId)
        {
            InitializeComponent();
            _sperre = new Schliesssperre(this);
            _dienst = dienst;
            _dialoge = dialoge;
            _rechnungId = rechnungId;
            Loaded += async (_, _) => await StartAsync();
        }

        /// <summary>Die eben erstellte Mahnung; null, wenn das Fenster ohne sie endet.</summary>
        public Guid? ErstellteMahnung { get; private set; }

        private async Task StartAsync()
        {
            await SicherAsync(async () =>
            {
                var vorschau = await _dienst.BerechneAsync(_rechnungId, null, true, true);
                Ueberschrift.Text = $"Mahnung zu {vorschau.Rechnungsnummer}";
                Untertitel.Text = $"{vorschau.Kunde} · {(vorschau.Kundentyp == Kundentyp.Privat ? "Privatkunde" : "Geschäftskunde")}";
                // Private customers get no flat fee: the box is disabled and, below, left
                // unchecked.
                Pauschale.IsEnabled = vorschau.Kundentyp != Kundentyp.Privat;
                // Stage 0, the first combo entry Zahlungserinnerung, preselects neither interest
                // nor fee; any higher stage preselects them.
                Zinsen.IsChecked = vorschau.Berechnung.Stufe > 0;
                Pauschale.IsChecked = vorschau.Berechnung.Stufe > 0 && vorschau.Kundentyp != Kundentyp.Privat;
                // The stage number serves directly as the combo index, 0 to 3 in the window's
                // list.
                Stufe.SelectedIndex = vorschau.Berechnung.Stufe;
                _bereit = true;
                // Runs one calculation after all presets, now that _bereit is set.
                await BerechneAsync();
            });
        }

        private async void Eingabe_Geaendert(object sender, RoutedEventArgs e)
        {
            if (_bereit) await BerechneAsync();
        }

        private async Task BerechneAsync()
        {
            await SicherAsync(async () =>
            {
                // Every change asks the service again for the full calculation; the window keeps
                // no amounts of its own.
                var vorschau = await _dienst.BerechneAsync(_rechnungId, Stufe.SelectedIndex,
                    Zinsen.IsChecked == true, Pauschale.IsChecked == true);
                var b = vorschau.Berechnung;
                var zeilen = new List<KeyValuePair<string, string>>
                {
                    new("Offener Rechnungsbetrag", Geld.Format(b.OffenerBetrag)),
                };
                // Zero amounts get no row, but the open amount always does. Example: with
                // Gebuehren 0 and Zinsen 5.00, the list holds the open amount and the interest
                // row.
                if (b.Gebuehren > 0)
                    zeilen.Add(new("Mahngebühren", Geld.Format(b.Gebuehren)));
                if (b.Zinsen > 0)
                    zeilen.Add(new($"Verzugszinsen {Geld.FormatProzent(b.Zinssatz)} p. a., {b.Zinstage} Tage", Geld.Format(b.Zinsen)));
                if (b.Pauschale > 0)
                    zeilen.Add(new("Verzugspauschale", Geld.Format(b.Pauschale)));
                Zeilen.ItemsSource = zeilen;
                Gesamt.Text = Geld.Format(b.Gesamt);
                // Without a Verzugsbeginn, the line says there is no default yet.
                Frist.Text = $"Neue Zahlungsfrist: {Geld.FormatDatum(b.NeueFrist)}"
                             + (b.Verzugsbeginn is { } v ? $" · Verzug seit bzw. ab {Geld.FormatDatum(v)}" : " · noch kein Verzug");
                Hinweise.ItemsSource = b.Hinweise;
                // Der Text wird nur bei einem Wechsel der Stufe neu
                // vorgeschlagen, damit Änderungen an Zinsen oder Pauschale
                // ihn nicht überschreiben.
                if (_textStufe != b.Stufe)
                {
                    // Replacing the text here discards the user's edits to it. Example: switching
                    // from stage 1 to stage 2 loads the stage 2 proposal.
                    Text.Text = vorschau.Text;
                    _textStufe = b.Stufe;
                }
                // The caption follows the calculated stage, not the one typed into the combo.
                ErstellenKnopf.Content = $"{Mahnwesen.Bezeichnung(b.Stufe)} erstellen";
            });
        }

        private async void Vorschau_Click(object sender, RoutedEventArgs e)
        {
            await SicherAsync(async () =>
            {
                // Hier zählt die eingetragene Wahl, nicht die letzte
                // Berechnung: was im Fenster steht, ist die Mahnung.
                var (pdf, dateiname) = await _dienst.VorschauPdfAsync(_rechnungId, Stufe.SelectedIndex,
                    Zinsen.IsChecked == true, Pauschale.IsChecked == true, Text.Text);
                _dialoge.PdfAnzeigen(pdf, dateiname);
            });
        }

        private async void Erstellen_Click(object sender, RoutedEventArgs e)
        {
            await SicherAsync(async () =>
            {
                // Thrown here so the check appears in the error line through SicherAsync and the
                // service is never called with an empty text.
                if (string.IsNullOrWhiteSpace(Text.Text))
                    throw new GeschaeftsregelException("Bitte einen Text für die Mahnung angeben.");
                var id = await _dienst.ErstellenAsync(_rechnungId, Stufe.SelectedIndex,
                    Zinsen.IsChecked == true, Pauschale.IsChecked == true, Text.Text);
                // Set before DialogResult closes the window, so the caller can read the new id
                // afterwards.
                ErstellteMahnung = id;
                DialogResult = true;
            });
        }

        private async Task SicherAsync(Func<Task> aktion)
        {
            try
            {
                // Clears the previous error before each attempt.
                Fehlertext.Visibility = Visibility.Collapsed;
                // Disabling the whole window blocks further input and clicks until the action
                // ends.
                IsEnabled = false;
                using (_sperre.Sperren())
                    await aktion();
            }
            catch (GeschaeftsregelException ex)
            {
                // Business-rule messages are shown unchanged and are not logged.
                Fehlertext.Text = ex.Message;
                Fehlertext.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Other exceptions are logged first, then their message is shown as well.
                Log.Error(ex, "Mahnung");
                Fehlertext.Text = ex.Message;
                Fehlertext.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs even when the action fails, so a failure does not leave the window
                // disabled.
                IsEnabled = true;
            }
        }
    }
}
