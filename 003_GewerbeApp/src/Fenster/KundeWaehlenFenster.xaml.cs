/*
 * Lets the user pick one customer from a list that is filtered while typing in a search box. Each
 * filter pass starts again from the full list and reselects the first match. Up and Down in the
 * search box move the list selection, so focus never has to leave the text field. Ok, Enter and a
 * double click all store the selected entry's Id and close with `DialogResult` true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Gewerbe.App.Fenster;

using Data.Dienste;

/// <summary>Kunde auswählen: eine Liste mit Suche, Enter übernimmt, Doppelklick ebenso.</summary>
public partial class KundeWaehlenFenster: Window {

    /// <summary>
    /// The full list; each filter starts from it, so clearing the search restores every customer.
    /// </summary>
    private readonly IReadOnlyList<KundenListenEintrag> _kunden;

    public KundeWaehlenFenster(IReadOnlyList<KundenListenEintrag> kunden, string titel) {
        InitializeComponent();
        _kunden = kunden;
        Title = titel;
        Ueberschrift.Text = titel;
        Liste.ItemsSource = kunden;
        // Preselecting the first entry lets Enter take it at once.
        if (kunden.Count > 0) {
            Liste.SelectedIndex = 0;
        }
        Loaded += (_, _) => Suche.Focus();
    }

    /// <summary>Der gewählte Kunde; nur gesetzt, wenn Ok gedrückt wurde.</summary>
    public Guid? Ausgewaehlt { get; private set; }

    private void Suche_TextChanged(object sender, TextChangedEventArgs e) {
        // Whitespace-only input counts as empty and shows all customers.
        var text = Suche.Text.Trim();
        Liste.ItemsSource = string.IsNullOrEmpty(text)
            ? _kunden
            : _kunden.Where(k => {
                // Matches anywhere in name, customer number or place, ignoring case under the
                // current culture; for example "berg" finds "Bergmann".
                return k.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                    || k.Kundennummer.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                    || k.Ort.Contains(text, StringComparison.CurrentCultureIgnoreCase);
            }).ToList();
        // With no match, nothing is selected and Uebernehmen does nothing.
        if (Liste.Items.Count > 0) {
            Liste.SelectedIndex = 0;
        }
    }

    private void Suche_PreviewKeyDown(object sender, KeyEventArgs e) {
        // Handled in the preview so the keys move the list selection instead of the caret; the
        // index is clamped to the first and last entries.
        if (e.Key == Key.Down && Liste.Items.Count > 0) {
            Liste.SelectedIndex = Math.Min(Liste.SelectedIndex + 1, Liste.Items.Count - 1);
            e.Handled = true;
        } else if (e.Key == Key.Up && Liste.Items.Count > 0) {
            Liste.SelectedIndex = Math.Max(Liste.SelectedIndex - 1, 0);
            e.Handled = true;
        }
    }

    private void Liste_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Uebernehmen();

    private void Ok_Click(object sender, RoutedEventArgs e) => Uebernehmen();

    private void Uebernehmen() {
        if (Liste.SelectedItem is not KundenListenEintrag eintrag) {
            return;
        }
        Ausgewaehlt = eintrag.Id;
        DialogResult = true;
    }

}
