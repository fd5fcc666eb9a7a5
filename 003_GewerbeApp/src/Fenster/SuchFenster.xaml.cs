/*
 * A debounced search popup. Each text change restarts a 180 ms timer, and its tick passes the box
 * text to the injected search delegate, whose hits fill the list with the first one selected. A
 * request counter discards replies overtaken by a newer query. Arrow keys in the text box move the
 * list selection, and Enter, double-click or the button store the selected hit in Auswahl and set
 * DialogResult. Losing focus closes the window.
 */
using System.Windows;
using System.Windows.Input;
using Gewerbe.App.Infrastruktur;

namespace Gewerbe.App.Fenster;

/// <summary>Das Spotlight-Fenster: eine Zeichenkette hinein, eine Liste heraus.</summary>
public partial class SuchFenster : Window
{
    private readonly Func<string, Task<IReadOnlyList<SuchEintrag>>> _suche;
    private readonly System.Windows.Threading.DispatcherTimer _verzoegerung = new()
    {
        Interval = TimeSpan.FromMilliseconds(180),
    };

    /// <summary>
    /// Each search takes the next number, and only a reply whose number is still current is shown.
    /// </summary>
    private int _anfrage;
    /// <summary>
    /// Set once closing starts, so the deactivation that closing causes doesn't call Close again.
    /// </summary>
    private bool _schliesst;

    public SuchFenster(Func<string, Task<IReadOnlyList<SuchEintrag>>> suche)
    {
        InitializeComponent();
        _suche = suche;
        _verzoegerung.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per typing pause instead of repeating.
            _verzoegerung.Stop();
            await SucheAsync();
        };
        Loaded += async (_, _) =>
        {
            // Mittig über dem Besitzer, sofern er nicht minimiert ist.
            if (Owner is { WindowState: not WindowState.Minimized } besitzer)
            {
                Left = besitzer.Left + (besitzer.ActualWidth - ActualWidth) / 2;
                Top = besitzer.Top + 90;
            }
            Eingabe.Focus();
            // Searches once with the starting text, so the list or a hint is visible right away.
            await SucheAsync();
        };
        Closing += (_, _) => _schliesst = true;
        Deactivated += (_, _) =>
        {
            if (!_schliesst)
            {
                Close();
            }
        };
    }

    /// <summary>Das gewählte Ergebnis; null bei Abbruch.</summary>
    public SuchEintrag? Auswahl { get; private set; }

    private void Eingabe_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        Platzhalter.Visibility = Eingabe.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Aufs Tippen warten, bevor die Abfrage läuft — sonst flackert die Liste.
        _verzoegerung.Stop();
        _verzoegerung.Start();
    }

    private async Task SucheAsync()
    {
        // If queries 1 and 2 overlap and 1 answers last, _anfrage is already 2, so reply 1 is
        // dropped.
        int nummer = ++_anfrage;
        IReadOnlyList<SuchEintrag> treffer;
        try
        {
            treffer = await _suche(Eingabe.Text);
        }
        catch (Exception ausnahme)
        {
            Serilog.Log.Error(ausnahme, "Suche fehlgeschlagen");
            if (nummer != _anfrage)
            {
                return;
            }
            Leer.Text = "Die Suche ist fehlgeschlagen. Details stehen im Protokoll.";
            Leer.Visibility = Visibility.Visible;
            return;
        }
        // Überholt — zwei Antworten kämen in falscher Reihenfolge.
        if (nummer != _anfrage)
        {
            return;
        }
        Liste.ItemsSource = treffer;
        // Preselecting the first hit lets Enter pick it without arrow keys.
        Liste.SelectedIndex = treffer.Count > 0 ? 0 : -1;
        // The hint depends on the trimmed text, so " a " counts as one character and asks for more
        // input.
        Leer.Text = Eingabe.Text.Trim().Length < 2
                ? "Mindestens zwei Zeichen eingeben."
                : $"Keine Treffer für „{Eingabe.Text.Trim()}“.";
        Leer.Visibility = treffer.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Eingabe_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        int anzahl = Liste.Items.Count;
        switch (e.Key)
        {
            case Key.Down when anzahl > 0:
                // Stops at the last entry, and from no selection (-1) Down goes to index 0.
                Liste.SelectedIndex = Math.Min(anzahl - 1, Liste.SelectedIndex + 1);
                Liste.ScrollIntoView(Liste.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up when anzahl > 0:
                Liste.SelectedIndex = Math.Max(0, Liste.SelectedIndex - 1);
                Liste.ScrollIntoView(Liste.SelectedItem);
                e.Handled = true;
                break;
            case Key.Enter:
                Waehle();
                e.Handled = true;
                break;
        }
    }

    private void Liste_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Waehle();

    private void Oeffnen_Click(object sender, RoutedEventArgs e) => Waehle();

    private void Waehle()
    {
        // Without a selection nothing happens and the popup stays open.
        if (Liste.SelectedItem is not SuchEintrag ergebnis)
        {
            return;
        }
        Auswahl = ergebnis;
        // Setting DialogResult ends a window opened with ShowDialog.
        DialogResult = true;
    }
}
