/*
 * Code-behind for a WPF user control, plus two immutable records that carry display values for
 * monthly bars and threshold indicators.
 */
using System.Windows.Controls;
using Gewerbe.App.Infrastruktur;
namespace Gewerbe.App.Module.Uebersicht;

public partial class UebersichtView : UserControl
{
    public UebersichtView()
    {
        // Loads the XAML and creates the Posten data grid; without this call the control shows
        // nothing.
        InitializeComponent();
    }
}

public sealed record MonatsBalken(string Monat, double Hoehe, string Tooltip, string Wert);

public sealed record GrenzAnzeige(string Titel, string Untertitel, string Stand, double Prozent, StatusArt StatusArt, string StatusText);
