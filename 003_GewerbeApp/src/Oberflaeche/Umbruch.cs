/*
 * Attached properties turn a Grid used as a header bar into a layout that folds into one column
 * below a width threshold. Setting EinspaltigUnter hooks the grid's Loaded and SizeChanged events,
 * and each load also subscribes to width changes of the current parent until unload. Anwenden measures the width
 * available in the parent and decides between one and several columns. It rewrites the layout only
 * when that decision changes. Original column widths, each cell's column and each cell's margin
 * are stored in private attached properties the first time they are seen, so switching back
 * restores the original layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gewerbe.App.Oberflaeche;

/// <summary>
/// Umbruch einer mehrspaltigen Kopfleiste in zwei Zeilen.
/// </summary>
/// <remarks>
/// Unterschreitet die verfügbare Breite die Schwelle, rücken alle Zellen in die
/// erste Spalte; die Zellen der übrigen Spalten wandern in eine zweite Zeile
/// (mit <c>RechtsOben</c> umgekehrt: die Zellen der ersten Spalte).
/// </remarks>
public static class Umbruch
{
    /// <summary>Einspaltig unter dieser verfügbaren Breite – je Leiste eigene Zahl.</summary>
    public static readonly DependencyProperty EinspaltigUnterProperty =
        DependencyProperty.RegisterAttached("EinspaltigUnter", typeof(double), typeof(Umbruch),
            new PropertyMetadata(0.0, Geaendert));

    /// <summary>Umgekehrte Folge: beim Umbruch rückt die erste Spalte nach unten, die übrigen bleiben oben.</summary>
    public static readonly DependencyProperty RechtsObenProperty =
        DependencyProperty.RegisterAttached("RechtsOben", typeof(bool), typeof(Umbruch),
            new PropertyMetadata(false));

    /// <summary>
    /// The accessors accept only Grid, so the properties are meant to be set on a Grid in XAML.
    /// </summary>
    public static double GetEinspaltigUnter(Grid grid) => (double)grid.GetValue(EinspaltigUnterProperty);

    public static void SetEinspaltigUnter(Grid grid, double wert) => grid.SetValue(EinspaltigUnterProperty, wert);

    public static bool GetRechtsOben(Grid grid) => (bool)grid.GetValue(RechtsObenProperty);

    public static void SetRechtsOben(Grid grid, bool wert) => grid.SetValue(RechtsObenProperty, wert);

    /// <summary>Zusätzlicher oberer Abstand für Zellen, die in die zweite Zeile rücken.</summary>
    private const double Abstand = 16;

    /// <summary>
    /// Hängt die Leiste an Laden und Größenänderung; ein doppeltes Anmelden
    /// wird vermieden.
    /// </summary>
    private static void Geaendert(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On any other element the value is stored but nothing is hooked.
        if (d is not Grid grid)
        {
            return;
        }

        // The handlers are static methods, so removing and re-adding always refers to the same
        // delegate.
        grid.Loaded -= Geladen;
        grid.Loaded += Geladen;
        grid.SizeChanged -= GroesseGeaendert;
        grid.SizeChanged += GroesseGeaendert;
        grid.Unloaded -= Entladen;
        grid.Unloaded += Entladen;
    }

    private static void Entladen(object sender, RoutedEventArgs e)
    {
        Abmelden((Grid)sender);
    }

    private static void Abmelden(Grid grid)
    {
        if (grid.GetValue(ElternProperty) is FrameworkElement alt
            && grid.GetValue(ElternHandlerProperty) is SizeChangedEventHandler handler)
        {
            alt.SizeChanged -= handler;
        }

        grid.ClearValue(ElternProperty);
        grid.ClearValue(ElternHandlerProperty);
    }

    private static void Geladen(object sender, RoutedEventArgs e)
    {
        var grid = (Grid)sender;

        if (!ReferenceEquals(grid.GetValue(ElternProperty), grid.Parent))
        {
            Abmelden(grid);
        }

        // Von hier kommt die Breite: die Groesse der Kopfleiste selbst aendert
        // sich durch den Umbruch und trieb das Ergebnis hin und her.
        if (grid.Parent is FrameworkElement eltern && grid.GetValue(ElternProperty) is null)
        {
            SizeChangedEventHandler handler = (_, args) =>
            {
                // Nur Breitenänderungen zählen: die Höhe wächst beim Umbruch selbst.
                if (args.WidthChanged)
                {
                    Anwenden(grid);
                }
            };
            grid.SetValue(ElternProperty, eltern);
            grid.SetValue(ElternHandlerProperty, handler);
            eltern.SizeChanged += handler;
        }

        // Applies immediately at load, before any size change has happened.
        Anwenden(grid);
    }

    private static void GroesseGeaendert(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            Anwenden((Grid)sender);
        }
    }

    /// <summary>
    /// Die verfügbare Breite ist die des Elters, abzüglich des eigenen Rands und
    /// bei einem Border dessen Innenabstand und Rahmen. Ist der Elter ein Raster
    /// mit mehreren Spalten, zählen nur die Spalten, die die Leiste dort belegt.
    /// </summary>
    private static double Verfuegbar(Grid grid)
    {
        // Without a parent element, or while the parent has no width yet, the grid's own width is
        // the fallback.
        if (grid.Parent is not FrameworkElement eltern || eltern.ActualWidth <= 0)
        {
            return grid.ActualWidth;
        }

        var breit = eltern.ActualWidth;
        if (eltern is Grid raster && raster.ColumnDefinitions.Count > 1)
        {
            // The column is clamped to the last one and the span is cut off at the column count.
            // With parent columns 200, 300 and 100 and the bar in column 1 with span 2, the width
            // is 300 + 100 = 400.
            var erste = Math.Min(Grid.GetColumn(grid), raster.ColumnDefinitions.Count - 1);
            var bis = Math.Min(erste + Grid.GetColumnSpan(grid), raster.ColumnDefinitions.Count);
            breit = 0;
            for (var s = erste; s < bis; s++)
            {
                breit += raster.ColumnDefinitions[s].ActualWidth;
            }
        }

        breit -= grid.Margin.Left + grid.Margin.Right;
        if (eltern is Border umschlag)
        {
            breit -= umschlag.Padding.Left + umschlag.Padding.Right
                   + umschlag.BorderThickness.Left + umschlag.BorderThickness.Right;
        }

        return breit;
    }

    private static void Anwenden(Grid grid)
    {
        // Die verfuegbare Breite ist die des Elters, nicht der eigenen: die
        // Leiste misst sich bei komprimierter Breite immer enger.
        // Ohne Breite (0) bleibt es mehrspaltig.
        var breit = Verfuegbar(grid);
        // A threshold of 600 and an available width of 540 give one column. At the default
        // threshold of 0, the condition can never hold.
        var einspaltig = breit > 0 && breit < GetEinspaltigUnter(grid);
        // The stored widths must also exist, so the very first call always runs, even though a
        // multi-column result matches the default false.
        if (einspaltig == (bool)grid.GetValue(EinspaltigProperty)
            && grid.GetValue(BreitenProperty) is not null)
        {
            // Unveraendert: die gespeicherten Breiten und Ablagen stehen schon.
            return;
        }

        grid.SetValue(EinspaltigProperty, einspaltig);

        // Die Breiten der mehrspaltigen Fassung einmal merken, von dort weg
        // kommen sie beim nächsten Wechsel zurück.
        if (grid.GetValue(BreitenProperty) is not GridLength[] breiten)
        {
            // Captured on the first call, before any column width has been changed, so this is the
            // multi-column form.
            breiten = grid.ColumnDefinitions.Select(c => c.Width).ToArray();
            grid.SetValue(BreitenProperty, breiten);
        }

        // Die einspaltige Fassung braucht eine zweite Zeile.
        while (grid.RowDefinitions.Count < 2)
        {
            // The added rows are Auto and never removed. In the multi-column form, row 1 stays
            // empty and takes no height.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // Mehrspaltig gelten die gemerkten Breiten, einspaltig nimmt die erste
        // Spalte den ganzen Platz.
        for (var i = 0; i < grid.ColumnDefinitions.Count; i++)
        {
            // With three columns, the single-column form becomes *, 0, 0, and the multi-column
            // form restores the stored widths one by one.
            grid.ColumnDefinitions[i].Width = !einspaltig
                ? breiten[i]
                // Das Feld zieht sich auf den verfügbaren Platz.
                : i == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }

        // Mit "RechtsOben" rückt die erste Spalte nach unten statt der übrigen.
        var rechtsOben = GetRechtsOben(grid);
        foreach (UIElement element in grid.Children)
        {
            // Die gemerkte Spalte der Zelle ist ihre Spalte in der mehrspaltigen
            // Fassung, trägt also durch die Wechsel.
            var spalte = (int)element.GetValue(SpalteProperty);
            // The default of -1 marks a cell whose column has not been stored yet.
            if (spalte < 0)
            {
                // Noch nicht gemerkt: die ursprüngliche Grid.Column übernehmen.
                spalte = Grid.GetColumn(element);
                element.SetValue(SpalteProperty, spalte);
            }

            // Nur einspaltig rücken Zellen nach unten: mehrspaltig bleibt die
            // Urform unverändert.
            var unten = einspaltig && (rechtsOben ? spalte == 0 : spalte > 0);
            Grid.SetColumn(element, einspaltig ? 0 : spalte);
            Grid.SetRow(element, unten ? 1 : 0);

            // Nach unten gerückte Zellen bekommen oben Abstand dazu.
            if (element is FrameworkElement rahmen)
            {
                // RandProperty stays null until first stored, so the current margin is taken only
                // that once.
                var rand = rahmen.GetValue(RandProperty) is Thickness urspruenglich
                    ? urspruenglich
                    : rahmen.Margin;

                // Den ursprünglichen Rand merken, sonst rückte jeder Wechsel weiter ab.
                rahmen.SetValue(RandProperty, rand);
                // A stored margin of 0,4,0,0 becomes 0,20,0,0 for a cell in the lower row.
                rahmen.Margin = unten
                    ? new Thickness(rand.Left, rand.Top + Abstand, rand.Right, rand.Bottom)
                    : rand;
            }
        }
    }

    /// <summary>Laufender Zustand je Leiste, damit der Wechsel nicht jede Messung wiederholt.</summary>
    private static readonly DependencyProperty EinspaltigProperty =
        DependencyProperty.RegisterAttached("Einspaltig", typeof(bool), typeof(Umbruch),
            new PropertyMetadata(false));

    /// <summary>
    /// The column widths of the multi-column form. This stays null until the first Anwenden, and
    /// that null is what forces the first call to run in full.
    /// </summary>
    private static readonly DependencyProperty BreitenProperty =
        DependencyProperty.RegisterAttached("Breiten", typeof(GridLength[]), typeof(Umbruch));

    /// <summary>Ursprüngliche Spalte je Zelle.</summary>
    private static readonly DependencyProperty SpalteProperty =
        DependencyProperty.RegisterAttached("Spalte", typeof(int), typeof(Umbruch),
            new PropertyMetadata(-1));

    /// <summary>Der ursprüngliche Rand je Zelle.</summary>
    private static readonly DependencyProperty RandProperty =
        DependencyProperty.RegisterAttached("Rand", typeof(Thickness?), typeof(Umbruch));

    /// <summary>Der Elter, an dessen Größenänderung die Leiste hängt.</summary>
    private static readonly DependencyProperty ElternProperty =
        DependencyProperty.RegisterAttached("Eltern", typeof(FrameworkElement), typeof(Umbruch));

    /// <summary>Der am Elter angemeldete Handler.</summary>
    private static readonly DependencyProperty ElternHandlerProperty =
        DependencyProperty.RegisterAttached("ElternHandler", typeof(SizeChangedEventHandler), typeof(Umbruch));
}
