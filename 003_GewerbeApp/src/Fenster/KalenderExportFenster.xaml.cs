/*
 * Shows a dialog for choosing the calendar export's date range, content types and reminder, with a
 * live preview. The constructor copies a template options object into the controls. After that,
 * every change reads the controls back into a new options object, passes it to the supplied
 * preview function and shows the resulting entry count. `_laedt` keeps change events quiet while
 * the code sets controls itself, and `_lauf` makes sure only the newest preview run updates the
 * display. Ok stores the options read from the controls in `Ergebnis` and closes the dialog with
 * `DialogResult` true.
 */
using System.Windows;

namespace Gewerbe.App.Fenster;

using Data.Dienste;
using Core.Allgemein;

/// <summary>Auswahl des Kalender-Exports: Zeitraum, Inhalte, Erinnerung.</summary>
public partial class KalenderExportFenster: Window {

    /// <summary>
    /// Called once per refresh with the current options; the entry and series counts of the
    /// returned file fill the preview text.
    /// </summary>
    private readonly Func<KalenderExportOptionen, Task<KalenderDatei>> _vorschau;
    private readonly DateOnly _heute = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Starts true so the Checked and SelectionChanged events raised while the constructor fills
    /// the controls do not each start a refresh; the Loaded handler runs the first one instead.
    /// </summary>
    private bool _laedt = true;
    /// <summary>
    /// Counts refresh runs; each run keeps its own number and drops its result if a newer run
    /// started while it was awaiting.
    /// </summary>
    private int _lauf;

    /// <summary>
    /// Keys are minutes before the start; -1 stands for no reminder and becomes null in Lese, so
    /// choosing "1 Tag vorher" yields 1440.
    /// </summary>
    private static readonly IReadOnlyList<KeyValuePair<int, string>> Erinnerungen = [
        new(-1, "keine"), new(0, "zum Beginn"), new(15, "15 Minuten vorher"),
        new(30, "30 Minuten vorher"), new(60, "1 Stunde vorher"), new(1440, "1 Tag vorher"),
    ];

    public KalenderExportFenster(KalenderExportOptionen vorlage,
        Func<KalenderExportOptionen, Task<KalenderDatei>> vorschau) {
        _vorschau = vorschau;
        InitializeComponent();

        DiesesJahr.Content = _heute.Year.ToString(Geld.De);
        NaechstesJahr.Content = (_heute.Year + 1).ToString(Geld.De);
        LetztesJahr.Content = (_heute.Year - 1).ToString(Geld.De);
        Erinnerung.ItemsSource = Erinnerungen;

        Von.SelectedDate = vorlage.Von.ToDateTime(TimeOnly.MinValue);
        Bis.SelectedDate = vorlage.Bis.ToDateTime(TimeOnly.MinValue);
        Termine.IsChecked = vorlage.Termine;
        Erledigte.IsChecked = vorlage.ErledigteTermine;
        Rechnungen.IsChecked = vorlage.Rechnungen;
        Zahlungen.IsChecked = vorlage.Zahlungen;
        Angebote.IsChecked = vorlage.Angebote;
        Steuer.IsChecked = vorlage.Steuer;
        // A null reminder in the template selects the -1 entry "keine".
        Erinnerung.SelectedValue = vorlage.TerminErinnerung ?? -1;
        FristErinnerung.IsChecked = vorlage.FristErinnerung;
        Kalendername.Text = vorlage.Kalendername;
        _laedt = false;

        Loaded += async (_, _) => await AktualisiereAsync();
    }

    /// <summary>Die ausgewählten Angaben; <c>null</c>, falls der Zeitraum fehlt oder das Fenster abgebrochen wurde.</summary>
    public KalenderExportOptionen? Ergebnis { get; private set; }

    /// <summary>Setzt den Zeitraum auf ein Jahr: dieses Jahr, nächstes, letztes oder die vollen 12 Monate ab heute.</summary>
    private void Zeitraum_Click(object sender, RoutedEventArgs e) {
        // Any tag other than the three year tags, including "12Monate", gives today up to the same
        // day twelve months later.
        var (von, bis) = ((FrameworkElement)sender).Tag as string switch {
            "Jahr" => (new DateOnly(_heute.Year, 1, 1), new DateOnly(_heute.Year, 12, 31)),
            "Naechstes" => (new DateOnly(_heute.Year + 1, 1, 1), new DateOnly(_heute.Year + 1, 12, 31)),
            "Letztes" => (new DateOnly(_heute.Year - 1, 1, 1), new DateOnly(_heute.Year - 1, 12, 31)),
            _ => (_heute, _heute.AddMonths(12)),
        };
        // Setting the two dates one after the other would fire Geaendert once with a half-updated
        // range; the flag suppresses both events and a single refresh runs afterwards.
        _laedt = true;
        Von.SelectedDate = von.ToDateTime(TimeOnly.MinValue);
        Bis.SelectedDate = bis.ToDateTime(TimeOnly.MinValue);
        _laedt = false;
        _ = AktualisiereAsync();
    }

    private void Geaendert(object sender, RoutedEventArgs e) {
        if (!_laedt) {
            _ = AktualisiereAsync();
        }
    }

    /// <summary>Liest die Anzeige; <c>null</c>, solange Beginn oder Ende des Zeitraums fehlen.</summary>
    private KalenderExportOptionen? Lese() {
        if (Von.SelectedDate is not { } von || Bis.SelectedDate is not { } bis) {
            return null;
        }
        return new(DateOnly.FromDateTime(von), DateOnly.FromDateTime(bis),
            Termine.IsChecked == true, Erledigte.IsChecked == true,
            Rechnungen.IsChecked == true, Zahlungen.IsChecked == true,
            Angebote.IsChecked == true, Steuer.IsChecked == true,
            Erinnerung.SelectedValue is int min && min >= 0 ? min : null,
            FristErinnerung.IsChecked == true,
            Kalendername.Text);
    }

    private async Task AktualisiereAsync() {
        // Incremented before any await, so a run that starts later always holds a higher number.
        var lauf = ++_lauf;
        if (Lese() is not { } optionen) {
            Vorschau.Text = "Bitte Beginn und Ende des Zeitraums wählen.";
            SpeichernKnopf.IsEnabled = false;
            return;
        }
        try {
            var datei = await _vorschau(optionen);
            // The user changed something while this preview was computed; the newer run owns the
            // display.
            if (lauf != _lauf) {
                return;
            }
            // Example: 3 entries with 1 series gives "Die Datei enthält 3 Einträge, davon 1 als
            // Terminserie."
            Vorschau.Text = datei.Eintraege == 0
                ? "Im gewählten Zeitraum gibt es keine passenden Einträge."
                : $"Die Datei enthält {datei.Eintraege} "
                  + (datei.Eintraege == 1 ? "Eintrag" : "Einträge")
                  + (datei.Serien > 0 ? $", davon {datei.Serien} als Terminserie." : ".");
            SpeichernKnopf.IsEnabled = datei.Eintraege > 0;
        } catch (GeschaeftsregelException fehler) {
            if (lauf != _lauf) {
                return;
            }
            Vorschau.Text = fehler.Message;
            SpeichernKnopf.IsEnabled = false;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) {
        // While a date is missing, the click does nothing and the dialog stays open.
        if (Lese() is not { } optionen) {
            return;
        }
        Ergebnis = optionen;
        DialogResult = true;
    }

}
