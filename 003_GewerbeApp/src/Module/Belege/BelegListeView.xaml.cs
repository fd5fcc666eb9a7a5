/*
 * Hides the grid's subject column while the grid is narrower than a fixed width and shows it again
 * once it widens.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gewerbe.App.Module.Belege;

// Eine Spalte weniger bei schmaler Anzeige: der Betreff ist der Inhalt, der am
// ehesten an Breite verzichten kann.
public partial class BelegListeView : UserControl
{
    private const double BetreffAbBreite = 900;

    public BelegListeView()
    {
        InitializeComponent();
        Tabelle.SizeChanged += (_, e) =>
        {
            // Height-only changes are skipped, and a width of exactly 900 keeps the column
            // visible.
            if (e.WidthChanged)
                BetreffSpalte.Visibility = Tabelle.ActualWidth < BetreffAbBreite
                    ? Visibility.Collapsed : Visibility.Visible;
        };
    }
}
