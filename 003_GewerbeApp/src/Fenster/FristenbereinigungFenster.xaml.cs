/*
 * Lists records whose retention period has ended and hands the ticked ones back through Bestaetigt
 * once deletion is confirmed. The search only swaps the grid's ItemsSource for a filtered copy.
 * Ticks live on the shared FristZeile objects, so they survive filtering. Every change funnels
 * into Pruefen, which recounts over all rows and gates the delete button.
 */
using System.Windows;
using System.Windows.Controls;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Datenschutz;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Fristenbereinigung. Jeder Eintrag mit abgelaufener Aufbewahrungsfrist kann
/// angehakt werden, einzeln, über Alle/Keine oder nach einer Suche.
/// Gelöscht wird nur, was angehakt ist, und nur wenn bestätigt ist, dass keine Hemmung besteht.
/// </summary>
public partial class FristenbereinigungFenster : Window
{
    private readonly IReadOnlyList<FristZeile> _zeilen;

    /// <summary>Die Posten, die angehakt und zum Löschen bestätigt wurden.</summary>
    public IReadOnlyList<FristPosten> Bestaetigt { get; private set; } = Array.Empty<FristPosten>();

    public FristenbereinigungFenster(IReadOnlyList<FristPosten> posten)
    {
        InitializeComponent();
        _zeilen = posten
            .OrderBy(p => p.AufbewahrtBis).ThenBy(p => p.Art).ThenBy(p => p.Datum)
            .Select(p => new FristZeile(p))
            .ToList();
        Liste.ItemsSource = _zeilen;
        Regeln.Text = string.Join("\n", Aufbewahrung.RegelZeilen) +
            "\nJede Frist beginnt mit dem Ende des Kalenderjahres der letzten Eintragung " +
            "(z. B. der letzten Zahlung oder Mahnung) und endet am 31. Dezember des letzten Fristjahres.";
        // Fills the count line and button text before any user action; it reads Liste.ItemsSource,
        // so it must follow the assignment above.
        Pruefen(this, new RoutedEventArgs());
        Loaded += (_, _) => Suche.Focus();
    }

    private void Suche_TextChanged(object sender, TextChangedEventArgs e)
    {
        var text = Suche.Text;
        // Whitespace-only text restores the unfiltered list itself, which also removes Pruefen's
        // "angezeigt" hint.
        Liste.ItemsSource = string.IsNullOrWhiteSpace(text)
            ? _zeilen
            : _zeilen.Where(z => z.Posten.Passt(text)).ToList();
        Pruefen(this, e);
    }

    /// <summary>Die im Grid sichtbaren Zeilen (bei einer Suche: die Treffer).</summary>
    private IEnumerable<FristZeile> Sichtbar =>
        Liste.ItemsSource as IEnumerable<FristZeile> ?? _zeilen;

    private void Alle_Click(object sender, RoutedEventArgs e)
    {
        // Only rows shown by the current search are ticked; hidden rows keep their state.
        foreach (var zeile in Sichtbar)
            zeile.Loeschen = true;
        Pruefen(sender, e);
    }

    private void Keine_Click(object sender, RoutedEventArgs e)
    {
        foreach (var zeile in Sichtbar)
            zeile.Loeschen = false;
        Pruefen(sender, e);
    }

    /// <summary>
    /// The binding writes Loeschen as soon as IsChecked flips, which happens before Click is
    /// raised, so Pruefen already sees the new tick.
    /// </summary>
    private void Haken_Click(object sender, RoutedEventArgs e) => Pruefen(sender, e);

    /// <summary>Zählt die angehakten Zeilen nach Art, unabhängig von der Suche, und schaltet den Löschknopf frei.</summary>
    private void Pruefen(object sender, RoutedEventArgs e)
    {
        var gewaehlt = _zeilen.Where(z => z.Loeschen).Select(z => z.Posten).ToList();
        // Missing amounts count as 0. For example, two ticked rows of one kind with 10 and no
        // amount show the kind, 2 and the formatted sum of 10.
        var summe = gewaehlt
            .GroupBy(p => p.Art)
            .OrderBy(g => g.Key)
            .Select(g => g.Key + " " + g.Count() +
                (g.Any(p => p.Betrag != null) ? " (" + Geld.Format(g.Sum(p => p.Betrag ?? 0)) + ")" : ""));
        Summen.Text = "Angehakt: " + gewaehlt.Count + " von " + _zeilen.Count + " Einträgen" +
            (gewaehlt.Count > 0 ? " · " + string.Join(" · ", summe) : "") +
            (Liste.ItemsSource is IReadOnlyCollection<FristZeile> treffer && treffer.Count != _zeilen.Count
                ? "  (angezeigt: " + treffer.Count + ")" : "");
        LoeschenText.Text = gewaehlt.Count == 1
            ? "1 Eintrag endgültig löschen"
            : gewaehlt.Count + " Einträge endgültig löschen";
        Loeschen.IsEnabled = gewaehlt.Count > 0 && KeineHemmung.IsChecked == true;
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        Bestaetigt = _zeilen.Where(z => z.Loeschen).Select(z => z.Posten).ToList();
        // Repeats the button's enable conditions; only when both hold does setting DialogResult
        // close the dialog with true.
        if (Bestaetigt.Count == 0 || KeineHemmung.IsChecked != true)
            return;
        DialogResult = true;
    }
}
